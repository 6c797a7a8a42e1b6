using System;

namespace Evsaria.Core;

/// <summary>Request for the production planning board.</summary>
public sealed record ProductionPlanningQuery(string Mode = "week", DateOnly? From = default, Guid? Art = default, string Status = "", string Q = "", int Page = 0);

/// <summary>One production order placed on the planning board.</summary>
public sealed record ProductionPlanningRow(Guid Id, int Version, string Number, ProductionArchiveArticle Article, decimal Qty, decimal Produced, string Start, string End, string Status, string Prio, bool Late, string Day);

/// <summary>Planned hours and capacity for one day.</summary>
public sealed record ProductionPlanningDay(string Date, decimal Hours, decimal Capacity);
