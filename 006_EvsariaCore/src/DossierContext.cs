namespace Evsaria.Core;

/// <summary>
/// Dossier context of the current request.
///
/// <para>The dossier identifier selects which company file the current
/// request works on; no dossier identifier means the default dossier.</para>
///
/// <para>Routing key: an <c>AsyncLocal</c>, stable for the duration of a
/// request.</para>
/// </summary>
public static class DossierContext
{
    /// <summary>
    /// AsyncLocal flows into awaited continuations and child tasks, so a value set in one request
    /// does not reach concurrent requests.
    /// </summary>
    private static readonly AsyncLocal<int> current = new();

    /// <summary>The current dossier; <c>0</c> means "not specified" and resolves to the
    /// default dossier.</summary>
    public static int Current => current.Value <= 0 ? 1 : current.Value;

    /// <summary>Raw value: <c>0</c> when no dossier has been chosen for the request.</summary>
    public static int Raw => current.Value;

    /// <summary>Fixes the dossier for the current asynchronous scope.</summary>
    public static void Set(int dossier) => current.Value = dossier;

    /// <summary>Runs an asynchronous piece of work while fixing its dossier, then
    /// restores the previous value.</summary>
    public static async Task RunAsync(int dossier, Func<Task> work)
    {
        // The previous value is saved so that nested calls restore their outer dossier.
        var before = current.Value;
        current.Value = dossier;
        // The finally block restores the value even when the work throws.
        try { await work(); }
        finally { current.Value = before; }
    }
}
