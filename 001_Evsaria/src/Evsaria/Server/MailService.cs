/*
 * Sends shop documents by SMTP through MailKit, using settings kept as JSON in courriel.json under
 * dir. The password is stored in protected form and unprotected only when sending. SaveAsync
 * merges a partial request into the stored settings. TestAsync and SendAsync both load the
 * settings and go through SendCoreAsync, which checks the configuration and the recipient and
 * turns MailKit and socket failures into a MAIL_FAILED rule error. When document HTML is given,
 * PdfAsync prints it with a headless Edge or Chromium found by Browser; without a PDF, the HTML
 * itself is attached. Numbers of sent documents are logged in courriel-envoyes.json under the gate
 * lock.
 */
using System.Diagnostics;
using System.Text.Json;
using Evsaria.Core;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.AspNetCore.DataProtection;
using MimeKit;

namespace Evsaria.Server;

/// <summary>
/// Envoi des documents par e-mail (SMTP, MailKit). Réglages dans &lt;dossier&gt;/courriel.json (mot de
/// passe protégé), numéros déjà envoyés dans courriel-envoyes.json. PDF : Edge/Chrome sans fenêtre
/// (EVSARIA_CHROME pour un autre chemin).
/// </summary>
public sealed class MailService(string dir, IDataProtector protector,
    Func<CancellationToken, Task<MailService.Shop>> shop, Func<CancellationToken, Task<MailService.Install?>> install)
{
    /// <summary>
    /// Name builds the default subject, and Email becomes the Reply-To in SendAsync.
    /// </summary>
    public sealed record Shop(string? Name, string? Email);
    public sealed record Install(string Installation, string? Activation);
    public sealed record SaveRequest(string? Host, int? Port, bool? Ssl, string? User, string? Password, string? From, string? FromName);
    public sealed record SendRequest(string To, string? Subject, string? Message, string? Html, string? FileName, string? Number);
    public sealed record PdfRequest(string Html, string? FileName);
    /// <summary>
    /// What callers see: HasPassword instead of the password, and Configured only when both Host
    /// and From are non-blank.
    /// </summary>
    public sealed record Settings(string? Host, int Port, bool Ssl, string? User, string? From, string? FromName, bool HasPassword, bool Configured, string? ChangedBy, DateTimeOffset? ChangedAt);
    /// <summary>
    /// On-disk form; Password holds the protector's output, not the plain text.
    /// </summary>
    sealed record Stored(string? Host, int Port, bool Ssl, string? User, string? Password, string? From, string? FromName, string? ChangedBy, DateTimeOffset? ChangedAt);

    /// <summary>
    /// Serialises the settings write and the read-modify-write of the sent log.
    /// </summary>
    readonly object gate = new();
    string SettingsFile => Path.Combine(dir, "courriel.json");
    string SentFile => Path.Combine(dir, "courriel-envoyes.json");

    /// <summary>
    /// A missing file gives the defaults in Empty (port 587, SSL on); a malformed file lets
    /// JsonException reach the caller.
    /// </summary>
    Stored Load() =>
        File.Exists(SettingsFile) ? JsonSerializer.Deserialize<Stored>(File.ReadAllText(SettingsFile)) ?? Empty : Empty;
    static readonly Stored Empty = new(null, 587, true, null, null, null, null, null, null);

    static Settings View(Stored s) => new(s.Host, s.Port, s.Ssl, s.User, s.From, s.FromName, s.Password is not null,
        !string.IsNullOrWhiteSpace(s.Host) && !string.IsNullOrWhiteSpace(s.From), s.ChangedBy, s.ChangedAt);

    public Task<Settings> ReadAsync(CancellationToken ct) => Task.FromResult(View(Load()));

    public Task<Settings> SaveAsync(SaveRequest r, string by, CancellationToken ct)
    {
        var old = Load();
        // A null field keeps the stored value; e.g. Port null with 587 stored keeps 587, while
        // Port 0 is refused with 422.
        var port = r.Port ?? old.Port;
        if (port is < 1 or > 65535) throw new RuleException("MAIL_PORT", "Port SMTP invalide. / منفذ SMTP غير صالح.", 422);
        // An empty From is accepted and leaves the service unconfigured; a non-empty one must
        // parse as a mailbox.
        var from = (r.From ?? old.From)?.Trim();
        if (from is { Length: > 0 } && !MailboxAddress.TryParse(from, out _)) throw new RuleException("MAIL_FROM", "Adresse d’expédition invalide. / عنوان المرسل غير صالح.", 422);
        // Un mot de passe absent garde l'ancien ; une chaîne vide l'efface.
        var password = r.Password is null ? old.Password : r.Password.Length == 0 ? null : protector.Protect(r.Password);
        // Host, user and sender name are trimmed; unlike the password, an empty string is stored
        // as empty rather than keeping the old value.
        var s = new Stored(r.Host?.Trim() ?? old.Host, port, r.Ssl ?? old.Ssl, r.User?.Trim() ?? old.User, password, from, r.FromName?.Trim() ?? old.FromName, by, DateTimeOffset.UtcNow);
        Directory.CreateDirectory(dir);
        lock (gate) File.WriteAllText(SettingsFile, JsonSerializer.Serialize(s));
        // On Unix the file is restricted to owner read and write, as it holds the protected
        // password.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(SettingsFile, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        return Task.FromResult(View(s));
    }

    public async Task<object> TestAsync(string? to, string by, CancellationToken ct)
    {
        var s = Load();
        // Without an address, the test mail goes to the configured sender itself.
        var target = string.IsNullOrWhiteSpace(to) ? s.From : to;
        var who = await shop(ct);
        var inst = await install(ct);
        await SendCoreAsync(s, target, "Evsaria : test d’envoi / تجربة إرسال",
            $"Test d’envoi depuis Evsaria ({who.Name ?? "magasin"}, installation {inst?.Installation ?? "—"}), demandé par {by}.", null, null, ct);
        return new { ok = true, to = target };
    }

    public async Task<object> SendAsync(SendRequest r, string by, CancellationToken ct, bool manager)
    {
        var s = Load();
        var who = await shop(ct);
        byte[]? attachment = null;
        // The name comes from FileName over the given file name or else the document number; e.g.
        // "FA/0012:3" becomes "FA-0012-3".
        var name = FileName(r.FileName ?? r.Number);
        string? ext = null;
        // Without HTML the mail carries no attachment and ext stays null.
        if (!string.IsNullOrWhiteSpace(r.Html))
        {
            attachment = await PdfAsync(r.Html, ct);
            // Without a PDF, the raw HTML is attached as a .html file instead.
            ext = attachment is null ? ".html" : ".pdf";
            attachment ??= System.Text.Encoding.UTF8.GetBytes(r.Html);
        }
        // The subject defaults to "shop : name", or just the name when the shop has no name.
        await SendCoreAsync(s, r.To, r.Subject ?? (who.Name is { } n ? n + " : " + name : name),
            r.Message ?? "", attachment, attachment is null ? null : name + ext, ct, who.Email);
        // Only numbered documents are logged, and only after a successful send, since
        // SendCoreAsync throws on failure; a resend overwrites that number's entry.
        if (!string.IsNullOrEmpty(r.Number))
            lock (gate)
            {
                var sent = Sent();
                // Entry text: UTC ISO time, sender, " (responsable)" for a manager, then the
                // recipient.
                sent[r.Number] = $"{DateTimeOffset.UtcNow:O} {by}{(manager ? " (responsable)" : "")} → {r.To}";
                File.WriteAllText(SentFile, JsonSerializer.Serialize(sent));
            }
        return new { ok = true, to = r.To, piece = attachment is null ? null : name + ext };
    }

    Dictionary<string, string> Sent()
    {
        // An unreadable or malformed log counts as empty, so the next send rewrites the file with
        // just its own entry.
        try { return File.Exists(SentFile) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(SentFile)) ?? new() : new(); }
        catch (Exception e) when (e is IOException or JsonException) { return new(); }
    }

    /// <summary>Un numéro de document déjà parti par e-mail.</summary>
    public bool WasSent(string number) { lock (gate) return Sent().ContainsKey(number); }

    async Task SendCoreAsync(Stored s, string? to, string subject, string text, byte[]? attachment, string? attachmentName, CancellationToken ct, string? replyTo = null)
    {
        // Checked before any connection, so an unconfigured service fails with 409 without network
        // traffic.
        if (string.IsNullOrWhiteSpace(s.Host) || string.IsNullOrWhiteSpace(s.From))
            throw new RuleException("MAIL_NOT_CONFIGURED", "L’envoi d’e-mails n’est pas réglé : Réglages › E-mail. / إرسال البريد غير مضبوط: الإعدادات › البريد.", 409);
        // The recipient is trimmed before parsing; a blank or unparsable address gives 422.
        if (string.IsNullOrWhiteSpace(to) || !MailboxAddress.TryParse(to.Trim(), out var recipient))
            throw new RuleException("MAIL_TO", "Adresse du destinataire invalide. / عنوان المرسل إليه غير صالح.", 422);
        var message = new MimeMessage();
        message.From.Add(new MailboxAddress(s.FromName ?? "", s.From));
        message.To.Add(recipient);
        // An unparsable Reply-To is dropped silently instead of failing the send.
        if (replyTo is { Length: > 0 } && MailboxAddress.TryParse(replyTo, out var reply)) message.ReplyTo.Add(reply);
        message.Subject = subject;
        var body = new BodyBuilder { TextBody = text };
        // Both callers pass a name whenever they pass bytes.
        if (attachment is not null) body.Attachments.Add(attachmentName!, attachment);
        message.Body = body.ToMessageBody();
        using var smtp = new SmtpClient { Timeout = 30_000 };
        try
        {
            // Port 465 uses implicit TLS, any other port with Ssl uses STARTTLS, and Ssl off
            // connects in clear; e.g. 587 with Ssl gives StartTls.
            await smtp.ConnectAsync(s.Host, s.Port, s.Ssl ? (s.Port == 465 ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls) : SecureSocketOptions.None, ct);
            // Authenticates only when a user is set; a missing stored password is sent as an empty
            // string.
            if (!string.IsNullOrEmpty(s.User)) await smtp.AuthenticateAsync(s.User, s.Password is null ? "" : protector.Unprotect(s.Password), ct);
            await smtp.SendAsync(message, ct);
            await smtp.DisconnectAsync(true, ct);
        }
        catch (Exception e) when (e is MailKit.ProtocolException or MailKit.Security.AuthenticationException or System.Net.Sockets.SocketException or IOException or SmtpCommandException)
        {
            // Only these connection, protocol and authentication failures become a 502 rule error;
            // others, including cancellation, propagate unchanged.
            throw new RuleException("MAIL_FAILED", "Envoi impossible : " + e.Message + " / تعذر الإرسال.", 502);
        }
    }

    /// <summary>HTML → PDF par Edge/Chrome sans fenêtre ; null sans navigateur.</summary>
    public async Task<byte[]?> PdfAsync(string html, CancellationToken ct)
    {
        var browser = Browser();
        if (browser is null) return null;
        // Each conversion gets its own temp folder, which also holds the browser profile; the
        // whole folder is deleted in finally.
        var work = Directory.CreateTempSubdirectory("evsaria-pdf-");
        try
        {
            var page = Path.Combine(work.FullName, "document.html");
            var pdf = Path.Combine(work.FullName, "document.pdf");
            await File.WriteAllTextAsync(page, html, ct);
            var psi = new ProcessStartInfo(browser) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
            foreach (var a in new[] { "--headless", "--disable-gpu", "--no-sandbox", "--no-pdf-header-footer", $"--user-data-dir={Path.Combine(work.FullName, "profil")}", $"--print-to-pdf={pdf}", new Uri(page).AbsoluteUri })
                psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limit.CancelAfter(TimeSpan.FromSeconds(60));
            // Both redirected streams are drained while waiting, so full output pipes cannot stall
            // the browser.
            var o = p.StandardOutput.ReadToEndAsync(limit.Token); var e = p.StandardError.ReadToEndAsync(limit.Token);
            // After 60 s, or when ct is cancelled, the browser and its child processes are killed
            // and the cancellation is rethrown.
            try { await p.WaitForExitAsync(limit.Token); } catch (OperationCanceledException) { try { p.Kill(true); } catch (InvalidOperationException) { } throw; }
            // A browser that exits without writing the file yields null, so SendAsync falls back
            // to HTML.
            return File.Exists(pdf) ? await File.ReadAllBytesAsync(pdf, ct) : null;
        }
        finally { try { work.Delete(true); } catch (IOException) { } }
    }

    static string? Browser()
    {
        // EVSARIA_CHROME is tried first; on Windows, Program Files (x86) comes before Program
        // Files and Edge before Chrome in each.
        var candidates = new List<string?> { Environment.GetEnvironmentVariable("EVSARIA_CHROME") };
        if (OperatingSystem.IsWindows())
        {
            foreach (var pf in new[] { Environment.GetEnvironmentVariable("ProgramFiles(x86)"), Environment.GetEnvironmentVariable("ProgramFiles") })
                if (pf is not null) candidates.AddRange([Path.Combine(pf, "Microsoft", "Edge", "Application", "msedge.exe"), Path.Combine(pf, "Google", "Chrome", "Application", "chrome.exe")]);
        }
        else
            candidates.AddRange(["/usr/bin/chromium", "/usr/bin/chromium-browser", "/usr/bin/google-chrome", "/usr/bin/microsoft-edge"]);
        // The first candidate that exists as a file wins; null means no PDF conversion.
        return candidates.FirstOrDefault(c => !string.IsNullOrEmpty(c) && File.Exists(c));
    }

    /// <summary>Nom de fichier sûr (sans extension), « document » par défaut.</summary>
    public static string FileName(string? name)
    {
        // Replaces platform-invalid characters plus an explicit Windows-reserved set with '-', so
        // names stay valid on Windows even when built on Linux; then trims spaces, dots and dashes
        // at both ends.
        var clean = new string((name ?? "").Select(ch => Path.GetInvalidFileNameChars().Contains(ch) || ch is '/' or '\\' or ':' or '*' or '?' or '"' or '<' or '>' or '|' ? '-' : ch).ToArray()).Trim(' ', '.', '-');
        // An empty result gives "document", e.g. for "..", and anything longer than 80 characters
        // is cut to 80.
        return clean.Length == 0 ? "document" : clean.Length > 80 ? clean[..80] : clean;
    }
}
