/// <summary>
/// Request arguments: an optional poste value and an optional code.
/// </summary>
public sealed record PosteCodeRequest(string? Poste = null, string? Code = null);
