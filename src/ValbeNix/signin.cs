/*
 * Handles sign-in for the local HTTP server: passphrase sign-in and changes, WebAuthn passkey
 * registration and sign-in, removal of a method, hand-off code redemption, and small JSON request
 * and response helpers. All sign-in state sits in static fields guarded by gate, while passLock
 * also serializes PBKDF2 work. Registration and passkey sign-in each take two requests: a Begin
 * handler issues a challenge under gate, and the Finish handler checks clientDataJSON,
 * authenticatorData and then the new key or the signature. Changes to creds or pass are recomputed
 * and saved under gate. Failed attempts are recorded with NoteFail, and successful sign-ins end in
 * NoteOk and SignInResponse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ValbeNix {
    partial class Program {
        /// <summary>
        /// Sequential value types whose fields match, in order, the Win32 MSG and POINT structures.
        /// </summary>
        public struct MSG { public IntPtr hwnd; public uint message; public IntPtr wParam, lParam; public uint time; public POINT pt; }
        public struct POINT { public int x, y; }

        static partial class SignIn {
            /* -------- state -------- */
            static readonly object gate = new object();
            /// <summary>
            /// PassphraseSignIn holds this across its lockout check and hash comparison, and
            /// PassphraseSet holds it while hashing, so only one derivation runs at a time.
            /// PassphraseSignIn takes gate inside it, and no handler here takes passLock while
            /// already holding gate.
            /// </summary>
            static readonly object passLock = new object();
            static readonly RandomNumberGenerator rng = RandomNumberGenerator.Create();
            static List<Cred> creds = new List<Cred>();
            static Pass pass = null;
            /// <summary>
            /// Created by the first RegisterBegin as 16 random bytes and reused for every later
            /// registration.
            /// </summary>
            static byte[] userId = null;           /* stable opaque WebAuthn user handle */
            static byte[] sessionKey = null;
            static Dictionary<string, Sess> sessions = new Dictionary<string, Sess>(StringComparer.Ordinal);
            static Dictionary<string, Chal> challenges = new Dictionary<string, Chal>(StringComparer.Ordinal);
            /// <summary>
            /// Keyed by the hex SHA-256 of a hand-off code, not by the code itself, as
            /// HandoffRedeem looks it up.
            /// </summary>
            static Dictionary<string, Handoff> handoffs = new Dictionary<string, Handoff>(StringComparer.Ordinal);
            static Dictionary<string, Bucket> buckets = new Dictionary<string, Bucket>(StringComparer.Ordinal);
            static List<long> globalFails = new List<long>();
            static long globalLockUntil = 0;
            /// <summary>
            /// Read without gate in HandoffRedeem. When it is false, PassphraseSignIn and
            /// PasskeyBegin act as if no method were set up.
            /// </summary>
            static volatile bool enforcing = false;
            static volatile bool storeBroken = false;
            static bool dirty = false;
            static long lastActiveTick = 0;
            static long lastResearchGetLog = 0;

            class Cred {
                public string Id;          /* base64url raw id */
                public string Kty;
                public int Alg;
                public byte[] X, Y;        /* EC P-256 public key */
                public byte[] N, E;        /* RS256 public key */
                public long Count;         /* last seen sign counter */
                public string Name;
                public long Created, LastUsed;
            }
            class Sess {
                public long Created, Last, Auth;
                public string Via;
                public long SignedInTick;
            }
            class Pass {
                public byte[] Salt;     /* 16 random bytes */
                public byte[] Hash;
                public int Iter;
                public long Set;
            }
            class Chal {
                public string Kind;        /* "reg" or "auth" */
                public long Exp;
            }
            class Handoff {
                public long Exp;
                public long Auth, Created;
            }
            class Bucket {
                public List<long> Fails = new List<long>();
                public int Strikes;
                public long LockUntil, LastTouch;
            }

            static readonly HashSet<string> PublicGet = new HashSet<string>(StringComparer.Ordinal) {
                "/signin", "/signin.js",
                "/favicon.ico", "/app.ico", "/favicon.svg", "/app.png",
                "/DegenTradeLogo.png", "/apple-touch-icon.png", "/icon-512.png", "/site.webmanifest"
            };

            /* sign in with the saved passphrase; attempts are checked one at a time */
            static void PassphraseSignIn(HttpListenerRequest req, HttpListenerResponse res,
                                         Dictionary<string, object> body, string client) {
                // A missing field becomes "", which then fails the length check as a recorded
                // failure instead of throwing.
                string p = S(body, "passphrase") ?? "";
                lock (passLock) {
                    long stall = LockedForMs(client);
                    if (stall > 0) {
                        // Milliseconds are rounded up to whole seconds for the header and the
                        // body: 1500 ms gives 2, 1000 gives 1, and 1 gives 1.
                        res.AddHeader("Retry-After", (((stall + 999) / 1000)).ToString());
                        Json(res, 429, Obj("error",
                            "too many attempts: wait " + ((stall + 999) / 1000) + " s",
                            "retryAfter", ((stall + 999) / 1000)));
                        return;
                    }
                    Pass q;
                    // Only the reference is read under gate. PassphraseSet installs a new Pass
                    // object and never changes an existing one, so q stays consistent after gate
                    // is released.
                    lock (gate) q = pass;
                    // Trying a passphrase where none exists still counts as a failed attempt for
                    // the lockout.
                    if (!enforcing || q == null) {
                        NoteFail(client, "passphrase", "no passphrase is set", true);
                        Json(res, 401, Obj("error", "no passphrase is set up here"));
                        return;
                    }
                    // Length is checked before hashing, so empty or oversized input never reaches
                    // Pbkdf2.
                    if (p.Length == 0 || p.Length > PassMax) {
                        NoteFail(client, "passphrase", "empty or over-long", true);
                        Json(res, 401, Obj("error", "wrong passphrase"));
                        return;
                    }
                    // Uses the stored salt and iteration count, so a hash saved under a different
                    // PassIter still verifies.
                    byte[] derived = Pbkdf2(p, q.Salt, q.Iter);
                    if (!BytesEq(derived, q.Hash)) {
                        NoteFail(client, "passphrase", "wrong passphrase", true);
                        Json(res, 401, Obj("error", "wrong passphrase"));
                        return;
                    }
                }
                // Runs after passLock is released, so building the session response does not hold
                // up other passphrase attempts.
                NoteOk(client);
                Log("signed in with the passphrase from " + client);
                SignInResponse(req, res, "passphrase", Now());
            }

            /* set (or change) the saved passphrase. A change ends the other sessions. */
            static void PassphraseSet(HttpListenerRequest req, HttpListenerResponse res,
                                      Dictionary<string, object> body, string client, bool setup,
                                      string keepHash) {
                string p = S(body, "passphrase") ?? "";
                // Bad lengths are answered with 400 and, unlike sign-in failures, are not passed
                // to NoteFail.
                if (p.Length < PassMin) { Json(res, 400, Obj("error", "use at least " + PassMin + " characters")); return; }
                if (p.Length > PassMax) { Json(res, 400, Obj("error", "use at most " + PassMax + " characters")); return; }
                // A fresh salt on every set means that setting the same passphrase again still
                // stores a different hash.
                byte[] salt = Rand(16), hash;
                // The slow derivation runs before gate is taken, so gate is not held during
                // hashing.
                lock (passLock) hash = Pbkdf2(p, salt, PassIter);
                bool had;
                lock (gate) {
                    // The setup path is allowed only while nothing is enforced. If another request
                    // created a method in the meantime, this returns 409 instead of overwriting
                    // it.
                    if (setup && enforcing) {
                        Json(res, 409, Obj("error", "a sign-in was created meanwhile: sign in first"));
                        return;
                    }
                    had = (pass != null);
                    Pass oldPass = pass;
                    // The copies are taken before EndOtherSessionsLocked changes the maps, so the
                    // catch below can restore exactly the previous state.
                    var oldSess = new Dictionary<string, Sess>(sessions, StringComparer.Ordinal);
                    var oldHand = new Dictionary<string, Handoff>(handoffs, StringComparer.Ordinal);
                    pass = new Pass { Salt = salt, Hash = hash, Iter = PassIter, Set = Now() };
                    // Setting a first passphrase leaves sessions alone. A change ends every
                    // session except the one matching keepHash.
                    if (had) EndOtherSessionsLocked(keepHash);
                    Recompute();
                    try { SaveLocked(); }
                    catch (Exception) {
                        // Restores the old pass and maps, recomputes, makes a best-effort save of
                        // the restored state, and rethrows so the request fails visibly.
                        pass = oldPass; sessions = oldSess; handoffs = oldHand;
                        Recompute();
                        TrySaveLocked();
                        throw;
                    }
                }
                Log((had ? "passphrase changed" : "passphrase set") + " from " + client);
                // In setup the caller is signed in at once with the new passphrase.
                if (setup) SignInResponse(req, res, "passphrase", Now());
                else Json(res, 200, Obj("ok", true));
            }

            /* Remove one method, by credential id for a passkey and "passphrase"
               for the passphrase. Always keeps at least one left. */
            static void RemoveMethod(HttpListenerResponse res, string credId, bool passphrase,
                                     string client, string keepHash) {
                bool saved = false;
                int code = 0;
                Dictionary<string, object> err = null;
                lock (gate) {
                    int idx = -1;
                    if (!passphrase) {
                        // Keeps the last match. Ids are unique because RegisterFinish rejects
                        // duplicates.
                        for (int i = 0; i < creds.Count; i++) if (creds[i].Id == credId) idx = i;
                        if (idx < 0) { code = 404; err = Obj("error", "no such passkey"); }
                    } else if (pass == null) {
                        code = 404; err = Obj("error", "no passphrase is set");
                    }
                    // Counts every method and subtracts the one being removed. For example, 1
                    // passkey and no passphrase gives 1 - 1 = 0, so the request is refused. 2
                    // passkeys and a passphrase gives 3 - 1 = 2, so it is allowed.
                    if (err == null && (creds.Count + (pass != null ? 1 : 0)) - 1 < 1) {
                        code = 409;
                        err = Obj("error", "this is your last sign-in method: add another first, or turn sign-in off",
                                  "last", true);
                    }
                    if (err == null) {
                        // Unlike PassphraseSet and RegisterFinish, a failed save here keeps the
                        // in-memory removal. The TrySaveLocked result is passed on through the log
                        // line and Revoked.
                        if (passphrase) pass = null; else creds.RemoveAt(idx);
                        EndOtherSessionsLocked(keepHash);
                        Recompute();
                        saved = TrySaveLocked();
                    }
                }
                // The response is written only after gate is released.
                if (err != null) { Json(res, code, err); return; }
                Log((passphrase ? "passphrase removed" : "passkey removed") + " from " + client
                    + (saved ? "" : " (not yet saved to disk; retrying)"));
                Json(res, 200, Revoked(Obj("ok", true), saved));
            }

            /* -------- register -------- */

            static void RegisterBegin(HttpListenerResponse res) {
                string chal;
                List<object> exclude = new List<object>();
                byte[] uid;
                lock (gate) {
                    // The challenge is recorded with kind "reg", and RegisterFinish checks it with
                    // that same kind.
                    chal = NewChallengeLocked("reg");
                    // Created lazily here so every passkey registered on this install shares one
                    // user handle.
                    if (userId == null) userId = Rand(16);
                    uid = userId;
                    // Every saved id goes into excludeCredentials, so a WebAuthn client will not
                    // register a second credential on an authenticator that already holds one.
                    foreach (Cred c in creds) exclude.Add(new Dictionary<string, object>{
                        {"type", "public-key"}, {"id", c.Id}
                    });
                }
                // Algorithms -7 (ES256) and -257 (RS256) match the EC P-256 and RSA fields of
                // Cred. Attestation is "none" and user verification is required.
                Json(res, 200, Obj(
                    "challenge", chal,
                    "rp", Obj("id", RpId, "name", "DegenTrade"),
                    "user", Obj("id", B64u(uid), "name", "degentrade", "displayName", "DegenTrade on this computer"),
                    "pubKeyCredParams", new object[]{
                        Obj("type", "public-key", "alg", -7),
                        Obj("type", "public-key", "alg", -257)},
                    "timeout", ChallengeMs,
                    "attestation", "none",
                    "authenticatorSelection", Obj(
                        "residentKey", "preferred",
                        "requireResidentKey", false,
                        "userVerification", "required"),
                    "excludeCredentials", exclude,
                    "origin", PasskeyOrigin()));
            }

            static void RegisterFinish(HttpListenerRequest req, HttpListenerResponse res,
                                       Dictionary<string, object> body, string client, bool setup,
                                       string keepHash) {
                byte[] cdj = FromB64u(S(body, "clientDataJSON"));
                byte[] attObj = FromB64u(S(body, "attestationObject"));
                byte[] claimedId = FromB64u(S(body, "id"));

                // Checks the ceremony type and the "reg" challenge kind. Each later check runs
                // only while why is still null, so the first problem found is the one reported.
                string why = CheckClientData(cdj, "webauthn.create", "reg");
                // An attestation object over 16384 bytes is treated as missing.
                if (why == null && (attObj == null || attObj.Length > 16384)) why = "attestationObject missing";
                // Accepts credential ids from 16 to 1023 bytes long.
                if (why == null && (claimedId == null || claimedId.Length < 16 || claimedId.Length > 1023))
                    why = "credential id missing or malformed";

                var c = new Cred();
                if (why == null) try {
                    int off = 0;
                    object top = CborDecode(attObj, ref off);
                    var map = top as Dictionary<object, object>;
                    // off must end at the exact length, so the input must be exactly one CBOR map
                    // with no trailing bytes.
                    if (map == null || off != attObj.Length) throw new InvalidDataException("attestationObject is not one CBOR map");
                    object o;
                    byte[] ad = map.TryGetValue("authData", out o) ? o as byte[] : null;
                    byte flags; long count;
                    why = CheckAuthDataHead(ad, out flags, out count);
                    // Flag 0x40 (attested credential data) must be set for a new key to be
                    // present.
                    if (why == null && (flags & 0x40) == 0) why = "no credential in authenticatorData";
                    if (why == null) {
                        // The header layout is 32 bytes rpIdHash, 1 flags byte, 4 counter bytes
                        // and a 16-byte AAGUID, which is 53 bytes. A big-endian length follows at
                        // bytes 53 and 54, and the id starts at 55. For example, ad[53]=0 and
                        // ad[54]=32 gives a 32-byte id at 55..86, with the key starting at 87.
                        if (ad.Length < 55) throw new InvalidDataException("attested credential data truncated");
                        int len = (ad[53] << 8) | ad[54];
                        if (55 + len > ad.Length) throw new InvalidDataException("credential id runs past the end");
                        var credId = new byte[len];
                        Buffer.BlockCopy(ad, 55, credId, 0, len);
                        if (!BytesEq(credId, claimedId)) why = "credential id does not match authenticatorData";

                        int coff = 55 + len;
                        // Decodes the COSE key starting right after the id, and advances coff past
                        // it.
                        var key = CborDecode(ad, ref coff) as Dictionary<object, object>;
                        if (why == null && key == null) why = "public key is not a COSE map";
                        // Bytes after the key are allowed only when flag 0x80 (extension data) is
                        // set.
                        if (why == null && (flags & 0x80) == 0 && coff != ad.Length) why = "trailing bytes after the public key";
                        if (why == null) why = ParseCose(key, c);
                        // Stores the counter from registration, so a later nonzero counter must
                        // exceed it.
                        c.Count = count;
                    }
                } catch (Exception e) { why = "could not read the new passkey: " + e.Message; }

                if (why != null) {
                    // Setup failures are recorded and answered with 400 rather than 401.
                    NoteFail(client, "passkey setup", why);
                    Json(res, 400, Obj("error", "passkey not saved: " + why));
                    return;
                }

                // Stored as base64url of the claimed id, which has just been checked to equal the
                // id inside authData.
                c.Id = B64u(claimedId);
                string name = (S(body, "name") ?? "").Trim();
                // The name is trimmed and then cut to 40 characters.
                if (name.Length > 40) name = name.Substring(0, 40);

                lock (gate) {
                    if (setup && enforcing) {
                        Json(res, 409, Obj("error", "a sign-in was created meanwhile: sign in first"));
                        return;
                    }
                    foreach (Cred k in creds) if (k.Id == c.Id) { Json(res, 409, Obj("error", "that passkey is already saved")); return; }
                    if (creds.Count >= 20) { Json(res, 409, Obj("error", "20 passkeys is the limit: remove one first")); return; }
                    // The default name numbers from the current count: with 2 saved passkeys the
                    // new one becomes "Passkey 3".
                    c.Name = name.Length > 0 ? name : "Passkey " + (creds.Count + 1);
                    c.Created = Now();
                    creds.Add(c);
                    Recompute();
                    // If the save fails, the new credential is removed, state is recomputed and
                    // the restored state saved, then the exception is rethrown.
                    try { SaveLocked(); }
                    catch (Exception) { creds.Remove(c); Recompute(); TrySaveLocked(); throw; }
                }
                Log("passkey added (" + c.Kty + ") from " + client);
                if (setup) SignInResponse(req, res, "passkey", Now());
                else Json(res, 200, Obj("ok", true));
            }

            /* -------- sign in with a passkey -------- */

            static void PasskeyBegin(HttpListenerResponse res, string client) {
                // Applies the client lockout before a challenge is issued.
                long stall = LockedForMs(client, false);
                if (stall > 0) { Json(res, 429, Obj("error",
                    "too many attempts: wait " + ((stall + 999) / 1000) + " s",
                    "retryAfter", ((stall + 999) / 1000))); return; }
                string chal;
                List<object> allow = new List<object>();
                lock (gate) {
                    // Returns 400 when sign-in is off or no passkey exists, so no challenge is
                    // created.
                    if (!enforcing || creds.Count == 0) { Json(res, 400, Obj("error", "no passkey is set up here")); return; }
                    chal = NewChallengeLocked("auth");
                    // allowCredentials lists every saved id.
                    foreach (Cred c in creds) allow.Add(new Dictionary<string, object>{
                        {"type", "public-key"}, {"id", c.Id}
                    });
                }
                Json(res, 200, Obj("challenge", chal, "rpId", RpId, "timeout", ChallengeMs,
                                   "userVerification", "required",
                                   "allowCredentials", allow, "origin", PasskeyOrigin()));
            }

            static void PasskeyFinish(HttpListenerRequest req, HttpListenerResponse res,
                                      Dictionary<string, object> body, string client) {
                // Checks the lockout again, because Finish is a separate request.
                long stall = LockedForMs(client, false);
                if (stall > 0) { Json(res, 429, Obj("error",
                    "too many attempts: wait " + ((stall + 999) / 1000) + " s",
                    "retryAfter", ((stall + 999) / 1000))); return; }
                string credId = S(body, "id");
                byte[] cdj = FromB64u(S(body, "clientDataJSON"));
                byte[] ad = FromB64u(S(body, "authenticatorData"));
                byte[] sig = FromB64u(S(body, "signature"));

                Cred found = null;
                // Looks up by the base64url id string under gate. The found reference is then used
                // outside gate until the counter step below.
                lock (gate) { foreach (Cred c in creds) if (c.Id == credId) found = c; }
                // Failures are reported in order: unknown id first, then client data, the
                // authenticatorData header, and finally the signature.
                string why = found == null ? "unknown passkey" : null;
                string clientWhy = CheckClientData(cdj, "webauthn.get", "auth");
                if (why == null) why = clientWhy;
                byte flags = 0; long count = 0;
                if (why == null) why = CheckAuthDataHead(ad, out flags, out count);
                // A signature over 1024 bytes is treated as missing.
                if (why == null && (sig == null || sig.Length > 1024)) why = "signature missing";
                if (why == null) {
                    /* WebAuthn verification of the signed message:
                       authenticatorData || SHA-256(clientDataJSON). */
                    var msg = new byte[ad.Length + 32];
                    Buffer.BlockCopy(ad, 0, msg, 0, ad.Length);
                    Buffer.BlockCopy(Sha256(cdj), 0, msg, ad.Length, 32);
                    // Verifies with the key stored for the matched credential, using its
                    // algorithm.
                    if (!VerifySig(found, msg, sig)) why = "signature does not verify";
                }
                if (why == null) lock (gate) {                       /* clone protection */
                    // A nonzero counter must rise. With a stored value of 5, a reported 5 is
                    // rejected and a reported 6 is accepted and stored. A reported 0 is accepted,
                    // and the stored value stays 5.
                    if (count != 0 && count <= found.Count)
                        why = "sign counter went backwards (" + count + " after " + found.Count + "): possible copied passkey";
                    else {
                        if (count == 0 && found.Count > 0)            /* synced passkeys report 0: allowed with a warning */
                            Log("warning: passkey '" + found.Name + "' reported a zero sign counter after " + found.Count + " (a synced passkey can do this); allowed");
                        // The stored counter only rises, so a zero report never lowers it.
                        if (count > found.Count) found.Count = count;
                        found.LastUsed = Now();
                    }
                }
                if (why != null) {
                    NoteFail(client, "passkey", why);
                    // All passkey sign-in failures are answered with 401.
                    Json(res, 401, Obj("error", "passkey sign-in failed: " + why));
                    return;
                }
                NoteOk(client);
                Log("signed in with passkey '" + found.Name + "' from " + client);
                SignInResponse(req, res, "passkey", Now());
            }

            /* -------- hand-off -------- */

            static void HandoffRedeem(HttpListenerRequest req, HttpListenerResponse res,
                                      Dictionary<string, object> body, string client) {
                string code = S(body, "code");
                Handoff h = null;
                // Empty codes and codes over 100 characters are skipped, so they fail below
                // without any hashing.
                if (!string.IsNullOrEmpty(code) && code.Length <= 100) {
                    // Looks up the hex SHA-256 of the code's ASCII bytes, the same form used as
                    // the key in handoffs.
                    string digest = Hex(Sha256(Encoding.ASCII.GetBytes(code)));
                    lock (gate) {
                        // The entry is removed before its expiry is checked, so an expired code is
                        // used up as well.
                        if (handoffs.TryGetValue(digest, out h)) handoffs.Remove(digest);   /* one use */
                        if (h != null && h.Exp < Now()) h = null;
                    }
                }
                // enforcing is checked after the code has already been removed, so a code redeemed
                // while sign-in is off cannot be used again.
                if (h == null || !enforcing) {
                    NoteFail(client, "handoff", "unknown, used or expired code");
                    Json(res, 401, Obj("error", "that sign-in link has expired: sign in here instead"));
                    return;
                }
                // Passes on the handoff's Auth and Created times rather than the current time.
                SignInResponse(req, res, "handoff", h.Auth, h.Created);
            }

            /* -------- small JSON helpers -------- */
            static Dictionary<string, object> ReadJson(HttpListenerRequest req) {
                try {
                    // A declared length over 64 KiB is refused before any reading.
                    if (req.ContentLength64 > 65536) return null;
                    // The buffer is one byte over the limit, so a body longer than 65536 bytes is
                    // caught even when ContentLength64 is -1 (unknown).
                    var buf = new byte[65537];
                    int total = 0, r;
                    while (total < buf.Length && (r = req.InputStream.Read(buf, total, buf.Length - total)) > 0) total += r;
                    if (total > 65536) return null;
                    string t = Encoding.UTF8.GetString(buf, 0, total).Trim();
                    // An empty or whitespace-only body yields an empty map, so handlers see
                    // missing fields rather than null.
                    if (t.Length == 0) return new Dictionary<string, object>();
                    // A top-level array or scalar fails the cast and yields null, and parse errors
                    // are caught and also give null.
                    return new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(t) as Dictionary<string, object>;
                } catch (Exception) { return null; }
            }
            static Dictionary<string, object> Obj(params object[] kv) {
                var d = new Dictionary<string, object>();
                // Reads key/value pairs: an odd trailing element is ignored, a repeated key keeps
                // the last value, and a non-string key throws.
                for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
                return d;
            }
            static void Json(HttpListenerResponse res, int status, Dictionary<string, object> d) {
                res.StatusCode = status;
                // Every JSON reply here is marked no-store, so session and challenge data is not
                // cached.
                res.AddHeader("Cache-Control", "no-store");
                ServeJson(res, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(d));
            }
            public static string Summary() {
                lock (gate) {
                    // Checked first, so the broken-store message appears even when methods are
                    // configured.
                    if (storeBroken) return "Sign-in: the sign-in store could not be read, so everything except the sign-in page is refused. At this machine, with DegenTrade stopped, run " + ResetCommand() + " to clear it (data folder " + DataDir + ").";
                    // Returns null when no passkey or passphrase exists.
                    if (!HasAnyMethod()) return null;
                    return "Sign-in: on (" + creds.Count + (creds.Count == 1 ? " passkey" : " passkeys")
                        + ", passphrase " + (pass != null ? "yes" : "no") + ").";
                }
            }
        }
    }
}
