/*
 * Tests passkey registration and sign-in against a running server, with the test itself acting as
 * an ES256 authenticator. Register asks the server for a challenge, builds authenticator data with
 * the SHA-256 of "localhost", a zero AAGUID, the credential id and a CBOR public key, and posts it
 * inside a "none" attestation map. SignIn fetches a fresh challenge on each call, builds
 * authenticator data holding the given counter and signs it together with the hash of the client
 * data. The first test checks that a passkey signs in and survives a restart. The second checks
 * that a counter that does not increase, a broken signature and another origin are each refused.
 */
using System.Security.Cryptography;
using System.Text;
using Xunit;

// An ES256 authenticator made by the test: it builds the attestation object and signs assertions.
public class PasskeyTests {
    /// <summary>
    /// xUnit builds a new instance for each fact, so each test gets its own key pair and credential
    /// id.
    /// </summary>
    readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    readonly byte[] credId = RandomNumberGenerator.GetBytes(16);
    static readonly byte[] RpIdHash = SHA256.HashData(Encoding.UTF8.GetBytes("localhost"));

    /// <summary>
    /// Converts to unpadded base64url: bytes FB FF give "+/8=" in base64 and "-_8" here.
    /// </summary>
    static string B64u(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    // Just the CBOR this needs: small ints, byte and text strings, maps.
    static byte[] Cbor(object o) {
        // Head puts the major type in the top three bits and the argument in the low five bits
        // when it is below 24, in one extra byte after 24, or in two extra bytes after 25, so it
        // covers values below 65536. For example -7 becomes Head(1, 6), the single byte 0x26, and
        // a 32-byte coordinate becomes 0x58 0x20 followed by the bytes.
        var m = new MemoryStream();
        void Head(int major, long n) {
            if (n < 24) m.WriteByte((byte)(major << 5 | (int)n));
            else if (n < 256) { m.WriteByte((byte)(major << 5 | 24)); m.WriteByte((byte)n); }
            else { m.WriteByte((byte)(major << 5 | 25)); m.WriteByte((byte)(n >> 8)); m.WriteByte((byte)n); }
        }
        void Item(object x) {
            switch (x) {
                // CBOR stores a negative n as major type 1 with -1 - n.
                case int i: if (i >= 0) Head(0, i); else Head(1, -1L - i); break;
                case byte[] b: Head(2, b.Length); m.Write(b); break;
                case string s: var t = Encoding.UTF8.GetBytes(s); Head(3, t.Length); m.Write(t); break;
                // Map entries are written in the order the dictionary enumerates them; a value of
                // any other type writes nothing.
                case Dictionary<object, object> d: Head(5, d.Count); foreach (var kv in d) { Item(kv.Key); Item(kv.Value); } break;
            }
        }
        Item(o);
        return m.ToArray();
    }

    /// <summary>
    /// Copies the challenge verbatim from the begin response by splitting on "challenge":", so the
    /// JSON must use exactly that spelling with no spaces; the result is base64url.
    /// </summary>
    static string ClientData(string type, string begin, string origin) =>
        B64u(Encoding.UTF8.GetBytes("{\"type\":\"" + type + "\",\"challenge\":\"" + begin.Split("\"challenge\":\"")[1].Split('"')[0]
            + "\",\"origin\":\"" + origin + "\"}"));

    async Task<(int Status, string Body)> Register(Dt dt) {
        var begin = await Dt.Post(dt.Http, "/signin/register/begin", "{}");
        var p = key.ExportParameters(false);
        var cose = new Dictionary<object, object> { { 1, 2 }, { 3, -7 }, { -1, 1 }, { -2, p.Q.X }, { -3, p.Q.Y } };
        // Layout: the 32-byte rp id hash, a flags byte, a four-byte big-endian counter of 1, a
        // 16-byte zero AAGUID, a two-byte credential id length, the id, then the CBOR public key.
        var ad = RpIdHash.Concat(new byte[] { 0x45, 0, 0, 0, 1 }).Concat(new byte[16])
            .Concat(new byte[] { 0, (byte)credId.Length }).Concat(credId).Concat(Cbor(cose)).ToArray();
        var att = Cbor(new Dictionary<object, object> { { "fmt", "none" }, { "attStmt", new Dictionary<object, object>() }, { "authData", ad } });
        return await Dt.Post(dt.Http, "/signin/register/finish", "{\"id\":\"" + B64u(credId) + "\",\"clientDataJSON\":\""
            + ClientData("webauthn.create", begin.Body, "http://localhost:" + dt.Port) + "\",\"attestationObject\":\"" + B64u(att) + "\"}");
    }

    /// <summary>
    /// The counter is sent as the last byte of the four, so only 0 to 255 can be expressed.
    /// </summary>
    async Task<(int Status, string Body)> SignIn(Dt dt, HttpClient c, int counter, string origin = null, bool badSig = false) {
        var begin = await Dt.Post(c, "/signin/passkey/begin", "{}");
        string cdj = ClientData("webauthn.get", begin.Body, origin ?? "http://localhost:" + dt.Port);
        // Same leading fields as at registration, without the attested credential part.
        var ad = RpIdHash.Concat(new byte[] { 0x05, 0, 0, 0, (byte)counter }).ToArray();
        // Turns cdj back into padded base64 to hash the original JSON; for a 10-character string,
        // (10 + 3) / 4 * 4 = 12 adds two '='. The signature covers authData followed by that hash,
        // in DER form.
        var sig = key.SignData(ad.Concat(SHA256.HashData(Convert.FromBase64String(cdj.Replace('-', '+').Replace('_', '/').PadRight((cdj.Length + 3) / 4 * 4, '=')))).ToArray(),
            HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        // Flipping the last bit of the DER signature changes its s value, so verification must
        // fail.
        if (badSig) sig[^1] ^= 1;
        return await Dt.Post(c, "/signin/passkey/finish", "{\"id\":\"" + B64u(credId) + "\",\"clientDataJSON\":\"" + cdj
            + "\",\"authenticatorData\":\"" + B64u(ad) + "\",\"signature\":\"" + B64u(sig) + "\"}");
    }

    [Fact]
    public async Task RegisterDuringSetupThenSignInWithThePasskey() {
        // Registration on a fresh store also signs in the registering client, which the state
        // check confirms.
        using var dt = new Dt();
        Assert.Equal(200, (await Register(dt)).Status);
        Assert.Contains("\"signedIn\":true", (await Dt.Get(dt.Http, "/signin/state")).Body);
        // A second client signs in with counter 2, above the 1 stored at registration.
        Assert.Equal(200, (await SignIn(dt, dt.Client("localhost"), 2)).Status);
        dt.Stop();
        // A restart on the same data folder must report the stored passkey in its startup summary.
        using var again = new Dt(data: dt.Data);
        Assert.Contains("Sign-in: on (1 passkey, passphrase no).", again.Output);
    }

    [Fact]
    public async Task BackwardsCounterBadSignatureAndForeignOriginAreRefused() {
        using var dt = new Dt();
        Assert.Equal(200, (await Register(dt)).Status);
        var c = dt.Client("localhost");
        // A counter equal to the stored 1 is refused as going backwards.
        var backwards = await SignIn(dt, c, 1);
        Assert.Equal(401, backwards.Status);
        Assert.Contains("sign counter went backwards", backwards.Body);
        // The later attempts use counters 5 and 6, so only the bad signature or the origin can be
        // the reason for refusal; after all three, c is still not signed in.
        Assert.Contains("signature does not verify", (await SignIn(dt, c, 5, badSig: true)).Body);
        Assert.Contains("wrong origin", (await SignIn(dt, c, 6, origin: "http://evil.example")).Body);
        Assert.Contains("\"signedIn\":false", (await Dt.Get(c, "/signin/state")).Body);
    }
}
