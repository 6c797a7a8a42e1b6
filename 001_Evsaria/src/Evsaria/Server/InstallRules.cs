#if SERVER
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace Evsaria.Server;

// Sortie d'une commande : code, texte mêlé (sortie + erreur), et si la commande a dû être ARRÊTÉE
// parce qu'elle ne répondait pas dans le temps prévu. Un antivirus retient parfois un programme à
// l'exécution, ce qui peut bloquer netsh, sc ou icacls très longtemps : sans cette limite,
// l'installeur paraissait planté sans rien dire.
sealed record CommandResult(int Code, string Output, bool TimedOut);

// Les règles PURES de l'installeur — tout ce qui décide est ici, sans toucher à Windows, donc vérifiable
// sans Windows. InstallWindows applique.
static class InstallRules
{
    public const string Phone = "0500 00 00 00";
    public const string Service = "EvsariaNG-PostgreSQL";
    public const string RepairCommands = "sc stop " + Service + "   puis   sc delete " + Service;

    // DÉLAI GARDÉ PAR COMMANDE. Un antivirus ou un réseau chargé peut bloquer netsh, sc ou icacls des
    // minutes entières, sans rien afficher. Ici : netsh/sc/schtasks/wevtutil — 60 s ; pg_ctl — 2 min 30 ;
    // initdb — 10 min ; icacls — 20 min (dossier de données) ; les autres — 5 min.
    public static TimeSpan TimeLimit(string file)
    {
        var slash = file.Replace('\\', '/');
        var name = Path.GetFileNameWithoutExtension(slash[(slash.LastIndexOf('/') + 1)..]).ToLowerInvariant();
        return name switch
        {
            "netsh" or "sc" or "schtasks" or "wevtutil" => TimeSpan.FromSeconds(60),
            "pg_ctl" => TimeSpan.FromSeconds(150),
            "initdb" => TimeSpan.FromMinutes(10),
            "icacls" => TimeSpan.FromMinutes(20),
            _ => TimeSpan.FromMinutes(5)
        };
    }

    // ما يُعرض في السجل ورسائل الخطأ : اسم الملف والمعاملات كما أُمرت (بلا مسار كامل ولا كلمة سر).
    public static string Display(string file, IEnumerable<string> args) =>
        Path.GetFileName(file) + " " + string.Join(' ', args.Select(a =>
            a.StartsWith("--pwfile", StringComparison.Ordinal) ? "--pwfile=…" :
            a.Contains(' ') ? "\"" + a + "\"" : a));

    // ينفّذ برنامجاً، يمرّر معاملاته كمصفوفة، ويقرأ خرجه ضمن المهلة المحددة ؛ تجاوزها يُنهي العملية وشجرتها.
    public static async Task<CommandResult> RunAsync(string file, IReadOnlyList<string> args,
        TimeSpan limit, Action<string>? log)
    {
        var shown = Display(file, args);
        log?.Invoke($"$ {shown}   (limite {limit.TotalSeconds:0} s)");
        var psi = new ProcessStartInfo(file)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("Impossible de lancer " + file + ".");
        var toolOut = p.StandardOutput.ReadToEndAsync();
        var toolErr = p.StandardError.ReadToEndAsync();
        var timedOut = false;
        using (var cts = new CancellationTokenSource(limit))
        {
            try { await p.WaitForExitAsync(cts.Token); }
            catch (OperationCanceledException)
            {
                timedOut = true;
                try { p.Kill(entireProcessTree: true); }
                catch (Exception ex) { log?.Invoke("  (la commande n'a pas pu être arrêtée : " + ex.Message + ")"); }
            }
        }
        var both = Task.WhenAll(toolOut, toolErr);
        // لا ننتظر قراءة القناتين أكثر من 10 ثوانٍ : عملية فرعية قد تُبقي القناة مفتوحة فيعلق التنفيذ كله.
        var output = await Task.WhenAny(both, Task.Delay(TimeSpan.FromSeconds(10))) == both
            ? (toolOut.Result + toolErr.Result).Trim() : "";
        var code = timedOut ? -1 : p.ExitCode;
        var tail = output.Length > 0 ? "\n" + output : "";
        log?.Invoke(timedOut
            ? $"  → ne répond pas après {limit.TotalSeconds:0} s : commande arrêtée ({shown})" + tail
            : $"  → {code}" + tail);
        return new CommandResult(code, output, timedOut);
    }

    // إنشاء قاعدة في جدار حماية ويندوز — دالة مستقلة عن الآلة ليتسنى التحقق. إن وُجدت القاعدة تُترك كما هي،
    // وإلا تُنشأ. إن تعذّر ذلك (مكافح فيروسات مثلاً) يتابع التثبيت ويُكتب الأمر اليدوي في السجل.
    public static async Task<bool> FirewallRuleAsync(
        Func<string[], TimeSpan, Task<CommandResult>> run, string name, string[] addArgs,
        Action<string> say)
    {
        var limit = TimeLimit("netsh");         // زمن ثابت : التنفيذ في الآلة قد يبلغ 300 ثانية ما لم يُحدد الزمن الطبيعي.
        var read = await run(["advfirewall", "firewall", "show", "rule", "name=" + name], limit);
        if (read is not null && !read.TimedOut && read.Code == 0)
        {
            say($"Pare-feu : règle « {name} » déjà présente, laissée telle quelle.");
            return true;
        }
        if (!read.TimedOut)
        {
            var add = await run(["advfirewall", "firewall", "add", "rule", "name=" + name, .. addArgs], limit);
            if (add is not null && !add.TimedOut && add.Code == 0)
            {
                say($"Pare-feu : règle « {name} » créée.");
                return true;
            }
            say($"ATTENTION : pare-feu : la règle « {name} » n'a pas été créée ({(add.TimedOut ? $"netsh ne répond pas après {limit.TotalSeconds:0} s" : "code " + add.Code)}).");
        }
        else
            say($"ATTENTION : pare-feu : netsh ne répond pas après {limit.TotalSeconds:0} s (lecture de la règle « {name} ») : création non tentée.");
        // لا يوقف المثبّت شيئاً : يُعطى الأمر المطلوب لمن يثبّت البرنامج على ذلك الحاسوب.
        say("  Installation poursuivie. Un antivirus ou un pare-feu bloque peut-être le changement. "
          + "Pour créer la règle à la main (invite de commandes ouverte en administrateur) : "
          + FirewallCommand(name, addArgs));
        return false;
    }

    public static string FirewallCommand(string name, string[] addArgs) =>
        "netsh advfirewall firewall add rule name=\"" + name + "\" " + string.Join(' ', addArgs);

    public static string FirewallWarning(IEnumerable<string> missing) =>
        "Attention : " + (missing.Count() > 1 ? "les règles" : "la règle")
        + " du pare-feu de Windows " + string.Join(" et ", missing.Select(n => "« " + n + " »"))
        + (missing.Count() > 1 ? " n'ont" : " n'a") + " pas pu être "
        + (missing.Count() > 1 ? "créées" : "créée") + " (un antivirus bloque peut-être le changement). "
        + "Evsaria marche sur ce PC, mais les autres postes risquent de ne pas le trouver. "
        + "Votre installateur trouvera la commande à taper dans le journal de l'installation. "
        + "/ تنبيه : تعذر إنشاء قاعدة renretix في جدار حماية ويندوز (ربما يمنعها برنامج مكافحة الفيروسات). "
        + "renretix يعمل على هذا الحاسوب، لكن قد لا تجده الأجهزة الأخرى. الأمر المطلوب مكتوب في سجل التثبيت.";

    // COMPARAISON DE CHEMINS SANS GetFullPath. Normalise = espaces et guillemets ôtés, séparateurs au gré
    // de Windows, pas de « \ » de queue (sauf « C:\ »), sans jamais toucher à la casse ni décider de ce
    // qui est réel.
    public static string Norm(string path)
    {
        var p = path.Trim().Trim('"').Replace('/', '\\');
        while (p.Length > 3 && p.EndsWith('\\')) p = p[..^1];
        return p;
    }

    // Sous-dossier et non simple préfixe : « C:\Program Files » ne vaut pas « C:\Program Filestest ».
    // Un dossier trop court (vide, « C: ») est refusé : il donnerait « tout est dedans ».
    public static bool IsInside(string path, string folder)
    {
        var p = Norm(path);
        var f = Norm(folder);
        if (f.Length < 3 || p.Length < f.Length) return false;
        if (!p.StartsWith(f, StringComparison.OrdinalIgnoreCase)) return false;
        return p.Length == f.Length || f.EndsWith('\\') || p[f.Length] == '\\';
    }

    // HORS PROFIL. Le compte « Service réseau » ne peut pas lire les dossiers sous un profil d'utilisateur :
    // la base ne peut pas y démarrer. Les racines vides ou trop courtes (« C:\ ») sont ignorées.
    public static bool UnderProfiles(string path, IEnumerable<string> profileRoots) =>
        profileRoots.Any(r => !string.IsNullOrWhiteSpace(r) && Norm(r).Length > 3 && IsInside(path, r));

    public static string ProfileFolderMessage(string installDir) =>
        "Evsaria est installé dans un dossier personnel de Windows (" + installDir + "). "
        + "La base de données de Evsaria fonctionne avec le compte « Service réseau » de Windows, "
        + "qui ne peut pas lire ce dossier : elle ne peut pas démarrer. "
        + "Relancez l'installeur et gardez le dossier proposé (C:\\Program Files\\Evsaria NG). "
        + "Si besoin, appelez le " + Phone + ". "
        + "/ renretix مثبت في مجلد شخصي في ويندوز. قاعدة البيانات لا تستطيع قراءة هذا المجلد فلا تشتغل. "
        + "أعد تشغيل المثبّت واحتفظ بالمجلد المقترح C:\\Program Files\\Evsaria NG.";

    // يقرأ سطر تشغيل الخدمة : البرنامج هو الكلمة الأولى، ومجلد البيانات هو ما يلي « -D ».
    // سطر فارغ يعطي (null, null).
    public static (string? Exe, string? Data) ParseServiceImage(string image)
    {
        if (string.IsNullOrWhiteSpace(image)) return (null, null);
        var words = Words(image.Trim());
        if (words.Count == 0) return (null, null);
        string? data = null;
        for (var i = 1; i < words.Count - 1; i++) if (words[i] == "-D") { data = words[i + 1]; break; }
        return (words[0], data);
    }

    // يقسم السطر على المسافات ؛ الاقتباس يحمي مسافات المسار.
    private static List<string> Words(string s)
    {
        var words = new List<string>();
        var cur = new StringBuilder();
        var inQuote = false;
        var present = false;          // « "" » كلمة فارغة
        foreach (var c in s)
        {
            if (c == '"') { inQuote = !inQuote; present = true; continue; }
            if (char.IsWhiteSpace(c) && !inQuote) { if (present) words.Add(cur.ToString()); cur.Clear(); present = false; continue; }
            cur.Append(c); present = true;
        }
        if (present) words.Add(cur.ToString());
        return words;
    }

    // يقارن مجلدي الخدمة القائمة (البيانات ثم البرامج) بما ينتظره المثبّت ؛ null إن تطابقا أو لم يُقرأ السطر.
    public static (string Path, string Expected, bool Data)? ServiceMismatch(
        string image, string pgBin, string pgData,
        Func<string, string>? longPath = null)
    {
        var (exe, data) = ParseServiceImage(image);
        if (exe is null) return null;
        // المسار القصير (8.3) يُمدّ قبل المقارنة إن أُعطيت الدالة.
        if (longPath is not null) { exe = longPath(exe); if (data is not null) data = longPath(data); }
        // DATA AVANT EXE
        if (data is not null && !string.Equals(Norm(data), Norm(pgData), StringComparison.OrdinalIgnoreCase))
            return (Norm(data), Norm(pgData), true);
        var forward = Norm(exe);
        var slash = forward.LastIndexOf('\\');
        var dir = slash > 0 ? forward[..slash] : "";
        if (!string.Equals(Norm(dir), Norm(pgBin), StringComparison.OrdinalIgnoreCase))
            return (Norm(dir), Norm(pgBin), false);
        return null;
    }

    // Bloque si le dossier de données diffère, si l'ancien programme n'existe plus ou s'il est sous un profil.
    public static bool MismatchBlocks(bool data, bool oldExeExists, bool oldUnderProfiles)
        => data || !oldExeExists || oldUnderProfiles;

    public static string ServiceMismatchMessage(string found, string expected) =>
        "Le service de Windows « " + Service + " » (base de données de Evsaria) utilise encore un ancien "
        + "dossier : " + found + " (au lieu de " + expected + "). "
        + "Réparation (vos données ne sont pas touchées) : relancez l'installeur de Evsaria et "
        + "répondez « Oui » à la question « Réparer maintenant ? », ou tapez dans l'invite de "
        + "commandes ouverte en administrateur : " + RepairCommands + ", puis relancez l'installeur. "
        + "Si besoin, appelez le " + Phone + ". "
        + "/ خدمة قاعدة بيانات renretix في ويندوز ما زالت تستعمل مجلدا قديما. للإصلاح (بياناتك لا تُمس) : "
        + "أعد تشغيل المثبّت وأجب بـ « نعم » على سؤال إصلاح الخدمة، أو اكتب في موجه الأوامر كمسؤول : "
        + RepairCommands + " ثم أعد تشغيل المثبّت.";

    public static string? StartServiceMessage(int code, string pgBin, bool underProfiles)
    {
        if (code != 5) return null;
        var cause = underProfiles
            ? "Evsaria est installé dans un dossier personnel (" + pgBin + "), que le compte "
              + "« Service réseau » de Windows ne peut pas lire. "
              + "Désinstallez Evsaria (vos données sont gardées), puis réinstallez-le "
              + "dans le dossier proposé (C:\\Program Files\\Evsaria NG)."
            : "Le compte « Service réseau » de Windows ne peut pas lire les programmes de la base (" + pgBin + "), "
              + "ou le service utilise un ancien dossier (commande « sc qc " + Service + " »), "
              + "ou un antivirus bloque ce programme. "
              + "Réparation : dans l'invite de commandes ouverte en administrateur, tapez " + RepairCommands
              + ", puis relancez l'installeur.";
        return "Windows refuse de démarrer la base de données de Evsaria (StartService échec 5 : accès refusé). "
             + cause + " Vos données ne sont pas touchées. Si besoin, appelez le " + Phone + ". "
             + "/ ويندوز يرفض تشغيل قاعدة بيانات renretix (الخطأ 5 : رفض الوصول). "
             + "حساب « Service réseau » لا يستطيع قراءة ملفات القاعدة أو الخدمة تستعمل مجلدا قديما. "
             + (underProfiles
                 ? "أزل تثبيت renretix (بياناتك محفوظة) ثم أعد تثبيته في المجلد المقترح C:\\Program Files\\Evsaria NG."
                 : "للإصلاح اكتب في موجه الأوامر كمسؤول : " + RepairCommands + " ثم أعد تشغيل المثبّت.")
             + " بياناتك لا تُمس.";
    }

    public static string TimeoutMessage(string shown, TimeSpan limit) =>
        "La commande de Windows « " + shown + " » ne répond pas après " + limit.TotalSeconds.ToString("0")
        + " secondes : l'installation est arrêtée (un antivirus la retient peut-être). "
        + "Redémarrez l'ordinateur puis relancez l'installeur (vos données sont gardées). "
        + "Si cela recommence, appelez le " + Phone + ". "
        + "/ أمر ويندوز لا يستجيب : توقف التثبيت (ربما يمنعه برنامج مكافحة الفيروسات). "
        + "أعد تشغيل الحاسوب ثم أعد تشغيل المثبّت (بياناتك محفوظة). إذا تكرر ذلك، اتصل بالرقم " + Phone + ".";

    // سطر واحد محدود الطول للسجل (1000 حرف افتراضياً).
    public static string OneLine(string message, int max = 1000)
    {
        var one = string.Join(' ', message.Split(["\r", "\n"], StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim()));
        return one.Length <= max ? one : one[..(max - 1)] + "…";
    }
}
#endif
