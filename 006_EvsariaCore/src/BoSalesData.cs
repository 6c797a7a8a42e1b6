/*
 * Groups sales, products and alerts for the From–To range into one record, with user and customer
 * names keyed by Guid.
 */
using System;
using System.Collections.Generic;

namespace Evsaria.Core;

public sealed record BoSalesData(
	DateTimeOffset From,
	DateTimeOffset To,
	bool Costs,
	IReadOnlyList<BoSale> Sales,
	IReadOnlyList<BoProduct> Products,
	IReadOnlyDictionary<Guid, string> Users,
	IReadOnlyDictionary<Guid, string> Customers,
	IReadOnlyList<BoProduct> Low,
	BoAlerts Alerts);
