namespace Evsaria.ReceivableServer.Api;

// Création d'un appairage côté serveur : désigne le compte auquel lier l'appareil.
public sealed record PairingCreate(string Account);
