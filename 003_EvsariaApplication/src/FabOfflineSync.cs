/*
 * Declares result records pairing a FabOrder with its resulting payment or sale.
 */
using System.Text.Json;

using Evsaria.Core;

namespace Evsaria.Application;

public sealed record FabPaymentResult(FabOrder Order, FabPayment Payment);
public sealed record FabDeliveryResult(FabOrder Order, Sale Sale);
