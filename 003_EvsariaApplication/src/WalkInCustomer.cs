using System;

namespace Evsaria.Application;

/// <summary>عميل عابر.</summary>
public sealed record WalkInCustomer(Guid? Id, string Name, string NameAr);
