using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

// Helpers the catalogue pieces brought back from Unbuilt call.
public sealed partial class Commerce
{
    // Commerce.HabillementChangeChecks: the stock an order (received) or a transfer moves, keyed by shop first as the shop
    // documents hold it; the moves themselves are Commerce.HaExpectedStock's ExpectReceipt / ExpectTransfer.
    static void HaExpectOrder(JsonElement? d, int sign, IReadOnlyDictionary<string, string[]> grids,
        IReadOnlyDictionary<string, JsonElement> models, Dictionary<(string Shop, string Model, int G, int C), int> expected) =>
        HaExpectByShop(expected, byModel => ExpectReceipt(d, sign, models, grids, byModel));

    static void HaExpectTransfer(JsonElement? d, int sign, IReadOnlyDictionary<string, string[]> grids,
        IReadOnlyDictionary<string, JsonElement> models, Dictionary<(string Shop, string Model, int G, int C), int> expected) =>
        HaExpectByShop(expected, byModel => ExpectTransfer(d, sign, models, grids, byModel));

    static void HaExpectByShop(Dictionary<(string Shop, string Model, int G, int C), int> expected,
        Action<Dictionary<(string, string, int, int), int>> expect)
    {
        var byModel = new Dictionary<(string, string, int, int), int>();
        expect(byModel);
        foreach (var ((model, shop, g, c), q) in byModel)
            expected[(shop, model, g, c)] = expected.GetValueOrDefault((shop, model, g, c)) + q;
    }

    // Commerce.ArticlesAndCorbeille: a corbeille row, the author's name filled from the users when the entry has none.
    private static CorbeilleView BuildCorbeille(CorbeilleEntry e, DateTimeOffset now, Scope scope, IReadOnlyDictionary<Guid, string> users) =>
        CorbeilleRules.View(e, now, scope.UserId) with { DeletedByName = e.DeletedByName ?? users.GetValueOrDefault(e.DeletedBy) };
}
