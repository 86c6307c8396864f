using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace ValbeNix {
    partial class Program {
        static partial class SignIn {
            /* a fresh challenge of this kind ("reg" or "auth"); caller holds gate */
            static string NewChallengeLocked(string kind) {
                long now = Now();
                var old = new List<string>();
                foreach (var kv in challenges) if (kv.Value.Exp < now) old.Add(kv.Key);
                foreach (string k in old) challenges.Remove(k);
                string c = B64u(Rand(32));
                challenges[c] = new Chal { Kind = kind, Exp = now + ChallengeMs };
                return c;
            }

            /* passkeys are made for RpId, so only this origin may use them */
            static string PasskeyOrigin() { return "http://localhost:" + ServerPort; }

            /* clientDataJSON: the type, a live challenge of this kind (used up here), our origin */
            static string CheckClientData(byte[] cdj, string type, string kind) {
                if (cdj == null || cdj.Length > 4096) return "clientDataJSON missing";
                Dictionary<string, object> d;
                try { d = new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(cdj)) as Dictionary<string, object>; }
                catch (Exception) { d = null; }
                if (d == null) return "clientDataJSON is not JSON";
                if (S(d, "type") != type) return "wrong clientData type";
                string ch = S(d, "challenge") ?? "";
                Chal c;
                lock (gate) { if (challenges.TryGetValue(ch, out c)) challenges.Remove(ch); }
                if (c == null || c.Kind != kind || c.Exp < Now()) return "unknown or expired challenge";
                if (S(d, "origin") != PasskeyOrigin()) return "wrong origin " + S(d, "origin");
                return null;
            }

            /* rpIdHash, user present and verified flags, and the sign counter */
            static string CheckAuthDataHead(byte[] ad, out byte flags, out long count) {
                flags = 0; count = 0;
                if (ad == null || ad.Length < 37) return "authenticatorData too short";
                byte[] head = new byte[32];
                Buffer.BlockCopy(ad, 0, head, 0, 32);
                if (!BytesEq(head, Sha256(Encoding.UTF8.GetBytes(RpId)))) return "passkey is for another site";
                flags = ad[32];
                if ((flags & 0x01) == 0) return "user not present";
                if ((flags & 0x04) == 0) return "user not verified";
                count = ((long)ad[33] << 24) | ((long)ad[34] << 16) | ((long)ad[35] << 8) | ad[36];
                return null;
            }

            /* one CBOR item at off (definite lengths only): long, byte[], string, object[],
               Dictionary<object, object>, bool or null */
            static object CborDecode(byte[] b, ref int off) {
                int major = b[off] >> 5, info = b[off] & 0x1f;
                off++;
                ulong n;
                if (info < 24) n = (ulong)info;
                else if (info <= 27) {
                    int len = 1 << (info - 24);
                    if (off + len > b.Length) throw new InvalidOperationException("CBOR runs past the end");
                    n = 0;
                    for (int i = 0; i < len; i++) n = (n << 8) | b[off++];
                } else throw new InvalidOperationException("CBOR indefinite or reserved length");
                switch (major) {
                    case 0: return (long)n;
                    case 1: return -1 - (long)n;
                    case 2:
                    case 3: {
                        if (n > (ulong)(b.Length - off)) throw new InvalidOperationException("CBOR string runs past the end");
                        int len = (int)n, at = off;
                        off += len;
                        if (major == 3) return Encoding.UTF8.GetString(b, at, len);
                        var r = new byte[len];
                        Buffer.BlockCopy(b, at, r, 0, len);
                        return r;
                    }
                    case 4: {
                        if (n > (ulong)(b.Length - off)) throw new InvalidOperationException("CBOR array runs past the end");
                        var a = new object[n];
                        for (ulong i = 0; i < n; i++) a[i] = CborDecode(b, ref off);
                        return a;
                    }
                    case 5: {
                        if (n > (ulong)(b.Length - off)) throw new InvalidOperationException("CBOR map runs past the end");
                        var m = new Dictionary<object, object>();
                        for (ulong i = 0; i < n; i++) { object k = CborDecode(b, ref off); m[k] = CborDecode(b, ref off); }
                        return m;
                    }
                    case 7:
                        if (info == 20) return false;
                        if (info == 21) return true;
                        if (info == 22) return null;
                        break;
                }
                throw new InvalidOperationException("CBOR item not supported");
            }

            /* the COSE public key into cred: ES256 on P-256, or RS256 */
            static string ParseCose(Dictionary<object, object> map, Cred cred) {
                object kty, alg;
                map.TryGetValue(1L, out kty); map.TryGetValue(3L, out alg);
                if (kty is long && (long)kty == 2 && alg is long && (long)alg == -7) {
                    object crv, x, y;
                    map.TryGetValue(-1L, out crv); map.TryGetValue(-2L, out x); map.TryGetValue(-3L, out y);
                    if (!(crv is long) || (long)crv != 1) return "EC key is not on P-256";
                    var xb = x as byte[]; var yb = y as byte[];
                    if (xb == null || yb == null || xb.Length != 32 || yb.Length != 32) return "EC key coordinates malformed";
                    cred.Kty = "EC2"; cred.Alg = -7; cred.X = xb; cred.Y = yb;
                    return null;
                }
                if (kty is long && (long)kty == 3 && alg is long && (long)alg == -257) {
                    object n, e;
                    map.TryGetValue(-1L, out n); map.TryGetValue(-2L, out e);
                    if (!(n is byte[]) || !(e is byte[])) return "RSA key malformed";
                    cred.Kty = "RSA"; cred.Alg = -257; cred.N = (byte[])n; cred.E = (byte[])e;
                    return null;
                }
                return "unsupported key type (ES256 and RS256 only)";
            }

            static bool VerifySig(Cred cred, byte[] msg, byte[] sig) {
                try {
                    if (cred.Alg == -7) {
                        /* Mono has no ECDsa: BouncyCastle, DER signature over SHA-256 */
                        X9ECParameters p = ECNamedCurveTable.GetByName("P-256");
                        var q = p.Curve.CreatePoint(new BigInteger(1, cred.X), new BigInteger(1, cred.Y));
                        var key = new ECPublicKeyParameters(q, new ECDomainParameters(p.Curve, p.G, p.N, p.H));
                        var v = SignerUtilities.GetSigner("SHA-256withECDSA");
                        v.Init(false, key);
                        v.BlockUpdate(msg, 0, msg.Length);
                        return v.VerifySignature(sig);
                    }
                    if (cred.Alg == -257) {
                        using (var rsa = new RSACryptoServiceProvider()) {
                            rsa.ImportParameters(new RSAParameters { Modulus = cred.N, Exponent = cred.E });
                            return rsa.VerifyData(msg, "SHA256", sig);
                        }
                    }
                } catch (Exception) { }
                return false;
            }
        }
    }
}
