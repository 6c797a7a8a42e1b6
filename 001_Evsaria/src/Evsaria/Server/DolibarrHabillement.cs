using System.Net.Http.Json;
using System.Text.Json;
using Evsaria.Application;
using Evsaria.Core;
using static Evsaria.Core.ProviderResults;

namespace Evsaria.Server;

/// <summary>
/// The habillement draft service of Commerce.HaSaleIntents (its <c>_hab</c> field) over the Dolibarr ERP's HTTP address
/// (EVSARIA_DOLIBARR_URL): a mono-model web draft, a delivery's sale order, a POS sale intent, each one POST of JSON.
/// The ERP's refusals come back as {code, message} with their status. The other members are read only by
/// Commerce.HaSaleIntents's private projection, which nothing calls.
/// </summary>
sealed class DolibarrHabillement(string url) : HabillementDraftService
{
    readonly HttpClient? http = url.Length == 0 ? null : new() { BaseAddress = new Uri(url.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(30) };

    public override Task<HabillementMonoModelPlan> PrepareMonoModelAsync(string saleIdText, string shopCode, string productRef, decimal unitPriceTtc, string identitySha256, CancellationToken ct) =>
        PostAsync<HabillementMonoModelPlan>("mono-model", new { saleId = saleIdText, shopCode, productRef, unitPriceTtc, identity = identitySha256 }, ct);

    public override Task<HabillementSaleOrderResult> CreateSaleOrderAsync(string reservationId, string reservationToken, string clientReference, string? parameters, CancellationToken ct) =>
        PostAsync<HabillementSaleOrderResult>("sale-orders", new { reservationId, reservationToken, clientReference, parameters }, ct);

    public override Task<HabillementSaleDraftPlan> PrepareSaleIntentAsync(string skSaleId, string intentSha256, CancellationToken ct) =>
        PostAsync<HabillementSaleDraftPlan>("sale-intents", new { saleId = skSaleId, intentSha256 }, ct);

    public override Task<HabillementSaleDraftPostResult> PostSaleIntentAsync(Guid saleId, Guid draftId, int draftVersion, CancellationToken ct) => throw Uncalled();
    public override ActivateLineCodeMapping[] ActivateLineCodeMappingTable() => throw Uncalled();
    public override IReadOnlyList<BlobResolution> BlobResolutions => throw Uncalled();
    public override IReadOnlyList<RibbonResolution> RibbonResolutions => throw Uncalled();

    static NotSupportedException Uncalled() => new("Read only by Commerce.HaSaleIntents's private projection, which nothing calls.");

    async Task<T> PostAsync<T>(string path, object body, CancellationToken ct)
    {
        if (http is null)
            throw new RuleException("ERP_UNSET", "Aucun serveur Dolibarr n’est réglé (EVSARIA_DOLIBARR_URL). / لم يضبط أي خادم Dolibarr.", 503);
        using var reply = await http.PostAsJsonAsync(path, body, ct);
        if (!reply.IsSuccessStatusCode)
        {
            var error = await reply.Content.ReadFromJsonAsync<JsonElement>(ct);
            throw new RuleException(error.GetProperty("code").GetString()!, "Dolibarr : " + error.GetProperty("message").GetString(), (int)reply.StatusCode);
        }
        return (await reply.Content.ReadFromJsonAsync<T>(ct))!;
    }
}
