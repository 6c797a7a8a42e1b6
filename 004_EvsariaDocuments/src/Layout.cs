using System.Text.Json.Serialization;

namespace Evsaria.Documents;

/// <summary>A saved printing layout: what is printed and how it looks. The fields decide what
/// appears and the language decides which texts are used.</summary>
public sealed record Layout(
    string Name,
    string Paper,
    string Language,
    int FontPt,
    int MarginMm,
    string Company,
    string Details,
    string Footer,
    bool ShowReference,
    bool ShowUnit,
    bool ShowCustomer,
    [property: JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingDefault)] string? Usage = null,
    [property: JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingDefault)] bool PackColumns = false,
    [property: JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingDefault)] bool ShowLot = false,
    [property: JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingDefault)] bool ShowExpiry = false,
    [property: JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingDefault)] bool ShowSerial = false,
    [property: JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingDefault)] bool ShowWeight = false,
    [property: JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingDefault)] bool ShowVariant = false);
