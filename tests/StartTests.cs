using System.Net;
using System.Text;
using Xunit;

public class StartTests {
    [Fact]
    public async Task StartShowsNotSetUpNoteAndAnswersSimstatus() {
        using var dt = new Dt();
        Assert.Contains("NOTE: Sign-in is not set up", dt.Output);
        Assert.Contains("Server running at http://localhost:" + dt.Port + "/", dt.Output);
        // /simstatus answers a client that has no session and reports the mode and the port.
        var r = await Dt.Get(dt.Client("127.0.0.1"), "/simstatus");
        Assert.Contains("\"sim\":false", r.Body);
        Assert.Contains("\"port\":" + dt.Port, r.Body);
    }

    // Serves body at /dl/manifest.json (and 404 elsewhere) on its own port until disposed.
    sealed class Manifest : IDisposable {
        public readonly int Port = Dt.FreePort();
        readonly HttpListener l = new HttpListener();
        public Manifest(string body) {
            l.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            l.Start();
            // GetContext blocks until a request arrives; closing the listener makes it throw,
            // which ends the loop.
            Task.Run(() => {
                while (l.IsListening) {
                    var c = l.GetContext();
                    var b = Encoding.UTF8.GetBytes(body);
                    // The same body is sent with both the 200 and the 404 status.
                    c.Response.StatusCode = c.Request.Url.AbsolutePath == "/dl/manifest.json" ? 200 : 404;
                    c.Response.OutputStream.Write(b);
                    c.Response.Close();
                }
            });
        }
        public string Url => "http://127.0.0.1:" + Port + "/dl/manifest.json";
        public void Dispose() => l.Close();
    }

    [Fact]
    public void SecondStartOnOurPortExitsZeroAndOnAnotherProgramsPortExitsThree() {
        using var dt = new Dt();
        // A second start with the same port and data folder finds the running copy, prints its
        // address and exits with 0.
        var second = Dt.Run("--no-browser --port " + dt.Port, dt.Data);
        Assert.Equal(0, second.Code);
        Assert.Contains("DegenTrade is already running at http://localhost:" + dt.Port + "/.", second.Output);
        using var other = new Manifest("{}");
        // A port held by Manifest, which is not DegenTrade, makes the start exit with 3.
        var taken = Dt.Run("--no-browser --port " + other.Port, dt.Data);
        Assert.Equal(3, taken.Code);
        Assert.Contains("is already used by another program", taken.Output);
    }

    [Fact]
    public void StopEndsTheRunningCopy() {
        using var dt = new Dt();
        // --stop with the same data folder ends the one running copy; a second --stop finds none.
        var stop = Dt.Run("--stop", dt.Data);
        Assert.Contains("Stopped DegenTrade (1 running copy).", stop.Output);
        Assert.Contains("DegenTrade was not running from this folder.", Dt.Run("--stop", dt.Data).Output);
    }

    [Fact]
    public async Task DevModeSendsReloadWhenAnHtmlFileIsSaved() {
        using var dt = new Dt("--dev");
        Assert.Contains("[dev] watching", dt.Output);
        using var sse = new StreamReader(await dt.Http.GetStreamAsync("/dev/sse"));
        // The first line of the event stream is the retry interval.
        Assert.Equal("retry: 1000", await sse.ReadLineAsync());
        // The file is written next to the exe, where dev mode watches, and named with the port so
        // it is unique; finally removes it.
        string file = Path.Combine(Path.GetDirectoryName(Dt.Exe), "dev-test-" + dt.Port + ".html");
        File.WriteAllText(file, "<p>saved</p>");
        try {
            // Reads event lines until "event: reload"; if the stream ends first the result is
            // false, and the wait gives up after 5 s.
            var read = Task.Run(async () => { string l; while ((l = await sse.ReadLineAsync()) != null) if (l == "event: reload") return true; return false; });
            Assert.True(read.Wait(5000) && read.Result);
        } finally { File.Delete(file); }
    }

    [Fact]
    public async Task UpdateCheckReadsTheManifestAndRefusesOneWithoutVersion() {
        using var good = new Manifest("{\"version\":\"0.2.0\"}");
        // The expected page is the manifest URL without "/manifest.json".
        using (var dt = new Dt(env: new Dictionary<string, string> { { "DT_UPDATE_URL", good.Url } }))
            Assert.Equal("{\"ok\":true,\"latest\":\"0.2.0\",\"installer\":false,\"page\":\"http://127.0.0.1:" + good.Port + "/dl\"}",
                (await Dt.Get(dt.Http, "/update-check")).Body);
        // A manifest with no version field makes the check answer only {"ok":false}.
        using var bad = new Manifest("{\"name\":\"x\"}");
        using (var dt = new Dt(env: new Dictionary<string, string> { { "DT_UPDATE_URL", bad.Url } }))
            Assert.Equal("{\"ok\":false}", (await Dt.Get(dt.Http, "/update-check")).Body);
    }
}
