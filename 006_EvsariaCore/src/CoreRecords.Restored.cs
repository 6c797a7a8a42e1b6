using System.Text.Json;

namespace Evsaria.Core;

// Records that code brought back from 003's Unbuilt/ (README entries 1-26) returns or reads, written from how it uses them.

/// <summary>
/// État d’une commande abandonnée (Commerce.AbandonCommandAsync) : <c>Done</c> quand la commande
/// avait déjà abouti, avec son résultat enregistré. / حالة طلب متروك: Done إن كان قد تم، مع نتيجته.
/// </summary>
public sealed record CommandStatus(bool Done, JsonElement? Result = null);
