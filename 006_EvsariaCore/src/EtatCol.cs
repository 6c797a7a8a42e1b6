namespace Evsaria.Core;

/// <summary>A column of a printable statement: French and Arabic headings and a value type.</summary>
public sealed record EtatCol(string Fr, string Ar, string Type = "text");
