using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.ReceivableServer;

/// <summary>Tarifs de la licence.</summary>
public sealed record LicenceTarifs(long Serveur, long Poste, long DistantParAn, long LivraisonUsb = 0);
