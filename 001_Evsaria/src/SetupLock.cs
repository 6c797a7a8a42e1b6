/// <summary>
/// A shared semaphore with a count of one admits one holder at a time.
/// </summary>
internal static class SetupLock
{
    public static readonly SemaphoreSlim Gate = new(1, 1);
}
