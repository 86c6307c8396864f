using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Web.Script.Serialization;

namespace ValbeNix {
    partial class Program {
        // Spawns the node signing child if needed. Returns null on success, or an error
        // string. MUST be called with signerLock held. Sets signerAddress on success.
        static string EnsureSignerLocked() {
            // A live child is reused; an exited one is dropped so the spawn below replaces it.
            if (signerProc != null && !signerProc.HasExited) return null;
            if (signerProc != null) signerProc.Dispose();
            signerProc = null;
            string key = LoadKey();
            if (key == null) return "no key stored";
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = NodePath();
            // Quoted: the data folder is the exe folder, which can contain spaces.
            // An unquoted script path is split at the spaces and Node exits before stdout,
            // so the first sign fails "signer failed to start".
            psi.Arguments = "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sign_service.js") + "\"";
            psi.UseShellExecute = false;
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.CreateNoWindow = true;
            try {
                Process p = Process.Start(psi);
                // Forward the child's stderr to our console so a startup crash is visible.
                p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) {
                    if (e.Data != null) Console.WriteLine("[signer] " + e.Data);
                };
                // BeginErrorReadLine can throw if stderr reading was already started; losing the
                // forwarded log is not worth failing the spawn.
                try { p.BeginErrorReadLine(); } catch (Exception) {}
                // The key goes over stdin, never on the command line, and is written before
                // waiting for the ready line.
                p.StandardInput.WriteLine(key);
                // The first stdout line must carry "ready":true; if it does not come within 5 s
                // the child is killed so a half-started signer is never kept.
                var ready = ReadLineWithTimeout(p.StandardOutput, 5000, out bool readyTimed);
                if (readyTimed || ready == null || ready.IndexOf("\"ready\":true") < 0) {
                    Console.WriteLine("Signer failed to start: " +
                        (readyTimed ? "(timeout)" : (ready == null ? "(no output)" : ready)));
                    try { p.Kill(); } catch (Exception) {}
                    p.Dispose();
                    return readyTimed ? "signer failed to start (timeout)" : "signer failed to start";
                }
                signerProc = p;
                string addr = ExtractJsonString(ready, "address") ?? "";
                // Anything other than 0x plus exactly 40 hex digits leaves signerAddress empty
                // rather than holding a partial value.
                signerAddress = System.Text.RegularExpressions.Regex.IsMatch(addr, @"^0x[0-9a-fA-F]{40}$") ? addr : "";
                Console.WriteLine("Signer service ready.");
                return null;
            } catch (Exception ex) {
                signerProc = null;
                return "signer spawn failed (is node on PATH?): " + ex.Message;
            }
        }

        // Sends one [action,nonce] JSON request to the signer, returns its response JSON.
        // Serializes through signerLock, spawns lazily, 2s timeout, kills+respawns child
        // on hang. error=null on success; error!=null on failure.
        static string SignPayload(string requestJson, out string error) {
            // One lock covers write and read so two requests can never interleave on the child's
            // stdin/stdout and receive each other's replies.
            lock (signerLock) {
                error = EnsureSignerLocked();
                if (error != null) return null;
                try {
                    // CR and LF become spaces because the child reads one request per line; an
                    // embedded newline would split it into two requests.
                    signerProc.StandardInput.WriteLine(requestJson.Replace("\r", " ").Replace("\n", " "));
                    string resp = ReadLineWithTimeout(signerProc.StandardOutput, 2000, out bool timedOut);
                    // After a timeout the child may still answer later, and that late line would
                    // be read as the reply to the next request, so it is killed instead of reused.
                    if (timedOut) {
                        Console.WriteLine("Signer timed out — killing and respawning on next request.");
                        try { signerProc.Kill(); } catch (Exception) {}
                        signerProc.Dispose();
                        signerProc = null;
                        error = "signer timed out";
                        return null;
                    }
                    // A null line means the child's stdout closed; it is killed and cleared so the
                    // next call respawns it.
                    if (resp == null) { // child died
                        try { signerProc.Kill(); } catch (Exception) {}
                        signerProc.Dispose();
                        signerProc = null;
                        error = "signer died";
                        return null;
                    }
                    return resp;
                } catch (Exception ex) {
                    // Here signerProc is kept, so the next call reuses the same child if it has
                    // not exited.
                    error = "sign failed: " + ex.Message; return null;
                }
            }
        }

        // ----- Local signing/proxy endpoints -----
        // Read the request body as text using the request's declared
        // Content-Type encoding (UTF-8 if none).
        static string ReadBody(HttpListenerRequest request) {
            // ContentEncoding is never null: without a charset it is the system code page.
            bool hasCharset = (request.ContentType ?? "").IndexOf("charset=", StringComparison.OrdinalIgnoreCase) >= 0;
            using (StreamReader sr = new StreamReader(request.InputStream, hasCharset ? request.ContentEncoding : Encoding.UTF8)) {
                return sr.ReadToEnd();
            }
        }

        // Serialize a string as a JSON string literal (double-quoted, escaped).
        static string JsonQuote(string s) {
            // A null input yields the bare JSON literal null, not an empty quoted string.
            if (s == null) return "null";
            StringBuilder b = new StringBuilder(s.Length + 8);
            b.Append('"');
            foreach (char c in s) {
                switch (c) {
                    case '"': b.Append("\\\""); break;
                    case '\\': b.Append("\\\\"); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    case '\t': b.Append("\\t"); break;
                    default:
                        if (c < 0x20) b.Append("\\u").Append(((int)c).ToString("x4"));
                        else b.Append(c);
                        break;
                }
            }
            b.Append('"');
            return b.ToString();
        }

        // Extract a JSON string field's value from a small flat JSON object:
        // finds "field" : "value" and returns value. Returns null if absent.
        static string ExtractJsonStringDecoded(string json, string field) {
            if (json == null) return null;
            string key = "\"" + field + "\"";
            int i = 0;
            while (true) {
                // The loop retries from k+1 so a value spelling the field name is skipped when no
                // colon follows it.
                int k = json.IndexOf(key, i);     // must be the KEY, not a value that happens to
                if (k < 0) return null;           // spell the same word (e.g. "type":"type")
                int c = k + key.Length;
                while (c < json.Length && char.IsWhiteSpace(json[c])) c++;
                if (c < json.Length && json[c] == ':') {
                    c++;
                    while (c < json.Length && char.IsWhiteSpace(json[c])) c++;
                    // A field whose value is not a string (number, object, null) falls through and
                    // the search keeps going for a later match.
                    if (c < json.Length && json[c] == '"') return JsonDecodeStringAt(json, c + 1);
                }
                i = k + 1;
            }
        }

        // Reads a JSON string body starting just after its opening quote and
        // returns the UNESCAPED value. ExtractJsonString (below) drops the
        // backslash of an escape and keeps the next character as-is, so "\n"
        // would come back as a plain 'n'.
        static string JsonDecodeStringAt(string json, int j) {
            StringBuilder sb = new StringBuilder();
            // An unterminated string returns everything up to the end of input rather than null.
            while (j < json.Length && json[j] != '"') {
                char ch = json[j];
                if (ch == '\\' && j + 1 < json.Length) {
                    char e = json[j + 1];
                    if (e == 'n') sb.Append('\n');
                    else if (e == 'r') sb.Append('\r');
                    else if (e == 't') sb.Append('\t');
                    else if (e == 'b') sb.Append('\b');
                    else if (e == 'f') sb.Append('\f');
                    else if (e == 'u' && j + 5 < json.Length) {
                        int cp;                 // "\u2026" - without this a non-ASCII char
                        if (int.TryParse(json.Substring(j + 2, 4),   // would come back
                            System.Globalization.NumberStyles.HexNumber, null, out cp)) { // as "u2026"
                            sb.Append((char)cp);
                            j += 6;
                            continue;
                        }
                        sb.Append(e);
                    } else sb.Append(e); // \" and \\ (and anything unknown) -> the literal char
                    j += 2;
                } else { sb.Append(ch); j++; }
            }
            return sb.ToString();
        }

        // Shape of a body that did NOT parse into the watched fields: which
        // "type" values it held (up to 8), how it stopped, its length and
        // the first 160 characters of any "message".
        static string JsonShapeCensus(string json) {
            if (json == null) return "null body";
            List<string> types = new List<string>();
            int i = 0;
            // Capped at 8 distinct types so a large body cannot make the summary line grow without
            // bound.
            while (types.Count < 8) {
                int k = json.IndexOf("\"type\"", i);
                if (k < 0) break;
                // Searching from the substring at k pins the match to this occurrence; k+6 then
                // moves past the 6-char "type" key.
                string t = ExtractJsonStringDecoded(json.Substring(k), "type");
                if (t != null && !types.Contains(t)) types.Add(t);
                i = k + 6;
            }
            string stop = ExtractJsonStringDecoded(json, "stop_reason") ?? "";
            string apiMsg = ExtractJsonStringDecoded(json, "message") ?? "";
            if (apiMsg.Length > 160) apiMsg = apiMsg.Substring(0, 160);
            return "types=[" + string.Join(",", types.ToArray()) + "] stop=" + stop +
                   " len=" + json.Length + (apiMsg.Length > 0 ? " message=" + apiMsg : "");
        }

        // Extract a JSON object-valued field as its raw text: from "field": <{...}|[...]>
        // by brace/bracket depth, ignoring braces inside strings. Returns the substring or null.
        static string ExtractJsonRaw(string json, string field) {
            if (json == null) return null;
            // The key must be followed directly by a colon: "field" : with a space before the
            // colon is not found.
            string key = "\"" + field + "\":";
            int i = json.IndexOf(key);
            if (i < 0) return null;
            i += key.Length;
            while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
            if (i >= json.Length || (json[i] != '{' && json[i] != '[')) return null;
            char open = json[i];
            int depth = 0; bool inStr = false;
            for (int k = i; k < json.Length; k++) {
                char ch = json[k];
                // Inside a string a backslash skips the next char so an escaped quote does not end
                // the string.
                if (inStr) { if (ch == '\\') k++; else if (ch == '"') inStr = false; continue; }
                if (ch == '"') { inStr = true; continue; }
                if (ch == '{' || ch == '[') depth++;
                else if (ch == '}' || ch == ']') { depth--; if (depth == 0) return json.Substring(i, k - i + 1); }
            }
            // An unbalanced or truncated value returns null instead of a partial substring.
            return null;
        }

        /// <summary>
        /// Takes the first "field" anywhere, even inside a value, and keeps the char after each
        /// backslash as-is; see JsonDecodeStringAt for real unescaping.
        /// </summary>
        static string ExtractJsonString(string json, string field) {
            string key = "\"" + field + "\"";
            // A null json throws here; callers must pass a non-null string.
            int i = json.IndexOf(key);
            if (i < 0) return null;
            i = json.IndexOf(':', i + key.Length);
            if (i < 0) return null;
            i = json.IndexOf('"', i);
            if (i < 0) return null;
            i++; // past opening quote
            StringBuilder sb = new StringBuilder();
            while (i < json.Length && json[i] != '"') {
                if (json[i] == '\\' && i + 1 < json.Length) { sb.Append(json[i + 1]); i += 2; }
                else { sb.Append(json[i]); i++; }
            }
            return sb.ToString();
        }

        // ----- Env-overridable update-check (/update-check) -----
        // Polls DT_UPDATE_URL (a static manifest.json); empty (default) = off.
        // Reads only the "version" field; caches the success body 6h; transient failures 1h.
        // Never throws (every error folds into a {"ok":false} body).

        // Fetch the update manifest and return a JSON body for /update-check.
        // Cached 6h (success) / 1h (failure). version is strict-validated
        // (digits.digits.digits with an optional short suffix).
        static string UpdateCheckJson() {
            string url = Environment.GetEnvironmentVariable("DT_UPDATE_URL");
            if (string.IsNullOrEmpty(url)) url = "";
            if (string.IsNullOrEmpty(url)) return "{\"ok\":false,\"off\":true}";
            Uri u; if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return "{\"ok\":false,\"off\":true}";
            // https only (http allowed for localhost), so the manifest that could point at an updater can't be read in plain text
            bool ok = u.Scheme == "https" || (u.Scheme == "http" && (u.Host == "127.0.0.1" || u.Host == "localhost"));
            if (!ok) return "{\"ok\":false,\"off\":true}";
            lock (updateLock) {
                // The cache check sits inside the lock so concurrent callers share one fetch
                // rather than each hitting the host.
                if (updateCached != null && DateTime.UtcNow < updateCachedUntil) return updateCached;
                string json = "{\"ok\":false}";
                // success stays false on every path that does not build an ok body, so any failure
                // is cached for 1h rather than 6h.
                bool success = false;
                try {
                    var req = (HttpWebRequest)WebRequest.Create(u);
                    req.Method = "GET";
                    req.Timeout = 5000;
                    req.ReadWriteTimeout = 5000;
                    req.UserAgent = "DegenTrade";
                    // Redirects are not followed, so a 3xx lands outside the OK branch and is
                    // cached as a 1h failure.
                    req.AllowAutoRedirect = false;
                    using (var resp = (HttpWebResponse)req.GetResponse()) {
                        if (resp.StatusCode == HttpStatusCode.OK) {
                            string body;
                            using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
                                // Cap the read at 64 KB: Stream.Length throws on
                                // non-seekable responses and String.Substring
                                // throws past the end, and both would otherwise
                                // fold into a permanent 6h "update check failed".
                                char[] cbuf = new char[65536];
                                int n = sr.ReadBlock(cbuf, 0, cbuf.Length);
                                body = new string(cbuf, 0, n);
                            }
                            // Strict read: just this one field, no full JSON parser. A valid
                            // UpdateCheck manifest (gen-manifest.js output) starts with
                            // {"version":"...". Require that shape AND a complete object (the
                            // body trimmed ends in "}") so a truncated body - under the 64 KB
                            // cap the ReadBlock above enforces - yields no "latest", never a
                            // wrong one.
                            Match m = Regex.Match(body,
                                "^\\s*\\{\\s*\"version\"\\s*:\\s*\"([0-9]{1,4}\\.[0-9]{1,4}\\.[0-9]{1,4}(?:-[A-Za-z0-9.]{1,20})?)\"");
                            // A body of exactly 65536 chars filled the buffer and may have been
                            // cut, so it is rejected even if it ends in "}".
                            if (m.Success && body.Length < 65536 && body.TrimEnd().EndsWith("}")) {
                                bool hasInstaller = Regex.IsMatch(body, "\"installer\"\\s*:\\s*\\{"); // gen-manifest.js adds this only once a signed installer is staged
                                // Only the manifest's own DIRECTORY is handed on as the page.
                                // Derived here rather than read from the manifest so a hostile manifest cannot point the 'New
                                // version' link anywhere other than this host; the strict version match above already rejects
                                // anything carrying metacharacters.
                                string page = u.GetLeftPart(UriPartial.Path);
                                if (page.EndsWith("/manifest.json", StringComparison.Ordinal)) page = page.Substring(0, page.Length - "/manifest.json".Length);
                                else page = ""; // not ours: the console then falls back to the public download page
                                // Backslashes and quotes are stripped from page so the hand-built
                                // JSON string cannot be closed early; latest needs no escaping
                                // because the regex admits only digits, letters, dots and a dash.
                                json = "{\"ok\":true,\"latest\":\"" + m.Groups[1].Value + "\",\"installer\":" + (hasInstaller ? "true" : "false") + ",\"page\":\"" + page.Replace("\\", "").Replace("\"", "") + "\"}";
                                success = true;
                            }
                        }
                    }
                } catch (Exception) { /* transient: keep json = {"ok":false} */ }
                // Written on failure too, so a down host is polled at most once an hour instead of
                // on every /update-check.
                updateCached = json;
                updateCachedUntil = DateTime.UtcNow.AddHours(success ? 6 : 1);
                return json;
            }
        }
        // Classify what owns ServerPort, for the "already running?" decision in Main:
        // 1 = our server answered /simstatus with '"sim":' and '"port":'; 0 = nothing was
        //     listening; 2 = something IS listening but did not answer like us - the caller
        //     must say the port is taken by another program, not open a browser at one.
        static int PortOwner(int port) {
            try {
                using (var tcp = new System.Net.Sockets.TcpClient()) {
                    var ar = tcp.BeginConnect("127.0.0.1", port, null, null);
                    // A connect that does not finish within 800 ms counts as nothing listening.
                    if (!ar.AsyncWaitHandle.WaitOne(800) || !tcp.Connected) return 0;
                    tcp.EndConnect(ar);
                }
            } catch (Exception) { return 0; }
            try {
                var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/simstatus");
                req.Timeout = 2500; req.ReadWriteTimeout = 2500; req.Proxy = null;
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), System.Text.Encoding.UTF8)) {
                    string body = sr.ReadToEnd();
                    // Both markers are needed so another program that only happens to serve
                    // /simstatus is reported as 2, not taken for this server.
                    if (body.IndexOf("\"sim\":", StringComparison.Ordinal) >= 0 &&
                        body.IndexOf("\"port\":", StringComparison.Ordinal) >= 0) return 1;
                }
            } catch (Exception) { }
            // Reached on a failed or non-matching HTTP answer after a successful TCP connect, so
            // the port is held by something else.
            return 2;
        }

        // --stop: end any other DegenTrade running from this same folder.
        // Matched by image name and confirmed by full path, so nothing that is not
        // this installation is touched.
        static int StopOtherInstances() {
            int stopped = 0;
            try {
                var self = Process.GetCurrentProcess();
                string exe = self.MainModule.FileName;
                foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe))) {
                    try {
                        if (p.Id == self.Id) continue;
                        // The full path check keeps copies of the same exe name installed in other
                        // folders running.
                        if (!string.Equals(p.MainModule.FileName, exe, StringComparison.OrdinalIgnoreCase)) continue;
                        p.Kill();
                        // Waits up to 5 s so the port is free by the time this call returns.
                        p.WaitForExit(5000);
                        stopped++;
                    } catch (Exception) { /* already gone or access denied: nothing we did */ }
                }
            } catch (Exception) { }
            Console.WriteLine(stopped > 0
                ? "Stopped DegenTrade (" + stopped + " running cop" + (stopped == 1 ? "y" : "ies") + ")."
                : "DegenTrade was not running from this folder.");
            Console.WriteLine("Nothing was sent to the exchange: open orders and positions stay as they are.");
            // Keep an interactive terminal open briefly so the messages above can be read.
            if (Environment.UserInteractive && !Console.IsOutputRedirected) Thread.Sleep(3000);
            return 0;
        }

        // Serve a JSON body, then close the response.
        static void ServeJson(HttpListenerResponse response, string json) {
            // ContentLength64 is the UTF-8 byte count, not the character count; example: "é" is 1
            // char but 2 bytes.
            byte[] buf = Encoding.UTF8.GetBytes(json);
            response.ContentType = "application/json";
            response.ContentLength64 = buf.Length;
            response.OutputStream.Write(buf, 0, buf.Length);
            response.Close();
        }

        // ----- Dev SSE helpers (no-op outside --dev by convention: callers gate on DevMode) -----
        // Broadcast event name to every open dev SSE client; drops dead connections.
        // Iterates a snapshot under _sseLock and removes failed writers.
        static void _sseBroadcast(string ev) {
            List<StreamWriter> snapshot;
            lock (_sseLock) { snapshot = new List<StreamWriter>(_sseClients); } // snapshot, not the live list: no TCP I/O under the lock
            foreach (var w in snapshot) {
                // A failed write removes that client; a slow client still holds up the ones after
                // it in this loop.
                try { lock (w) { w.Write("event: " + ev + "\ndata: 1\n\n"); w.Flush(); } }
                catch { lock (_sseLock) { _sseClients.Remove(w); } }
            }
        }

        // Handshake /dev/sse, register a writer, hold until the client disconnects, then deregister.
        static void _holdDevSse(HttpListenerContext ctx) {
            HttpListenerResponse r = ctx.Response;
            StreamWriter w = null;
            try {
                r.StatusCode = 200;
                r.ContentType = "text/event-stream";
                r.AddHeader("Cache-Control", "no-cache, no-store");
                r.SendChunked = true;
                w = new StreamWriter(r.OutputStream);
                w.Write("retry: 1000\n\n"); w.Flush(); // initial frame also flushes response headers
                lock (_sseLock) { _sseClients.Add(w); }
                // Only a failed write ends this loop, so each SSE client keeps one pool thread for
                // as long as it stays connected.
                while (true) { // keep-alive comment every 15s; write fails when client disconnects -> exit
                    Thread.Sleep(15000);
                    lock (w) { w.Write(": ping\n\n"); w.Flush(); }
                }
            } catch { /* client gone or flush failed */ }
            finally {
                // Removed in finally so a writer is never left in the list after its connection is
                // closed.
                if (w != null) { lock (_sseLock) { _sseClients.Remove(w); } }
                try { r.Close(); } catch {}
            }
        }

        // Start the FileSystemWatcher on ExeDir (--dev only). Reacts to .html/.js/.css only.
        // Events routed through a 250ms debounce so Windows' multi-event storms collapse into one "reload".
        static void StartDevWatcher() {
            try {
                // AutoReset false plus Stop/Start on each event restarts the 250 ms window, so a
                // burst of saves fires one reload 250 ms after the last.
                _devDebounce = new System.Timers.Timer(250) { AutoReset = false };
                _devDebounce.Elapsed += (s, e) => { Console.WriteLine("[dev] file change → browser reload"); _sseBroadcast("reload"); };
                var fsw = new FileSystemWatcher(ExeDir);
                fsw.IncludeSubdirectories = false; fsw.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite;
                FileSystemEventHandler onChange = (s, e) => {
                    string ext = Path.GetExtension(e.Name ?? "").ToLowerInvariant();
                    if (ext != ".html" && ext != ".js" && ext != ".css") return;
                    _devDebounce.Stop(); _devDebounce.Start();
                };
                fsw.Changed += onChange; fsw.Created += onChange;
                fsw.Renamed += (s, e) => { var ext = Path.GetExtension(e.Name ?? "").ToLowerInvariant(); if (ext != ".html" && ext != ".js" && ext != ".css") return; _devDebounce.Stop(); _devDebounce.Start(); };
                fsw.EnableRaisingEvents = true;
                // Kept in a field so the watcher stays referenced and keeps raising events.
                _devFsw = fsw;
                Console.WriteLine("[dev] watching " + ExeDir + " for .html/.js/.css saves");
            } catch (Exception e) { Console.WriteLine("[dev] watcher init failed: " + e.Message); }
        }

        static void Main(string[] args) {
            // ----- --dev flag (set BEFORE starting the server thread) -----
            DevMode = Array.IndexOf(args, "--dev") >= 0;
            // ----- --port override -----
            for (int i = 0; i < args.Length - 1; i++) {
                // Values outside 1..65535 or non-numeric are ignored and ServerPort keeps its
                // default.
                if (args[i] == "--port") { int p; if (int.TryParse(args[i + 1], out p) && p > 0 && p < 65536) ServerPort = p; }
            }
            // Only when --port was not given; an explicit port always wins over the sim default.
            if (SimMode && Array.IndexOf(args, "--port") < 0) ServerPort = 8889; // sim default: never collide with the live 8888 instance
            // Recover a user who has locked themselves out of the sign-in page (lost
            // the password and every passkey).
            if (Array.IndexOf(args, "--reset-signin") >= 0) Environment.Exit(SignIn.ResetFromConsole());
            // End the copy running from this folder so Degen Trade can be closed with no terminal open.
            if (Array.IndexOf(args, "--stop") >= 0) Environment.Exit(StopOtherInstances());
            // ----- Sign-in gate -----
            SignIn.Load();

            // ----- HttpWebRequest performance: allow many concurrent connections, drop Nagle+Expect:100 -----
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.ServicePointManager.UseNagleAlgorithm = false;          // small request writes send immediately (no ~200ms delayed-ACK stall)
            System.Net.ServicePointManager.DefaultConnectionLimit = 20;  // allow many parallel connections to the exchange host (default is 2)

            // ----- ThreadPool floor: at least 32 worker and I/O threads -----
            int minWT, minCT; ThreadPool.GetMinThreads(out minWT, out minCT);
            // Only raised, never lowered: a higher existing minimum is left as it is.
            if (minWT < 32) minWT = 32; if (minCT < 32) minCT = 32;
            ThreadPool.SetMinThreads(minWT, minCT);

            // Turn off console Quick Edit; put it back on exit.
            DisableConsoleQuickEdit();
            AppDomain.CurrentDomain.ProcessExit += delegate { RestoreConsoleQuickEdit(); };
            // A crash is not exit: unhandled exceptions never run ProcessExit, so put the console mode back on that path too.
            AppDomain.CurrentDomain.UnhandledException += delegate { RestoreConsoleQuickEdit(); };

            // ----- One-instance guard: if a backend already answers on ServerPort, don't start a second one. -----
            int portOwner = PortOwner(ServerPort); // 0 free, 1 DegenTrade, 2 something else
            if (portOwner == 1) {
                bool openBrowser = Array.IndexOf(args, "--no-browser") < 0 && Environment.UserInteractive;
                Console.WriteLine("DegenTrade is already running at http://localhost:" + ServerPort + "/"
                    + (openBrowser ? " - opening it in your browser." : "."));
                if (openBrowser) {
                    try { Process.Start("http://localhost:" + ServerPort + "/"); }
                    catch (Exception e) { Console.WriteLine("Could not open a browser: " + e.Message); }
                    Thread.Sleep(3000); // give the browser a moment before we go
                }
                Environment.Exit(0);
            } else if (portOwner == 2) {
                // NEVER open a browser here. The port answered, but it is not DegenTrade, so
                // opening it would send the user straight into that other program. Say so and stop.
                Console.WriteLine("Port " + ServerPort + " on this computer is already used by another program, so DegenTrade cannot start.");
                // Suggests 8898, or 8897 when already on 8898, so the hint never names the busy
                // port.
                Console.WriteLine("Close that program, or start DegenTrade on another port, for example: degentrade.exe --port " + (ServerPort == 8898 ? 8897 : 8898));
                if (Environment.UserInteractive && !Console.IsInputRedirected && Array.IndexOf(args, "--no-browser") < 0) {
                    Console.WriteLine("Press Enter to close this window.");
                    try { Console.ReadLine(); } catch (Exception) { }
                }
                // Exit code 3 separates port taken by another program from the clean exit 0 of the
                // already-running case.
                Environment.Exit(3);
            }

            Console.WriteLine("Starting DegenTrade Backend...");
            if (DevMode) {
                Console.WriteLine("*** DEV MODE (--dev): live hot-reload is ON. The browser auto-refreshes on file save.");
                Console.WriteLine("*** Do NOT use this instance for real trading you care about — it reloads the page on edits.");
                StartDevWatcher();
            }
            Thread serverThread = new Thread(RunServer);
            serverThread.Start();

            // ----- Global hotkeys, no modifiers: F9 BUY, F10 SELL, F1 FLATTEN, F2 BREAK_EVEN, F3 TAKE_PROFIT_33 -----
            RegisterHotKey(IntPtr.Zero, 1, 0, 0x78);   // VK_F9 → #1 = BUY
            RegisterHotKey(IntPtr.Zero, 2, 0, 0x79);   // VK_F10 → #2 = SELL
            RegisterHotKey(IntPtr.Zero, 3, 0, 0x70);   // VK_F1 → #3 = FLATTEN
            RegisterHotKey(IntPtr.Zero, 4, 0, 0x71);   // VK_F2 → #4 = BREAK_EVEN
            RegisterHotKey(IntPtr.Zero, 5, 0, 0x72);   // VK_F3 → #5 = TAKE_PROFIT_33

            // ----- Stop the signing child on exit -----
            AppDomain.CurrentDomain.ProcessExit += delegate {
                StopSigner();
            };

            // ----- Warm the signing child off the request path. SignPayload still spawns it lazily,
            // so a failed pre-warm stays retryable on the next order. -----
            if (KeyStored()) new Thread(delegate() {
                // Result ignored: a failure here leaves signerProc null and SignPayload retries
                // the spawn.
                lock (signerLock) { EnsureSignerLocked(); }
            }).Start();

            // ----- Start the backend-side shadow runner. -----
            ShadowRunner.Start();

            Console.WriteLine("Server running at http://localhost:" + ServerPort + "/  (also http://127.0.0.1:" + ServerPort + "/)");
            if (!SimMode && DataDir != AppDomain.CurrentDomain.BaseDirectory)
                Console.WriteLine("Data folder: " + DataDir);
            if (SimMode) Console.WriteLine("*** SIM MODE: data in " + DataDir + "; /sign, /proxy->/exchange, /key/store and /webhook are REFUSED (403).");
            Console.WriteLine("");
            Console.WriteLine("  ==========================================================================");
            Console.WriteLine("   READ THIS. DegenTrade places REAL orders with REAL money.");
            Console.WriteLine("");
            Console.WriteLine("   1. Provided \"AS IS\", with NO WARRANTY of any kind.");
            Console.WriteLine("   2. This is trading software. IT CAN LOSE YOU MONEY - ALL OF IT.");
            Console.WriteLine("   3. NOTHING in it is financial advice - not the signals, not the");
            Console.WriteLine("      strategy results, and not the AI coach.");
            Console.WriteLine("   4. You run it ENTIRELY AT YOUR OWN RISK. The authors are not");
            Console.WriteLine("      responsible for any loss, bug or missed order.");
            Console.WriteLine("   5. YOU are responsible for complying with the rules and licences");
            Console.WriteLine("      that apply where you are, including whether you may use the");
            Console.WriteLine("      exchange at all, and your taxes.");
            Console.WriteLine("");
            Console.WriteLine("   Full text: DISCLAIMER.md. Practise on the test network first.");
            Console.WriteLine("  ==========================================================================");
            Console.WriteLine("");

            string signInSummary = SignIn.Summary();
            if (signInSummary == null) {
                Console.WriteLine("NOTE: Sign-in is not set up, so trading is refused: no order, signing, key storage, webhook or hotkey until one exists.");
                Console.WriteLine("         Create one at http://localhost:" + ServerPort + "/signin (open that address, not 127.0.0.1, for passkeys).");
                Console.WriteLine("         Keep this port on this computer. Do not tunnel or forward it.");
            } else {
                Console.WriteLine(signInSummary);
                Console.WriteLine("         Lost every sign-in method? Stop DegenTrade, then run " + SignIn.ResetCommand() + " at this computer" + (DataDirOverride() != null ? " from an elevated prompt (data folder " + DataDir + ")." : "."));
            }
            // Advisory only: warn when a stored webhook token exists, so the operator is aware
            // that this backend may be reachable by its (token-authed) /webhook endpoint.
            if (File.Exists(WebhookTokenFilePath)) {
                Console.WriteLine("NOTE: a webhook token exists. If you tunnel this port to reach /webhook from an");
                Console.WriteLine("      external alert source, front it with a proxy that forwards ONLY /webhook.");
            }

            if (Array.IndexOf(args, "--no-browser") < 0 && Environment.UserInteractive) {
                try { Process.Start("http://127.0.0.1:" + ServerPort + "/"); }
                catch (Exception e) { Console.WriteLine("Could not open a browser: " + e.Message); }
            }

            MSG msg;
            // GetMessage returns false on WM_QUIT, which ends Main; it blocks this thread for the
            // life of the process.
            while (GetMessage(out msg, IntPtr.Zero, 0, 0)) {
                if (msg.message == 0x0312) { // WM_HOTKEY
                    int id = (int)msg.wParam;
                    string key = "";
                    if (id == 1) key = "BUY";
                    else if (id == 2) key = "SELL";
                    else if (id == 3) key = "FLATTEN";
                    else if (id == 4) key = "BREAK_EVEN";
                    else if (id == 5) key = "TAKE_PROFIT_33";
                    if (key != "") {
                        // No signed-in page, nothing is listening: a queue nobody emptied
                        // would merely pile up until the next load replayed days-old keypresses.
                        bool someoneCanAct = false;
                        // Any failure reading sign-in state counts as nobody signed in, so the key
                        // is logged as refused rather than queued.
                        try { someoneCanAct = SignIn.SomeoneCanAct(); } catch (Exception) { someoneCanAct = false; } // an unreadable sign-in store must not stop the hotkey logging that it was refused
                        if (!someoneCanAct) {
                            string ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                            lock (hotkeyLock) HotkeyLogWrite(hotkeyLog, ts + " Hotkey " + key + " ignored: no signed-in page is open, nothing was queued");
                        } else {
                            lock (hotkeyLock) {
                                // The queue only drains while a signed-in page polls it, and an open tab that lost its session stops
                                // polling. Bounded, or that abandoned tab takes this process with it as the keys arrive.
                                MakeRoomInHotkeyQueue(pendingHotkeys, 8, hotkeyLog);
                                pendingHotkeys.Enqueue(new KeyValuePair<string,long>(key, Stopwatch.GetTimestamp())); // press time, so a long-stalled key can be discarded unseen
                                HotkeyLogWrite(hotkeyLog, "Hotkey Pressed: " + key);}
                        }
                    }
                }
            }
        }

        static void RunServer() {
            HttpListener listener = new HttpListener();
            // Register BOTH localhost and 127.0.0.1 so the dashboard works whether
            // the user opens http://localhost:8888 or http://127.0.0.1:8888
            string p1 = "http://127.0.0.1:" + ServerPort + "/";
            try {
                listener.Prefixes.Add(p1);
                listener.Prefixes.Add("http://localhost:" + ServerPort + "/");
                // Both prefixes must bind; if either fails the exception is rethrown and this
                // thread ends.
                listener.Start();
            } catch (HttpListenerException hle) {
                Console.WriteLine("Failed to bind " + p1 + "  (code " + hle.ErrorCode + "): " + hle.Message);
                Console.WriteLine("Is another instance already running on port " + ServerPort + "?");
                throw;
            }
            while (true) {
                HttpListenerContext context = listener.GetContext();
                // Hand the request to the worker so the accept loop is immediately
                // free to hit the queue again.
                ThreadPool.QueueUserWorkItem(delegate { ProcessRequestSafe(context); });
            }
        }

        // Never let one bad request take the whole listener down: report the
        // crash on the console and abort that one connection.
        static void ProcessRequestSafe(HttpListenerContext context) {
            try {
                ProcessRequest(context);
            } catch (Exception e) {
                try { Console.WriteLine("Request handler crashed: " + e.Message); } catch { }
                // Abort rather than Close: a half-written response is dropped instead of being
                // sent as if complete.
                try { context.Response.Abort(); } catch { }
            }
        }
    }
}
