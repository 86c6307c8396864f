using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace ValbeNix {
    partial class Program {
        static partial class SignIn {
            /* The sign-in page, /signin/* and the gate, ahead of Program's routes.
               Returns true when the request was answered here. */
            public static bool Handle(HttpListenerContext ctx) {
                HttpListenerRequest req = ctx.Request;
                HttpListenerResponse res = ctx.Response;
                string path = req.Url.AbsolutePath;
                bool get = req.HttpMethod == "GET";
                if (storeBroken && path != "/signin" && path != "/signin.js" && path != "/signin/state") {
                    Json(res, 503, Obj("error", Summary()));
                    return true;
                }
                if (get && PublicGet.Contains(path)) { ServeFile(res, path == "/signin" ? "/signin.html" : path); return true; }
                string keepHash = SessionOf(req);
                if (path.StartsWith("/signin/", StringComparison.Ordinal)) {
                    Route(req, res, path, req.RemoteEndPoint.Address.ToString(), keepHash);
                    return true;
                }
                /* the webhook carries its own token instead of a session */
                bool webhook = path == "/webhook";
                if (enforcing && keepHash == null && !webhook) {
                    if (get && (path == "/" || path.EndsWith(".html", StringComparison.OrdinalIgnoreCase))) {
                        res.Redirect("/signin");
                        res.Close();
                    } else Json(res, 401, Obj("error", "sign in first"));
                    return true;
                }
                bool simRefused = webhook || path == "/sign" || path == "/key/store" || path == "/proxy/exchange";
                if (!simRefused && !path.StartsWith("/proxy/", StringComparison.Ordinal)) return false;
                if (!enforcing) {
                    Json(res, 403, Obj("error", "sign-in is not set up, so trading is refused: create one at /signin"));
                    return true;
                }
                if (SimMode && simRefused) {
                    Json(res, 403, Obj("error", "refused in sim mode"));
                    return true;
                }
                return false;
            }

            static void Route(HttpListenerRequest req, HttpListenerResponse res, string path, string client, string keepHash) {
                if (path == "/signin/state" && req.HttpMethod == "GET") { State(res, keepHash); return; }
                if (req.HttpMethod != "POST") { Json(res, 404, Obj("error", "not found")); return; }
                var body = ReadJson(req);
                if (body == null) { Json(res, 400, Obj("error", "the request body is not a JSON object")); return; }
                bool setup = !enforcing;
                switch (path) {
                    case "/signin/passphrase": PassphraseSignIn(req, res, body, client); return;
                    case "/signin/passkey/begin": PasskeyBegin(res, client); return;
                    case "/signin/passkey/finish": PasskeyFinish(req, res, body, client); return;
                    case "/signin/handoff/redeem": HandoffRedeem(req, res, body, client); return;
                    case "/signin/passphrase/set": case "/signin/register/begin": case "/signin/register/finish":
                    case "/signin/remove": case "/signin/handoff": case "/signin/off":
                        break;
                    default: Json(res, 404, Obj("error", "not found")); return;
                }
                /* adding a method needs setup (no method yet) or a session; the rest a session */
                bool adds = path == "/signin/passphrase/set" || path.StartsWith("/signin/register/", StringComparison.Ordinal);
                if (keepHash == null && !(adds && setup)) { Json(res, 401, Obj("error", "sign in first")); return; }
                switch (path) {
                    case "/signin/passphrase/set": PassphraseSet(req, res, body, client, setup, keepHash); return;
                    case "/signin/register/begin": RegisterBegin(res); return;
                    case "/signin/register/finish": RegisterFinish(req, res, body, client, setup, keepHash); return;
                    case "/signin/remove": {
                        object p;
                        RemoveMethod(res, S(body, "id"), body.TryGetValue("passphrase", out p) && true.Equals(p), client, keepHash);
                        return;
                    }
                    case "/signin/handoff": MakeHandoff(res, keepHash); return;
                    case "/signin/off": Off(res, client); return;
                }
            }

            static void State(HttpListenerResponse res, string keepHash) {
                Dictionary<string, object> d;
                lock (gate) {
                    d = Obj("on", enforcing, "broken", storeBroken, "signedIn", keepHash != null, "passphrase", pass != null);
                    if (keepHash != null) {
                        var list = new List<object>();
                        foreach (Cred c in creds) list.Add(Obj("id", c.Id, "name", c.Name, "created", c.Created, "lastUsed", c.LastUsed));
                        d["passkeys"] = list;
                    }
                }
                if (storeBroken) d["message"] = Summary();
                Json(res, 200, d);
            }

            /* a one-use code that signs the other host name (localhost / 127.0.0.1) into this session */
            static void MakeHandoff(HttpListenerResponse res, string keepHash) {
                string code = B64u(Rand(24));
                lock (gate) {
                    Sess s;
                    if (!sessions.TryGetValue(keepHash, out s)) { Json(res, 401, Obj("error", "sign in first")); return; }
                    handoffs[Hex(Sha256(Encoding.ASCII.GetBytes(code)))] = new Handoff { Exp = Now() + 60000, Auth = s.Auth, Created = s.Created };
                }
                Json(res, 200, Obj("code", code));
            }

            static void Off(HttpListenerResponse res, string client) {
                bool saved;
                lock (gate) {
                    pass = null;
                    creds.Clear();
                    sessions.Clear();
                    handoffs.Clear();
                    Recompute();
                    saved = TrySaveLocked();
                }
                Log("sign-in turned off from " + client);
                Json(res, 200, Obj("ok", true, "saved", saved));
            }
        }
    }
}
