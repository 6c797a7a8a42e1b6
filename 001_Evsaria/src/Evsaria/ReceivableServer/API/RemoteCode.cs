namespace Evsaria.ReceivableServer.Api;

// Code transmis à distance.
public sealed record RemoteCode(string Code);
