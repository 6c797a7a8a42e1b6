/*
 * Holds a ticket printer's name and driver; either may be null.
 */
using System.Security.Principal;
namespace Evsaria.Poste;
public sealed record TicketPrinterInfo(string? Name, string? Driver);
