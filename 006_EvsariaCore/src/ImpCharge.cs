using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>
/// Importe repartido a nivel de persona (SegSocial o IRPF). Junta el valor de servicio (base imponible
/// del IVA) con el IVA repercutido de la factura; <paramref name="Split"/> indica el reparto del importe.
/// <paramref name="LineId"/> referencia la línea de la nómina desde la que sale el importe, si la hay.
/// <paramref name="Included"/> indica si la cuota entra en el fichero.
/// <paramref name="Invoice"/> es el número de la factura del proveedor que cobra el impuesto.
/// <paramref name="SupplierId"/> es el proveedor concreto de ese importe.
/// </summary>
public sealed record ImpCharge(
    Guid Id,
    string Nature,
    string Provider,
    decimal Amount,
    decimal Vat = 0m,
    bool Foreign = false,
    string Split = "value",
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? LineId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool Included = false,
    // La fecha de pago real del importe: cada importe tiene la suya.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DateOnly? Day = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Invoice = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? SupplierId = null);
