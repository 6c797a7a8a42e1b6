/// <summary>
/// Request arguments: an optional note and an optional on/off flag.
/// </summary>
public sealed record FiscalNoArgs(string? Note = null, bool? On = null);
