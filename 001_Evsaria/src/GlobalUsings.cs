global using Evsaria.Server;
global using Evsaria.ReceivableServer;
global using Evsaria.ReceivableServer.Api;
global using Evsaria.ReceivableServer.API;
