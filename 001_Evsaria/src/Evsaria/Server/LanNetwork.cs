/*
 * Decides whether a peer address is on the local network or belongs to this machine, and issues
 * TLS certificates for a closed office network. IsThisPc keeps this machine's unicast addresses in
 * shared static fields and reloads them at most once a minute. Certificates reuses or creates a
 * ten-year self-signed authority kept beside its password file, then signs a new server
 * certificate for the given names and writes it as a password-protected PFX. CreateCertificates
 * prints the resulting set as JSON.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Evsaria.Server;

// Réseau local fermé et certificats auto-générés : côté serveur.
internal static class LanNetwork
{
    /// <summary>
    /// Cached addresses of this machine's interfaces. Since ownAt starts at its default value, the
    /// first IsThisPc call always loads them.
    /// </summary>
    static IPAddress[] own = [];
    static DateTime ownAt;

    // Aujourd'hui : le réseau local suffit.
    public static bool IsPrivate(IPAddress ip)
    {
        if (ip == null) return false;
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (IPAddress.IsLoopback(ip)) return true;
        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            byte[] b = ip.GetAddressBytes();
            return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
        }
        // Global IPv6 addresses, and any other address family, return false.
        return ip.AddressFamily == AddressFamily.InterNetworkV6 && (ip.IsIPv6LinkLocal || ip.IsIPv6UniqueLocal || ip.IsIPv6SiteLocal);
    }

    public static bool IsThisPc(IPAddress ip)
    {
        if (ip == null) return false;
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (IPAddress.IsLoopback(ip)) return true;
        if (DateTime.UtcNow - ownAt > TimeSpan.FromSeconds(60))
        {
            try
            {
                own = NetworkInterface.GetAllNetworkInterfaces()
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                    .Select(a => a.Address).ToArray();
            }
            catch (NetworkInformationException) { }
            // The timestamp is updated even when enumeration fails, so the old list stays in use
            // and no retry happens for another 60 seconds.
            ownAt = DateTime.UtcNow;
        }
        return own.Contains(ip);
    }

    // L'autorité propre au bureau + le certificat du serveur pour ses noms de poste.
    // Certificat racine : il faut accorder sa confiance UNE fois à l'autorité (dossier
    // réseau, ou import du .cer dans Windows) ; tous les certificats du bureau
    // signés ensuite passent sans aucun avertissement, durée 825 j, CA:FALSE.
    public sealed record CertificateSet(string ServerPfx, string Password, string Authority, string AuthorityThumbprint, string ServerThumbprint, string[] Names, DateTimeOffset NotAfter);

    /// <summary>
    /// Always returns exit code 0. Any exception from Certificates reaches the caller instead.
    /// </summary>
    public static int CreateCertificates(string folder, string names)
    {
        CertificateSet set = Certificates(folder, names);
        Console.WriteLine(JsonSerializer.Serialize(new { set.ServerPfx, set.Password, set.Authority, set.AuthorityThumbprint, set.ServerThumbprint, set.Names, set.NotAfter }));
        return 0;
    }

    public static CertificateSet Certificates(string folder, string names)
    {
        Directory.CreateDirectory(folder);
        string[] hosts = names.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (hosts.Length == 0) throw new InvalidOperationException("Indiquez au moins un nom de poste ou une adresse.");
        string authorityPath = Path.Combine(folder, "autorite-evsaria.pfx");
        string authorityPasswordPath = Path.Combine(folder, "autorite-evsaria.motdepasse");
        X509Certificate2 ca;
        // The authority is reused only when both files exist. Otherwise a new one is generated and
        // overwrites any existing file.
        if (File.Exists(authorityPath) && File.Exists(authorityPasswordPath))
        {
            ca = X509CertificateLoader.LoadPkcs12FromFile(authorityPath, File.ReadAllText(authorityPasswordPath).Trim(), X509KeyStorageFlags.Exportable);
        }
        else
        {
            using RSA authorityKey = RSA.Create(3072);
            CertificateRequest authority = new($"CN=Autorité Evsaria NG ({Environment.MachineName}), O=Evsaria NG", authorityKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Path length 0 means this authority can sign end-entity certificates but no
            // intermediate authorities.
            authority.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
            authority.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            authority.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(authority.PublicKey, false));
            // Validity starts one day in the past, so a client whose clock runs slightly behind
            // still accepts the certificate.
            ca = authority.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            string authorityPassword = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
            File.WriteAllBytes(authorityPath, ca.Export(X509ContentType.Pfx, authorityPassword));
            File.WriteAllText(authorityPasswordPath, authorityPassword);
        }
        // The public .cer is rewritten on every call. It holds no private key.
        File.WriteAllBytes(Path.Combine(folder, "autorite-evsaria.cer"), ca.Export(X509ContentType.Cert));

        using RSA key = RSA.Create(2048);
        CertificateRequest request = new($"CN={hosts[0]}, O=Evsaria NG", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        SubjectAlternativeNameBuilder san = new();
        foreach (string host in hosts.Append("localhost"))
        {
            if (IPAddress.TryParse(host, out IPAddress ip)) san.AddIpAddress(ip);
            else san.AddDnsName(host);
        }
        san.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(san.Build(false));
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        // This OID is the TLS server-authentication purpose.
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        // TLS derrière la CA : 825 j, jamais plus que l'autorité.
        DateTimeOffset notAfter = DateTimeOffset.UtcNow.AddDays(825);
        // Example: if the authority expires in 300 days, the server certificate ends one day
        // before it.
        if (notAfter > ca.NotAfter) notAfter = ca.NotAfter.AddDays(-1);
        byte[] serial = RandomNumberGenerator.GetBytes(16);
        // Clearing the top bit keeps the DER-encoded serial number positive.
        serial[0] &= 0x7F;
        using X509Certificate2 signed = request.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), notAfter, serial);
        using X509Certificate2 withKey = signed.CopyWithPrivateKey(key);
        // A new password is generated on each call and the server PFX is overwritten. The returned
        // set carries this password.
        string password = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
        string serverPath = Path.Combine(folder, "serveur-evsaria.pfx");
        File.WriteAllBytes(serverPath, withKey.Export(X509ContentType.Pfx, password));
        // Authority holds the path of the .cer file, not the PFX.
        return new CertificateSet(serverPath, password, Path.Combine(folder, "autorite-evsaria.cer"), ca.Thumbprint, withKey.Thumbprint, hosts, notAfter);
    }
}
