// Stand-in for the log web service at logs.example: keeps the records posted to /api/v1/logs in
// memory and lists them again on GET. A batch with a record that breaks the GLog model's rules (a
// descriminator and a source, a message of eight characters or more) is refused whole. HTTPS on
// 127.0.0.1:443 with the certificate and key whose PEM files are named on the command line.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Melrinix.Logger.Stubs.LogsApi
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var certificate = X509Certificate2.CreateFromPemFile(args[0], args[1]);
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(certificate)));
            var app = builder.Build();
            var logs = new List<JsonElement>();

            app.MapPost("/api/v1/logs", async (HttpRequest request) =>
            {
                try
                {
                    using var posted = await JsonDocument.ParseAsync(request.Body);
                    if (posted.RootElement.ValueKind != JsonValueKind.Array)
                        return Results.BadRequest();
                    if (posted.RootElement.EnumerateArray().Any(log =>
                            Length(log, "Descriminator") < 1 || Length(log, "Source") < 1 || Length(log, "Message") < 8))
                        return Results.BadRequest();
                    lock (logs)
                        logs.AddRange(posted.RootElement.EnumerateArray().Select(log => log.Clone()));
                    return Results.Ok();
                }
                catch (JsonException)
                {
                    return Results.BadRequest();
                }
            });
            app.MapGet("/api/v1/logs", () =>
            {
                lock (logs)
                    return Results.Json(logs.ToArray());
            });
            app.Run();
        }

        private static int Length(JsonElement log, string name) =>
            log.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString().Length : 0;
    }
}
