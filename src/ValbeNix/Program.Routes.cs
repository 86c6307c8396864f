using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ValbeNix {
    partial class Program {
        static readonly string[] ActionNames = { "BUY", "SELL", "FLATTEN", "BREAK_EVEN", "TAKE_PROFIT_33" };

        static void ProcessRequest(HttpListenerContext ctx) {
            HttpListenerRequest req = ctx.Request;
            HttpListenerResponse res = ctx.Response;
            string path = req.Url.AbsolutePath;
            string method = req.HttpMethod;
            // Before the gate: the instance guard of a second start asks this.
            if (path == "/simstatus") {
                ServeJson(res, "{\"sim\":" + (SimMode ? "true" : "false") + ",\"port\":" + ServerPort
                    + ",\"version\":" + JsonQuote(DtReleaseInfo.Version) + "}");
                return;
            }
            if (SignIn.Handle(ctx)) return;

            if (method == "GET" && path == "/update-check") { ServeJson(res, UpdateCheckJson()); return; }
            if (method == "GET" && path == "/dev/sse") {
                if (DevMode) _holdDevSse(ctx); else ServeError(res, 404, "not found");
                return;
            }
            if (method == "GET" && path == "/hotkeys") { ServeJson(res, DrainHotkeys()); return; }
            if (method == "POST" && path == "/key/store") { StoreKey(res, ReadBody(req)); return; }
            if (method == "POST" && path == "/sign") {
                string error;
                string resp = SignPayload(ReadBody(req), out error);
                if (error != null) ServeError(res, 502, error); else ServeJson(res, resp);
                return;
            }
            if (path.StartsWith("/proxy/", StringComparison.Ordinal)) { Proxy(req, res, path.Substring("/proxy".Length)); return; }
            if (method == "POST" && path == "/webhook") { Webhook(res, ReadBody(req)); return; }
            // The trading page is not part of this source: without it, / leads to the sign-in page.
            if (method == "GET" && path == "/" && !File.Exists(Path.Combine(ExeDir, "index.html"))) { res.Redirect("/signin"); res.Close(); return; }
            if (method == "GET") { ServeFile(res, path == "/" ? "/index.html" : path); return; }
            ServeError(res, 404, "not found");
        }

        static void ServeError(HttpListenerResponse res, int status, string error) {
            res.StatusCode = status;
            ServeJson(res, "{\"error\":" + JsonQuote(error) + "}");
        }

        // A file of that name in ExeDir, 404 when missing.
        static void ServeFile(HttpListenerResponse res, string path) {
            string rel = Uri.UnescapeDataString(path).TrimStart('/');
            string file = Path.Combine(ExeDir, rel);
            if (rel.Contains("..") || !File.Exists(file)) { ServeError(res, 404, "not found"); return; }
            string type;
            switch (Path.GetExtension(file).ToLowerInvariant()) {
                case ".html": type = "text/html; charset=utf-8"; break;
                case ".js": type = "application/javascript; charset=utf-8"; break;
                case ".css": type = "text/css; charset=utf-8"; break;
                case ".json": case ".webmanifest": type = "application/json"; break;
                case ".png": type = "image/png"; break;
                case ".svg": type = "image/svg+xml"; break;
                case ".ico": type = "image/x-icon"; break;
                default: type = "application/octet-stream"; break;
            }
            byte[] buf = File.ReadAllBytes(file);
            res.ContentType = type;
            res.AddHeader("Cache-Control", "no-cache");
            res.ContentLength64 = buf.Length;
            res.OutputStream.Write(buf, 0, buf.Length);
            res.Close();
        }

        // Keys pressed since the last poll; one pressed more than 10 s ago is logged and dropped.
        static string DrainHotkeys() {
            var keys = new List<string>();
            lock (hotkeyLock) {
                while (pendingHotkeys.Count > 0) {
                    var k = pendingHotkeys.Dequeue();
                    if (Stopwatch.GetTimestamp() - k.Value > 10 * Stopwatch.Frequency)
                        HotkeyLogWrite(hotkeyLog, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " Hotkey " + k.Key + " dropped: pressed more than 10 s before the page asked");
                    else keys.Add(JsonQuote(k.Key));
                }
            }
            return "{\"keys\":[" + string.Join(",", keys.ToArray()) + "]}";
        }

        static void StoreKey(HttpListenerResponse res, string body) {
            string key = ExtractJsonStringDecoded(body, "key");
            if (key == null || !Regex.IsMatch(key, "^0x[0-9a-fA-F]{64}$")) { ServeError(res, 400, "key must be 0x and 64 hex digits"); return; }
            string error;
            lock (signerLock) {
                File.WriteAllBytes(KeyFilePath,
                    ProtectedData.Protect(Encoding.UTF8.GetBytes(key), null, DataProtectionScope.CurrentUser));
                StopSigner();
                signerAddress = "";
                error = EnsureSignerLocked();
            }
            if (error != null) { ServeError(res, 502, error); return; }
            Console.WriteLine("Key stored for " + signerAddress + ".");
            ServeJson(res, "{\"ok\":true,\"address\":" + JsonQuote(signerAddress) + "}");
        }

        // Forwards method and body to DT_EXCHANGE_URL + rest, and hands back its status and body.
        static void Proxy(HttpListenerRequest req, HttpListenerResponse res, string rest) {
            string baseUrl = Environment.GetEnvironmentVariable("DT_EXCHANGE_URL");
            if (string.IsNullOrEmpty(baseUrl)) { ServeError(res, 503, "the exchange proxy is off: DT_EXCHANGE_URL is not set"); return; }
            byte[] body;
            using (var ms = new MemoryStream()) { req.InputStream.CopyTo(ms); body = ms.ToArray(); }
            HttpWebResponse up = null;
            try {
                var fwd = (HttpWebRequest)WebRequest.Create(baseUrl.TrimEnd('/') + rest + req.Url.Query);
                fwd.Method = req.HttpMethod;
                fwd.Timeout = 15000;
                fwd.Proxy = null;
                if (req.ContentType != null) fwd.ContentType = req.ContentType;
                if (body.Length > 0 || req.HttpMethod == "POST") {
                    fwd.ContentLength = body.Length;
                    using (var s = fwd.GetRequestStream()) s.Write(body, 0, body.Length);
                }
                try { up = (HttpWebResponse)fwd.GetResponse(); }
                catch (WebException we) { up = we.Response as HttpWebResponse; if (up == null) throw; }
                byte[] buf;
                using (var ms = new MemoryStream()) { up.GetResponseStream().CopyTo(ms); buf = ms.ToArray(); }
                res.StatusCode = (int)up.StatusCode;
                res.ContentType = up.ContentType;
                res.ContentLength64 = buf.Length;
                res.OutputStream.Write(buf, 0, buf.Length);
                res.Close();
            } catch (Exception e) {
                ServeError(res, 502, "exchange unreachable: " + e.Message);
            } finally {
                if (up != null) up.Close();
            }
        }

        // An alert source's action, queued for the signed-in page exactly as a hotkey press.
        static void Webhook(HttpListenerResponse res, string body) {
            string want = null;
            try { if (File.Exists(WebhookTokenFilePath)) want = File.ReadAllText(WebhookTokenFilePath).Trim(); } catch (Exception) { }
            string token = ExtractJsonStringDecoded(body, "token");
            if (string.IsNullOrEmpty(want) || token == null
                || !SignIn.BytesEq(Encoding.UTF8.GetBytes(token), Encoding.UTF8.GetBytes(want))) {
                ServeError(res, 401, "wrong or missing webhook token");
                return;
            }
            string action = ExtractJsonStringDecoded(body, "action");
            if (Array.IndexOf(ActionNames, action) < 0) { ServeError(res, 400, "action must be one of " + string.Join(", ", ActionNames)); return; }
            if (!SignIn.SomeoneCanAct()) {
                lock (hotkeyLock) HotkeyLogWrite(hotkeyLog, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " Webhook " + action + " ignored: no signed-in page is open, nothing was queued");
                ServeError(res, 409, "no signed-in page is open: nothing was queued");
                return;
            }
            lock (hotkeyLock) {
                MakeRoomInHotkeyQueue(pendingHotkeys, 8, hotkeyLog);
                pendingHotkeys.Enqueue(new KeyValuePair<string, long>(action, Stopwatch.GetTimestamp()));
                HotkeyLogWrite(hotkeyLog, "Webhook: " + action);
            }
            ServeJson(res, "{\"ok\":true}");
        }
    }
}
