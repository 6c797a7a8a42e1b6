namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>Verrous de registre des RH : un seul pour tous les contrats, un seul pour toutes les absences.</summary>
    private static class LedgerKeys
    {
        public const string Contracts = "hr:contracts";
        public const string Absences = "hr:absences";
    }
}
