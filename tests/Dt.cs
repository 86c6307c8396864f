/*
 * Starts the built exe under mono with its own free port and a fresh temp data folder, passed
 * through DT_DATA_DIR, and copies its standard output into a locked buffer. The constructor
 * returns only once the server has printed its banner and answered /simstatus, so a test can send
 * requests straight away. Tests then drive it through Http or extra Client instances, each with
 * its own cookie jar and so its own session, type into its input, or poll Output with WaitFor. Run
 * starts a separate copy and waits for it to exit. Dispose kills the process tree and deletes the
 * data folder, including a folder the test passed in.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

// --stop ends every Mono program, so the copies under test never run side by side.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// One started degentrade.exe under mono: its own port and data folder, its input and output.
sealed class Dt : IDisposable {
    /// <summary>
    /// Walks up from the test binaries until it finds the folder holding src/degentrade.csproj; Exe
    /// and the node helpers in the trading tests are found from it.
    /// </summary>
    public static readonly string Root = FindRoot();
    public static readonly string Exe = Path.Combine(Root, "src", "bin", "Debug", "net48", "degentrade.exe");
    public readonly int Port;
    public readonly string Data;
    public readonly HttpClient Http;      // http://localhost:PORT, with its own cookies
    readonly Process proc;
    readonly StringBuilder output = new StringBuilder();

    public Dt(string args = "", Dictionary<string, string> env = null, string data = null, int port = 0) {
        // A port of 0 means pick a free one; any other value is used as given.
        Port = port != 0 ? port : FreePort();
        // Passing an existing folder lets a test restart against the same store; every Dt on that
        // folder deletes it on Dispose, and a second delete fails quietly.
        Data = data ?? Directory.CreateTempSubdirectory("dt-test-").FullName;
        proc = Start("--no-browser --port " + Port + " " + args, Data, env);
        // The handler runs on another thread, hence the lock; it is attached before
        // BeginOutputReadLine so no early line is missed.
        proc.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
        proc.BeginOutputReadLine();
        Http = Client("localhost");
        // Waits up to 150 × 100 ms = 15 s for the banner, then continues even if it never appears;
        // the /simstatus loop below decides.
        for (int i = 0; i < 150 && !Output.Contains("Server running at"); i++) Thread.Sleep(100);
        for (int i = 0; i < 50; i++) {
            // Connection failures while the server is still starting are swallowed and retried,
            // for at most 50 × 100 ms = 5 s.
            try { if (Http.GetAsync("/simstatus").Result.IsSuccessStatusCode) return; } catch (Exception) { }
            Thread.Sleep(100);
        }
        throw new Exception("degentrade did not start:\n" + Output);
    }

    public string Output { get { lock (output) return output.ToString(); } }

    public HttpClient Client(string host) =>
        new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false, UseProxy = false }) {
            BaseAddress = new Uri("http://" + host + ":" + Port) };

    /// <summary>
    /// Flushing sends the line to the program immediately rather than when the buffer fills.
    /// </summary>
    public void Type(string line) { proc.StandardInput.WriteLine(line); proc.StandardInput.Flush(); }

    public bool WaitFor(string text, int ms = 10000) {
        // Polls every 100 ms, so the default 10000 ms gives 100 polls; a final check after the
        // loop catches text that arrived during the last sleep.
        for (int i = 0; i < ms / 100 && !Output.Contains(text); i++) Thread.Sleep(100);
        return Output.Contains(text);
    }

    /// <summary>
    /// Returns the status and body for any status code without throwing, so tests can assert on 4xx
    /// and 5xx answers.
    /// </summary>
    public static async Task<(int Status, string Body)> Post(HttpClient c, string path, string json) {
        var r = await c.PostAsync(path, new StringContent(json, Encoding.UTF8, "application/json"));
        return ((int)r.StatusCode, await r.Content.ReadAsStringAsync());
    }

    public static async Task<(int Status, string Body)> Get(HttpClient c, string path) {
        var r = await c.GetAsync(path);
        return ((int)r.StatusCode, await r.Content.ReadAsStringAsync());
    }

    // Sets the passphrase on a store with no method yet, which signs this client in.
    public async Task SetUp(string passphrase = "correct horse battery") {
        var r = await Post(Http, "/signin/passphrase/set", "{\"passphrase\":\"" + passphrase + "\"}");
        Xunit.Assert.Equal(200, r.Status);
    }

    public static Process Start(string args, string data, Dictionary<string, string> env = null) {
        var psi = new ProcessStartInfo("mono", "\"" + Exe + "\" " + args) {
            RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        // Set before the env loop, so an entry in env can override the data folder.
        psi.Environment["DT_DATA_DIR"] = data;
        foreach (var kv in env ?? new Dictionary<string, string>()) psi.Environment[kv.Key] = kv.Value;
        return Process.Start(psi);
    }

    // Runs the exe to its end: exit code and output.
    public static (int Code, string Output) Run(string args, string data) {
        // Standard input is closed at once, so the copy sees end of input; ReadToEnd returns only
        // when the program closes its output.
        using var p = Start(args, data);
        p.StandardInput.Close();
        string o = p.StandardOutput.ReadToEnd();
        if (!p.WaitForExit(30000)) { p.Kill(true); throw new Exception("still running: " + o); }
        return (p.ExitCode, o);
    }

    public static int FreePort() {
        // Port 0 lets the system choose; the listener is stopped at once, so the port is free
        // again but not reserved.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    static string FindRoot() {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (d != null && !File.Exists(Path.Combine(d.FullName, "src", "degentrade.csproj"))) d = d.Parent;
        return d?.FullName ?? throw new Exception("repository root not found");
    }

    public void Stop() {
        // Kill(true) ends the whole process tree; errors from a process that has already exited
        // are ignored, so Stop may run twice.
        try { proc.Kill(true); proc.WaitForExit(5000); } catch (Exception) { }
    }

    public void Dispose() {
        Stop();
        try { Directory.Delete(Data, true); } catch (Exception) { }
    }
}
