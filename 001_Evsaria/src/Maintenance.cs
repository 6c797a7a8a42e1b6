/// <summary>
/// Process-wide maintenance flag and message, volatile for cross-thread visibility.
/// </summary>
static class Maintenance
{
    public static volatile bool Active;
    public static volatile string? Message;
}
