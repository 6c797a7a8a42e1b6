using System;

namespace Evsaria.Core;

/// <summary>
/// A reference row an import needs, named by its key.
/// </summary>
/// <remarks>
/// <para><see cref="SupplierId"/> is the import's supplier, when one is picked.</para>
/// <para><see cref="Create"/> allows a missing row to be created.</para>
/// </remarks>
public sealed record ImpLink(
    /* 0 */ string Key,
    /* 1 */ Guid? SupplierId = null, // null when no supplier is picked
    /* 2 */ bool Create = false
    );
