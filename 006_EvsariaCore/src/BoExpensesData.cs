namespace Evsaria.Core;

/// <summary>
/// The expense list with uploader names; Files stays null until FilesReady is set.
/// </summary>
public sealed record BoExpensesData(
    IReadOnlyList<Expense> Expenses, IReadOnlyDictionary<Guid, string> Users,
    Guid Me, bool SessionOpen,
    /// <summary>expense id → how many files it carries.</summary>
    IReadOnlyDictionary<Guid, int>? Files = null, bool FilesReady = false);
