#if SERVER
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
namespace Evsaria.Server;

// Permet à un poste encore non configuré de retrouver le serveur sur le réseau local, sans rien taper
// à la main : il diffuse « EVSARIA-NG? » sur le port 5165 (port réservé à Evsaria NG) et attend la
// réponse du serveur. Joignable aussi sur 127.0.0.1:5165.
static class Discovery
{
    public static void Start(int lanPort, Func<string?> authorityPath, CancellationToken stop) =>
        Task.Run(async () =>
        {
            UdpClient udp;
            try { udp = new UdpClient(new IPEndPoint(IPAddress.Any, Installation.DiscoveryPort)) { EnableBroadcast = true }; }
            catch (SocketException ex) { Console.WriteLine("Découverte réseau indisponible : " + ex.Message); return; }
            using (udp)
                while (!stop.IsCancellationRequested)
                {
                    try
                    {
                        var query = await udp.ReceiveAsync(stop);
                        if (!LanNetwork.IsPrivate(query.RemoteEndPoint.Address)) continue;
                        if (Encoding.ASCII.GetString(query.Buffer).Trim() != "EVSARIA-NG?") continue;
                        // La clé d'installation est livrée avec l'annonce : ce n'est pas un secret, le PC ne
                        // peut pas obtenir de certificat tant qu'un administrateur ne l'a pas validé.
                        var authority = authorityPath();
                        var ca = authority is not null && File.Exists(authority) ? File.ReadAllBytes(authority) : [];
                        var reply = JsonSerializer.SerializeToUtf8Bytes(new
                        {
                            service = "Evsaria NG",
                            server = Environment.MachineName,
                            port = lanPort,
                            // ما يكفي لموقع المثبّت وفتحه في المتصفح : اسم وإصدار كل برنامج ، بلا معرّفات داخلية.
                            applications = Installation.Names().Skip(1).ToArray(),
                            ca = Convert.ToBase64String(ca),
                            // بصمة مانحة المصداقية تظهر في مربع المثبّت لمقارنتها بما تطبعه وحدة التحكم.
                            fingerprint = ca.Length > 0 ? Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(ca)) : ""
                        });
                        await udp.SendAsync(reply, query.RemoteEndPoint, stop);
                    }
                    catch (OperationCanceledException) { return; }
                    catch (SocketException) { await Task.Delay(500, CancellationToken.None); }
                }
        }, stop);
}
#endif
