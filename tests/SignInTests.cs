/*
 * Tests the sign-in rules end to end, each against its own server: the minimum passphrase length,
 * setup signing the client in, sessions held per browser, a passphrase change ending other
 * sessions, refusal to remove the last method, and lockout with Retry-After. Further tests cover
 * turning sign-in off, one-use handoff codes, --reset-signin while running and once stopped, and
 * an unreadable store. Restarts reuse the data folder to check the summary the program prints at
 * startup.
 */
using Xunit;

public class SignInTests {
    [Fact]
    public async Task PassphraseSetupSignInLockoutChangeAndLastMethod() {
        using var dt = new Dt();
        var tooShort = await Dt.Post(dt.Http, "/signin/passphrase/set", "{\"passphrase\":\"short\"}");
        Assert.Equal(400, tooShort.Status);
        Assert.Contains("use at least", tooShort.Body);
        await dt.SetUp();

        // A different host name sends none of the localhost cookies, so this client has no
        // session.
        var other = dt.Client("127.0.0.1");
        // A page request without a session is redirected, while the API call below is refused with
        // 401.
        Assert.Equal(302, (await Dt.Get(other, "/")).Status);
        Assert.Equal(401, (await Dt.Get(other, "/update-check")).Status);
        Assert.Equal(200, (await Dt.Post(other, "/signin/passphrase", "{\"passphrase\":\"correct horse battery\"}")).Status);
        Assert.Equal(200, (await Dt.Get(other, "/update-check")).Status);

        // A change ends the other browser's session and keeps this one.
        Assert.Equal(200, (await Dt.Post(dt.Http, "/signin/passphrase/set", "{\"passphrase\":\"another good one\"}")).Status);
        // After the change, the other client's session is gone but the client that made the change
        // keeps its own.
        Assert.Equal(401, (await Dt.Get(other, "/update-check")).Status);
        Assert.Equal(200, (await Dt.Get(dt.Http, "/update-check")).Status);

        // With no passkeys registered, the passphrase is the only method, so removing it is
        // refused with 409.
        var last = await Dt.Post(dt.Http, "/signin/remove", "{\"passphrase\":true}");
        Assert.Equal(409, last.Status);
        Assert.Contains("this is your last sign-in method", last.Body);

        var wrong = await Dt.Post(other, "/signin/passphrase", "{\"passphrase\":\"not the one\"}");
        // Compares status and exact body as one tuple.
        Assert.Equal((401, "{\"error\":\"wrong passphrase\"}"), wrong);
        // Four more wrong tries make five wrong passphrases in a row.
        for (int i = 0; i < 4; i++) await Dt.Post(other, "/signin/passphrase", "{\"passphrase\":\"not the one\"}");
        // The correct passphrase is now refused as well; the raw response is kept so the
        // Retry-After header can be read.
        var r = await other.PostAsync("/signin/passphrase", new StringContent("{\"passphrase\":\"another good one\"}"));
        Assert.Equal(429, (int)r.StatusCode);
        Assert.True(r.Headers.RetryAfter.Delta.Value.TotalSeconds > 0);
        dt.Stop();

        using var again = new Dt(data: dt.Data);
        Assert.Contains("Sign-in: on (0 passkeys, passphrase yes).", again.Output);
    }

    [Fact]
    public async Task SignInOffOpensPagesAndRefusesTrading() {
        using var dt = new Dt();
        await dt.SetUp();
        // After sign-in is turned off, pages open to a client with no session, while key storage
        // and signing are refused with 403 even for the signed-in client.
        Assert.Equal(200, (await Dt.Post(dt.Http, "/signin/off", "{}")).Status);
        Assert.Equal(200, (await Dt.Get(dt.Client("127.0.0.1"), "/update-check")).Status);
        Assert.Equal(403, (await Dt.Post(dt.Http, "/sign", "[{},1]")).Status);
        Assert.Equal(403, (await Dt.Post(dt.Http, "/key/store", "{}")).Status);
    }

    [Fact]
    public async Task HandoffCodeSignsTheOtherHostInOnce() {
        using var dt = new Dt();
        await dt.SetUp();
        var made = await Dt.Post(dt.Http, "/signin/handoff", "{}");
        // Takes the value of the first JSON field: {"code":"abc"} splits on quotes into {, code,
        // :, abc, }, and index 3 is abc.
        string code = made.Body.Split('"')[3];
        var other = dt.Client("127.0.0.1");
        Assert.Equal(200, (await Dt.Post(other, "/signin/handoff/redeem", "{\"code\":\"" + code + "\"}")).Status);
        Assert.Contains("\"signedIn\":true", (await Dt.Get(other, "/signin/state")).Body);
        var third = dt.Client("127.0.0.1");
        // A second redemption of the same code is refused, so a code works once.
        Assert.Equal(401, (await Dt.Post(third, "/signin/handoff/redeem", "{\"code\":\"" + code + "\"}")).Status);
    }

    [Fact]
    public async Task ResetSigninIsRefusedWhileRunningAndClearsTheStoreOnceStopped() {
        using var dt = new Dt();
        await dt.SetUp();
        // While the server runs on this port and folder, the reset exits with 1; once stopped, it
        // exits with 0 and deletes signin.json.
        var refused = Dt.Run("--reset-signin --port " + dt.Port, dt.Data);
        Assert.Equal(1, refused.Code);
        dt.Stop();
        var done = Dt.Run("--reset-signin --port " + dt.Port, dt.Data);
        Assert.Equal(0, done.Code);
        Assert.False(File.Exists(Path.Combine(dt.Data, "signin.json")));
        using var again = new Dt(data: dt.Data);
        Assert.Contains("NOTE: Sign-in is not set up", again.Output);
    }

    [Fact]
    public async Task BrokenStoreRefusesPagesButOpensTheSignInPage() {
        string data = Directory.CreateTempSubdirectory("dt-test-").FullName;
        // Invalid JSON in the store is written before start, so the program begins with a store it
        // cannot read.
        File.WriteAllText(Path.Combine(data, "signin.json"), "{not json");
        using var dt = new Dt(data: data);
        Assert.Contains("the sign-in store could not be read", dt.Output);
        // Pages answer 503, but the sign-in page and its state stay reachable and report the store
        // as broken.
        Assert.Equal(503, (await Dt.Get(dt.Http, "/")).Status);
        Assert.Equal(200, (await Dt.Get(dt.Http, "/signin")).Status);
        Assert.Contains("\"broken\":true", (await Dt.Get(dt.Http, "/signin/state")).Body);
    }
}
