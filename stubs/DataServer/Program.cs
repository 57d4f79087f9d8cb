// Stand-in for the add-on's data server. It serves /api/omnia/... from its own daten/ folder and
// works out each answer from those files: the checksum from the index file's bytes, the age of a
// price report from the time it was reported, picture addresses from this server's own address.
// Start: dotnet run --project stubs/DataServer -- --urls http://127.0.0.1:5080
using System.Security.Cryptography;
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
var daten = Path.Combine(AppContext.BaseDirectory, "daten");
var indexDatei = Path.Combine(daten, "index.json");
var api = app.MapGroup("/api/omnia");

api.MapGet("/meta", () =>
{
    var bytes = File.ReadAllBytes(indexDatei);
    var patch = JsonNode.Parse(bytes)?["patch"]?.GetValue<string>();
    return Results.Json(new { pruefsumme = Convert.ToHexStringLower(SHA256.HashData(bytes)), patch });
});

api.MapGet("/index", () => Results.File(indexDatei, "application/json"));

api.MapGet("/entity/{id:int}", (int id, HttpRequest anfrage) => Antwort(Path.Combine(daten, "entity", $"{id}.json"), anfrage));

api.MapGet("/preise/{id:int}", (int id, HttpRequest anfrage) => Antwort(Path.Combine(daten, "preise", $"{id}.json"), anfrage));

api.MapGet("/bilder/{name}", (string name) =>
{
    var pfad = Path.Combine(daten, "bilder", Path.GetFileName(name));
    return File.Exists(pfad) ? Results.File(pfad, "image/jpeg") : Results.NotFound();
});

app.Run();

// A detail or price file as JSON: a report time ("gemeldet") becomes its age in seconds
// ("alter_sekunden"), and a relative picture address becomes absolute on this server.
static IResult Antwort(string pfad, HttpRequest anfrage)
{
    if (!File.Exists(pfad)) return Results.NotFound();
    var wurzel = JsonNode.Parse(File.ReadAllText(pfad))!;
    Bearbeite(wurzel, DateTimeOffset.UtcNow);
    if (wurzel["bild"]?["gross_url"]?.GetValue<string>() is string url && !Uri.IsWellFormedUriString(url, UriKind.Absolute))
        wurzel["bild"]!["gross_url"] = new Uri(new Uri($"{anfrage.Scheme}://{anfrage.Host}{anfrage.PathBase}/api/omnia/"), url).ToString();
    return Results.Text(wurzel.ToJsonString(), "application/json");
}

static void Bearbeite(JsonNode? knoten, DateTimeOffset jetzt)
{
    if (knoten is JsonArray reihe)
        foreach (var k in reihe) Bearbeite(k, jetzt);
    if (knoten is not JsonObject obj) return;
    if (obj["gemeldet"]?.GetValue<string>() is string gemeldet)
    {
        obj.Remove("gemeldet");
        obj["alter_sekunden"] = (long)(jetzt - DateTimeOffset.Parse(gemeldet)).TotalSeconds;
    }
    foreach (var (_, wert) in obj.ToList()) Bearbeite(wert, jetzt);
}
