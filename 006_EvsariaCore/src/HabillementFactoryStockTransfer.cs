/*
 * Declares two immutable positional records that carry transfer data as plain values, with no
 * logic.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace Evsaria.Core;

internal sealed record HaTransferExpectedModel(Guid DocumentId, int Version);

internal sealed record HaTransferSendLine(Guid ModelDocumentId, int ColorIndex, string Size, int Quantity);
