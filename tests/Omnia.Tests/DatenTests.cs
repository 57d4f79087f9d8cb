/*
 * Runs OmniaDaten against an HttpListener on a free loopback port that plays the data server. Each
 * test fills _antworten with a status and body per path below /api/omnia/, Bediene answers from
 * that table, and _anfragen records every path asked so tests can count requests. Stored files are
 * read back through Ablage, and _stumm makes requests go unanswered to force a timeout. xUnit
 * builds a new instance per test, so each test gets its own folder, port and table.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Omnia.Services;

namespace Omnia.Tests;

/// <summary>
/// OmniaDaten against a local listener. One class, so that the tests, which all point
/// ApplicationData at their own folder, never run side by side.
/// </summary>
public class DatenTests : IDisposable
{
    private const string IndexText = """{"typen":["ware"],"patch":"4.0","e":[[4,0,"Laranite"],[5,0,"Agricium"]]}""";

    /// <summary>
    /// Created per instance and deleted with its contents in Dispose; XDG_CONFIG_HOME points here
    /// so the client's files land below it.
    /// </summary>
    private readonly string _ordner = Directory.CreateTempSubdirectory("omnia-daten").FullName;
    /// <summary>
    /// Kept so Dispose can restore the variable for whatever runs next.
    /// </summary>
    private readonly string? _vorher = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly HttpListener _listener = new();
    private readonly string _basis;

    /// <summary>Path below /api/omnia/ → status and body; anything else is a 404.</summary>
    private readonly ConcurrentDictionary<string, (int Status, string Text)> _antworten = new();
    private readonly ConcurrentQueue<string> _anfragen = new();
    /// <summary>How many of the next requests get no answer at all.</summary>
    private int _stumm;

    public DatenTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _ordner);
        // Port 0 lets the system pick a free port; the probe is stopped at once so HttpListener
        // can take that port.
        var frei = new TcpListener(IPAddress.Loopback, 0);
        frei.Start();
        var port = ((IPEndPoint)frei.LocalEndpoint).Port;
        frei.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _basis = $"http://127.0.0.1:{port}/api/omnia/";
        _ = Task.Run(Bediene);
    }

    public void Dispose()
    {
        // Closing makes the pending GetContextAsync throw, and the catch in Bediene ends the loop.
        _listener.Close();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _vorher);
        Directory.Delete(_ordner, true);
    }

    private async Task Bediene()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext k;
            try { k = await _listener.GetContextAsync(); }
            catch { return; }
            // Cuts the fixed prefix, so "/api/omnia/entity/4" becomes the table key "entity/4".
            var pfad = k.Request.Url!.AbsolutePath["/api/omnia/".Length..];
            _anfragen.Enqueue(pfad);
            // The path is recorded before this check, so silenced requests still count. With
            // _stumm = 1 the first request takes it to 0 and gets no response at all; the second
            // takes it to -1 and is answered, as are all later ones.
            if (Interlocked.Decrement(ref _stumm) >= 0) continue;
            // A path without an entry gets a 404 with an empty body.
            var (status, text) = _antworten.TryGetValue(pfad, out var a) ? a : (404, "");
            k.Response.StatusCode = status;
            await k.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(text));
            k.Response.Close();
        }
    }

    private OmniaDaten Neu() => new(_ => { }, _basis);
    /// <summary>
    /// Follows where the client keeps its files below ApplicationData, here _ordner.
    /// </summary>
    private string Ablage(string name) => Path.Combine(_ordner, "SCOverlay", "Omnia", name);
    private int Anfragen(string pfad) => _anfragen.Count(p => p == pfad);

    [Fact]
    public async Task GleicheAb_FetchesIndexOnlyWhenTheChecksumChanged()
    {
        // The first sync fetches meta, then index, stores the index text unchanged and the
        // checksum in zwischenspeicher.json, and leaves no .tmp file behind.
        _antworten["meta"] = (200, """{"pruefsumme":"s1","patch":"4.0"}""");
        _antworten["index"] = (200, IndexText);

        var erste = Neu();
        Assert.True(await erste.GleicheAbAsync());
        Assert.Equal(2, erste.Index!.Anzahl);
        Assert.Equal(IndexText, File.ReadAllText(Ablage("index.json")));
        Assert.Contains("\"s1\"", File.ReadAllText(Ablage("zwischenspeicher.json")));
        Assert.Empty(Directory.GetFiles(Ablage(""), "*.tmp"));

        var zweite = Neu();
        // A second instance starts from the stored files, so an unchanged checksum asks no index:
        // meta twice, index once.
        Assert.True(zweite.LadeVonPlatte());
        Assert.False(await zweite.GleicheAbAsync());
        Assert.Equal((2, 1), (Anfragen("meta"), Anfragen("index")));

        _antworten["meta"] = (200, """{"pruefsumme":"s2"}""");
        Assert.True(await zweite.GleicheAbAsync());
        Assert.Equal(2, Anfragen("index"));
    }

    [Fact]
    public async Task FailedSync_KeepsTheOldIndex()
    {
        var daten = Neu();
        Assert.False(await daten.GleicheAbAsync());
        Assert.Equal("Sync failed and nothing is cached on disk.", daten.Zustand);

        _antworten["meta"] = (200, """{"pruefsumme":"s1"}""");
        _antworten["index"] = (200, IndexText);
        Assert.True(await daten.GleicheAbAsync());
        var alt = daten.Index;

        _antworten["meta"] = (200, """{"pruefsumme":"s2"}""");
        // An index with an empty entry list is refused like a 404; neither replaces the loaded
        // index, the stored files or the count in Zustand.
        _antworten["index"] = (200, """{"typen":["ware"],"e":[]}""");
        Assert.False(await daten.GleicheAbAsync());
        _antworten["index"] = (404, "");
        Assert.False(await daten.GleicheAbAsync());

        Assert.Same(alt, daten.Index);
        Assert.Equal(IndexText, File.ReadAllText(Ablage("index.json")));
        Assert.Contains("\"s1\"", File.ReadAllText(Ablage("zwischenspeicher.json")));
        Assert.StartsWith("2 entries", daten.Zustand);
    }

    [Fact]
    public async Task TimedOutRequest_IsRetried()
    {
        _antworten["meta"] = (200, """{"pruefsumme":"s1"}""");
        _antworten["index"] = (200, IndexText);
        // The first meta request gets no answer, so the second meta count shows the client asked
        // again after its timeout.
        _stumm = 1;
        var daten = Neu();
        // one second instead of the client's minute keeps the test short
        var http = typeof(OmniaDaten).GetField("_http", BindingFlags.NonPublic | BindingFlags.Instance)!;
        ((HttpClient)http.GetValue(daten)!).Timeout = TimeSpan.FromSeconds(1);

        Assert.True(await daten.GleicheAbAsync());
        Assert.Equal(2, Anfragen("meta"));
    }

    [Fact]
    public async Task HoleDetail_FetchesThenServesFromTheCache()
    {
        _antworten["entity/4"] = (200, """{"typ":"ware"}""");
        var daten = Neu();

        Assert.Equal("""{"typ":"ware"}""", await daten.HoleDetailAsync(4));
        _antworten["entity/4"] = (200, """{"typ":"neu"}""");

        // within seven days the copy on disk answers, and the server is not asked
        Assert.Equal("""{"typ":"ware"}""", await Neu().HoleDetailAsync(4));
        Assert.Equal(1, Anfragen("entity/4"));
    }

    [Fact]
    public async Task HolePreise_AsksTheServerEveryTime()
    {
        // Prices come back unchanged and are fetched on each call.
        _antworten["preise/4"] = (200, """{"preise":[{"terminal":"TDD","verkauf":27.5,"alter_sekunden":60}]}""");
        var daten = Neu();

        Assert.Equal(_antworten["preise/4"].Text, await daten.HolePreiseAsync(4));
        Assert.Equal(_antworten["preise/4"].Text, await daten.HolePreiseAsync(4));
        Assert.Equal(2, Anfragen("preise/4"));
    }

    [Fact]
    public async Task ClientError_IsNotRetried_AndAStaleDetailIsServed()
    {
        _antworten["entity/4"] = (200, """{"typ":"ware"}""");
        var daten = Neu();
        await daten.HoleDetailAsync(4);
        // Ageing the stored file by eight days makes it stale, so the next call asks the server
        // again.
        File.SetLastWriteTimeUtc(Path.Combine(Ablage("detail"), "4.json"), DateTime.UtcNow.AddDays(-8));
        _antworten["entity/4"] = (404, "");

        // The 404 is asked once only and the stale copy still answers; with no copy, detail and
        // prices give null.
        Assert.Equal("""{"typ":"ware"}""", await daten.HoleDetailAsync(4));
        Assert.Null(await daten.HoleDetailAsync(5));
        Assert.Null(await daten.HolePreiseAsync(4));

        Assert.Equal((2, 1, 1), (Anfragen("entity/4"), Anfragen("entity/5"), Anfragen("preise/4")));
    }
}
