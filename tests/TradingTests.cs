/*
 * Tests the trading paths: storing a key and signing with it, sim mode refusals, the exchange
 * proxy, the webhook and hotkeys. Node runs from the repository root, both to recover a signer
 * with the ethers library and to run stubs/exchange.js on a free port. Key and Address go
 * together: the stored key must be reported as Address, and its signatures must recover to it.
 * Webhook posts and typed hotkeys are queued only once a signed-in page has polled /hotkeys.
 */
using System.Diagnostics;
using System.Text;
using Xunit;

public class TradingTests {
    const string Key = "{\"key\":\"0x0000000000000000000000000000000000000000000000000000000000000001\"}";
    const string Address = "0x7E5F4552091A69125d5DfCb7b8C2659029395Bdf";
    /// <summary>
    /// A JSON array of an action and a nonce; the proxy test rebuilds its body from the same action
    /// and nonce so that this signature fits it.
    /// </summary>
    const string Request = "[{\"type\":\"order\",\"orders\":[]},1700000000000]";

    /// <summary>
    /// Running in the repository root lets require find ethers there; only the first output line is
    /// returned.
    /// </summary>
    static string Node(string args) {
        var psi = new ProcessStartInfo("node", args) { WorkingDirectory = Dt.Root, RedirectStandardOutput = true };
        using var p = Process.Start(psi);
        return p.StandardOutput.ReadLine();
    }

    // The exchange stand-in on its own port, once it listens.
    static Process StartExchange(out string url) {
        int port = Dt.FreePort();
        var p = Process.Start(new ProcessStartInfo("node", "stubs/exchange.js " + port) { WorkingDirectory = Dt.Root, RedirectStandardOutput = true });
        // The first output line is taken as the sign that the server is listening; tests kill the
        // process in finally.
        p.StandardOutput.ReadLine();
        url = "http://127.0.0.1:" + port;
        return p;
    }

    [Fact]
    public async Task StoredKeySignsARequestThatRecoversToItsAddress() {
        using var dt = new Dt();
        await dt.SetUp();
        // A key as short as "0x01" is refused with 400.
        Assert.Equal(400, (await Dt.Post(dt.Http, "/key/store", "{\"key\":\"0x01\"}")).Status);
        var stored = await Dt.Post(dt.Http, "/key/store", Key);
        Assert.Contains(Address, stored.Body);
        var signed = await Dt.Post(dt.Http, "/sign", Request);
        // Cuts the value between "signature":" and the next quote.
        string sig = signed.Body.Split("\"signature\":\"")[1].Split('"')[0];
        // With node -e, process.argv[1] and [2] are the first two extra arguments, the exact
        // Request text and the signature; quotes are escaped for the command line. This recovers
        // the signer of Request signed as a message.
        string recovered = Node("-e \"console.log(require('ethers').verifyMessage(process.argv[1], process.argv[2]))\" "
            + "\"" + Request.Replace("\"", "\\\"") + "\" " + sig);
        Assert.Equal(Address, recovered);
    }

    [Fact]
    public async Task SimModeRefusesSigningAndTheExchangeButForwardsInfo() {
        using var exchange = StartExchange(out string exchangeUrl);
        using var dt = new Dt("--sim", new Dictionary<string, string> { { "DT_EXCHANGE_URL", exchangeUrl } });
        try {
            Assert.Contains("*** SIM MODE", dt.Output);
            await dt.SetUp();
            Assert.Equal(403, (await Dt.Post(dt.Http, "/key/store", Key)).Status);
            Assert.Equal(403, (await Dt.Post(dt.Http, "/sign", Request)).Status);
            Assert.Equal(403, (await Dt.Post(dt.Http, "/proxy/exchange", "{}")).Status);
            // In sim mode, info requests still reach the exchange server, which echoes the request
            // back.
            Assert.Equal((200, "{\"status\":\"ok\",\"request\":{\"a\":1}}"), await Dt.Post(dt.Http, "/proxy/info", "{\"a\":1}"));
        } finally { exchange.Kill(); }
    }

    [Fact]
    public async Task SignedExchangeRequestReachesTheStandInThroughTheProxy() {
        using var exchange = StartExchange(out string exchangeUrl);
        using var dt = new Dt(env: new Dictionary<string, string> { { "DT_EXCHANGE_URL", exchangeUrl } });
        try {
            await dt.SetUp();
            await Dt.Post(dt.Http, "/key/store", Key);
            string sig = (await Dt.Post(dt.Http, "/sign", Request)).Body.Split("\"signature\":\"")[1].Split('"')[0];
            var ok = await Dt.Post(dt.Http, "/proxy/exchange", "{\"action\":{\"type\":\"order\",\"orders\":[]},\"nonce\":1700000000000,\"signature\":\"" + sig + "\"}");
            // The exchange server answers with the signer it recovered, which must equal Address.
            Assert.Equal((200, "{\"status\":\"ok\",\"signer\":\"" + Address + "\"}"), ok);
            var bad = await Dt.Post(dt.Http, "/proxy/exchange", "{\"action\":{},\"nonce\":1,\"signature\":\"0x12\"}");
            // A malformed signature comes back with an error status in the body.
            Assert.Contains("\"status\":\"err\"", bad.Body);
        } finally { exchange.Kill(); }
    }

    [Fact]
    public async Task WebhookQueuesForTheSignedInPageWithTheRightToken() {
        string data = Directory.CreateTempSubdirectory("dt-test-").FullName;
        // The token has a non-ASCII letter and a trailing newline, and it still matches the token
        // sent without the newline.
        File.WriteAllText(Path.Combine(data, "webhook_token.txt"), "s3cret-é\n");
        // A system code page that is not UTF-8: a body posted without a charset is still read as UTF-8.
        using var dt = new Dt(data: data, env: new Dictionary<string, string> { ["LC_ALL"] = "C" });
        Assert.Contains("NOTE: a webhook token exists", dt.Output);
        await dt.SetUp();
        // The first poll from the signed-in page is what lets later webhook actions be queued.
        await Dt.Get(dt.Http, "/hotkeys");
        var anon = dt.Client("127.0.0.1");
        Assert.Equal(401, (await Dt.Post(anon, "/webhook", "{\"token\":\"wrong\",\"action\":\"SELL\"}")).Status);
        async Task<int> PostNoCharset(string action) {
            var body = new ByteArrayContent(Encoding.UTF8.GetBytes("{\"token\":\"s3cret-é\",\"action\":\"" + action + "\"}"));
            body.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
            return (int)(await anon.PostAsync("/webhook", body)).StatusCode;
        }
        // The right token with an action it does not take gives 400; SELL is accepted and queued.
        Assert.Equal(400, await PostNoCharset("HOLD"));
        Assert.Equal(200, await PostNoCharset("SELL"));
        Assert.Equal("{\"keys\":[\"SELL\"]}", (await Dt.Get(dt.Http, "/hotkeys")).Body);
    }

    [Fact]
    public async Task HotkeysReachThePollingPageAndAreIgnoredWithoutOne() {
        using var dt = new Dt();
        // Before setup no page has polled, so the key is logged as ignored and nothing is queued.
        dt.Type("F9");
        Assert.True(dt.WaitFor("Hotkey BUY ignored: no signed-in page is open, nothing was queued"));
        Assert.Equal("{\"keys\":[]}", (await Dt.Get(dt.Http, "/hotkeys")).Body);

        await dt.SetUp();
        // This poll registers the signed-in page, so the keys typed next are queued.
        await Dt.Get(dt.Http, "/hotkeys");
        // F9, F10, F1, F2 and F3 map in order to BUY, SELL, FLATTEN, BREAK_EVEN and
        // TAKE_PROFIT_33; typed lines are handled asynchronously, so the test waits for the last
        // one before reading the queue.
        foreach (var k in new[] { "F9", "F10", "F1", "F2", "F3" }) dt.Type(k);
        Assert.True(dt.WaitFor("Hotkey Pressed: TAKE_PROFIT_33"));
        Assert.Equal("{\"keys\":[\"BUY\",\"SELL\",\"FLATTEN\",\"BREAK_EVEN\",\"TAKE_PROFIT_33\"]}", (await Dt.Get(dt.Http, "/hotkeys")).Body);
        // Key presses are also written to hotkeys.log in the data folder.
        Assert.Contains("Hotkey Pressed: BUY", File.ReadAllText(Path.Combine(dt.Data, "hotkeys.log")));
    }
}
