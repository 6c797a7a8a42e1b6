/// <summary>
/// A list of user accounts, each with a username and display name.
/// </summary>
internal record ExemplesComptes(ExemplesCompte[] Users);

internal record ExemplesCompte(string Username, string DisplayName);
