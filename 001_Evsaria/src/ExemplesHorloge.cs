/// <summary>
/// Holds an optional instant; a null value carries no time.
/// </summary>
internal record ExemplesHorloge(DateTimeOffset? At);
