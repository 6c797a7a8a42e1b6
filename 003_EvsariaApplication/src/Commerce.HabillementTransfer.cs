/*
 * Private record for one transfer cell: line, model, color index and size, plus product and sent
 * count.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{

    private sealed record HaTransferCell(
        int LineIndex,
        Guid ModelDocumentId,
        string ModelKey,
        int ColorIndex,
        string Size,
        Guid ProductId,
        int Sent);
}
