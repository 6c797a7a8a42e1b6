/*
 * Checks that a recorded incident reaches the server as JSON: a fake handler keeps every body it
 * is sent and answers 204 No Content. The test picks its own incident by a unique code, since
 * other incidents may go out in the same send.
 */
using System.Net;
using System.Text.Json;

namespace Evsaria.Poste.Tests;

public class IncidentsPosteTests
{
    /// <summary>
    /// Parses and keeps each request body and never fails, so every record is accepted.
    /// </summary>
    sealed class Server : HttpMessageHandler
    {
        public readonly List<JsonElement> Received = new();
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Received.Add(JsonDocument.Parse(await request.Content!.ReadAsStringAsync(ct)).RootElement);
            return new HttpResponseMessage(HttpStatusCode.NoContent);
        }
    }

    [Fact]
    public async Task An_incident_goes_to_the_server_with_its_context_under_the_name_the_server_reads()
    {
        // The random suffix makes the code unique, so Single matches only this test's incident.
        var code = "Essai" + Guid.NewGuid().ToString("N")[..8];
        IncidentsPoste.Record(code, "test", "Papier absent");
        var server = new Server();
        await IncidentsPoste.SendAsync(new HttpClient(server) { BaseAddress = new Uri("http://127.0.0.1:5163/") });
        var sent = server.Received.Single(j => j.GetProperty("code").GetString() == code);
        // IncidentEventAsync (001 Program.cs) records code, lieu, message and detail.
        Assert.StartsWith("Windows", sent.GetProperty("detail").GetString());
    }
}
