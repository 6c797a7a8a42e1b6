namespace Evsaria.Server;

/// <summary>Un secret protégé (DPAPI, clé) illisible : signalé au journal et aux incidents, sans jamais l'afficher.</summary>
public static class UnreadableSecrets
{
    public static void Report(string? root, string what, string? detail)
    {
        Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} Secret illisible ({what}){(detail is null ? "" : " : " + detail)}");
        if (root is not null) Incidents.Configure(root, null);
        Incidents.Record("securite", "secret-illisible", what, detail ?? "", "");
    }
}

/// <summary>Tâche planifiée Windows de la mise à jour : lancée à la demande, sous le compte système.</summary>
public static class UpdateTaskFile
{
    public static string Xml(string exe) => $"""
<?xml version="1.0" encoding="UTF-16"?>
<Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
  <RegistrationInfo><Description>Mise à jour du serveur Evsaria NG (lancée à la demande).</Description></RegistrationInfo>
  <Principals><Principal id="Author"><UserId>S-1-5-18</UserId><RunLevel>HighestAvailable</RunLevel></Principal></Principals>
  <Settings>
    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries><StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
    <AllowStartOnDemand>true</AllowStartOnDemand><Enabled>true</Enabled><Hidden>false</Hidden>
    <ExecutionTimeLimit>PT2H</ExecutionTimeLimit><Priority>5</Priority>
  </Settings>
  <Actions Context="Author"><Exec><Command>{System.Security.SecurityElement.Escape(exe)}</Command><WorkingDirectory>{System.Security.SecurityElement.Escape(Path.GetDirectoryName(exe) ?? "")}</WorkingDirectory></Exec></Actions>
</Task>
""";
}

public static class AccessibleSentences
{
    /// <summary>La phrase donnée, suivie de la cause en une seule ligne lisible.</summary>
    public static string ToAccessibleSentence(this Exception e, string sentence)
    {
        var cause = string.Join(' ', (e.InnerException?.Message ?? e.Message).Split('\r', '\n', StringSplitOptions.RemoveEmptyEntries)).Trim();
        return cause.Length == 0 ? sentence : sentence + " (" + (cause.Length > 200 ? cause[..200] + "…" : cause) + ")";
    }
}
