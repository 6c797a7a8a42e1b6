namespace Evsaria.Server;

/// <summary>Corps facultatif de <c>POST /changement-pc/copier</c> : le lecteur voulu.</summary>
internal sealed record PcChangeDrive(string? Lecteur);

/// <summary>Corps facultatif de <c>POST /changement-pc/restaurer</c> : l’identifiant du paquet choisi.</summary>
internal sealed record PcChangeRestore(string? Id);
