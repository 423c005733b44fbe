/*
 * Checks a locally activated license against a remote server using RSA-signed tokens, and uses the
 * cached result to gate local validity. Call posts a JSON request with machine details and a fresh
 * nonce to each base URL in turn. CallAt has VerifyToken check the returned token's signature,
 * machine code and nonce. ApplyReply merges the outcome into a protected state file, read and
 * written under the Gate lock, and ApplyGate later reads that file to block, cap the expiry or
 * demand a recheck once the token's window has passed. A background thread started by Start calls
 * CheckNow at the interval the server sets, and raises StateChanged when the blocked flag, key id
 * or validity changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace DiskCloner
{
    /// <summary>
    /// Vérification EN LIGNE de la licence : jetons signés RSA-2048 SHA-256. Le serveur
    /// détient la clé privée, ce binaire n'embarque que la publique.
    /// </summary>
    public static partial class OnlineLicense
    {
        // URL du serveur par défaut. Un repli (www. ↔ sans www) est tenté en silence
        // si la première URL est injoignable (voir Bases()).
        public const string DefaultServer = "https://licensing-server.example";
        public const int GraceDays = 7;
        /// <summary>
        /// Single background checker thread; once it is non-null, later calls to Start return
        /// without creating another.
        /// </summary>
        private static Thread _worker;
        /// <summary>
        /// Tested by the worker loop before each pass; volatile so that a write from another thread
        /// is seen without taking a lock.
        /// </summary>
        private static volatile bool _stop;
        // Est-ce véritablement notre WinPE amorcé depuis la clé (pas Windows + override) ?
        internal static bool IsRealWinPE()
        {
            // Requires the WinPE flag and both environment checks. SystemDrive "X:" with
            // SystemRoot "X:\Windows" gives true, while a normal install with the flag set but
            // SystemDrive "C:" gives false.
            if (!StartupTrace.IsWinPE) return false;
            try
            {
                // Missing variables become empty strings, so StartsWith returns false instead of
                // throwing.
                string sysDrive = Environment.GetEnvironmentVariable("SystemDrive") ?? "";
                string sysRoot = Environment.GetEnvironmentVariable("SystemRoot") ?? "";
                return sysDrive.StartsWith("X", StringComparison.OrdinalIgnoreCase)
                    && sysRoot.StartsWith("X:", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>TEST SEULEMENT : décale l'horloge utilisée pour les échéances.</summary>
        internal static TimeSpan TestSkew = TimeSpan.Zero;
        /// <summary>
        /// Serializes LoadState, SaveState and ClearState. C# lock is reentrant, so ClearState can
        /// call the other two while it holds the lock.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Manual-reset, so the worker must Reset it after each wake-up; RequestCheckSoon sets it
        /// to cut the worker's current wait short.
        /// </summary>
        private static readonly ManualResetEvent _wake = new ManualResetEvent(false);
        /// <summary>TEST SEULEMENT.</summary>
        internal static int ClaimPollSeconds = 15;

        // Clé publique : en dur, sauf override en TEST SEULEMENT.
        private const string PubModulus =
            "vxPr4kYcrzz9wC3s+q/Fqt4GjydAV/pjiHoWeFZv7JQhfPvYbPP5utYRfJ8+rrLZwzBDwTQOJYqdm577v+WLIQzIaoJvtyD8+AgyWofe6E6EC5b2fSqvPT+3HinyRl9/Hgm5hmcUARfFqdGxF8psVuWuxAVT07oNKoShTMWrYBvpwEF++AeIPkxkIih6ZY6HDVuhUD7q10tTQSdK/Ev7J29bldcJ2NI5mhpHT6+5+g9gq9LmlNEM+2cfa3J6R90yfNTXp0RTT8/PWexqrdmAjhhYYc8Meci9/h3tAXdOfnR5bQOt3lw9r1xyqam1sckxotDuWRsxyIRxAmhQvB9viw==";
        /// <summary>
        /// Base64 public exponent; VerifyToken decodes it together with the modulus into
        /// RSAParameters.
        /// </summary>
        private const string PubExponent = "AQAB";
        /// <summary>
        /// When non-null, VerifyToken uses it in place of the built-in modulus.
        /// </summary>
        internal static string PubModulusOverride;
        /// <summary>
        /// When non-empty, ServerUrl returns it directly and Bases adds no www/non-www alternative.
        /// </summary>
        internal static string ServerOverride;

        public static string ServerUrl
        {
            get
            {
                // The trailing slash is trimmed so that base + "/api.php" never yields a double
                // slash.
                if (!string.IsNullOrEmpty(ServerOverride)) return ServerOverride.TrimEnd('/');
                string s = LicenseServer.ServerUrl; // valeur du système de clé
                return (s.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? s : DefaultServer).TrimEnd('/');
            }
        }

        // Format d'une clé ISSUE DU SERVEUR (EL-XXXXX-…)
        public static bool IsServerKeyFormat(string key)
        {
            // Null becomes empty, and trimming plus upper-casing lets lowercase or padded input
            // match.
            string k = (key ?? "").Trim().ToUpperInvariant();
            // "EL-" followed by four hyphen-separated groups of five characters, drawn from digits
            // and letters other than I, L, O and U; a group containing O fails the match.
            return System.Text.RegularExpressions.Regex.IsMatch(k, @"^EL-[0-9A-HJKMNP-TV-Z]{5}(-[0-9A-HJKMNP-TV-Z]{5}){3}$");
        }

        /// <summary>
        /// Turns base64url back into standard base64 by swapping '-' and '_' and padding to a
        /// multiple of four; "YWJjZA" (6 chars) becomes "YWJjZA==".
        /// </summary>
        private static byte[] B64u(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            while (s.Length % 4 != 0) s += "=";
            return Convert.FromBase64String(s);
        }

        /// <summary>Vérifie signature + contenu d'un jeton. Renvoie null si invalide.</summary>
        public static OnlineToken VerifyToken(string token, string expectedNonce, string machineCode, out string error)
        {
            // error is always assigned; it stays empty only when a token is returned.
            error = "";
            try
            {
                // A token has the form payload.signature, so a string without a dot is rejected
                // before any decoding.
                if (string.IsNullOrEmpty(token) || token.IndexOf('.') < 0) { error = "jeton absent"; return null; }
                // Only the first two segments are used, and any further segments are ignored.
                string[] parts = token.Split('.');
                byte[] payload = B64u(parts[0]);
                byte[] sig = B64u(parts[1]);

                // The key is rebuilt from the base64 constants on every call, so an override takes
                // effect immediately.
                RSAParameters p = new RSAParameters
                {
                    Modulus = Convert.FromBase64String(PubModulusOverride ?? PubModulus),
                    Exponent = Convert.FromBase64String(PubExponent)
                };
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.ImportParameters(p);
                    // The signature covers the payload bytes exactly as received, and is checked
                    // before any JSON is parsed. RSACryptoServiceProvider.VerifyData uses PKCS#1
                    // v1.5 padding with the SHA-256 OID looked up by CryptoConfig.
                    if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), sig))
                    {
                        error = "signature invalide"; return null;
                    }
                }

                // The payload is decoded and parsed only after the signature has passed, so every
                // field below comes from signed content.
                string json = Encoding.UTF8.GetString(payload);
                // Fields are read through Get, so an absent key becomes an empty string and never
                // a null.
                Dictionary<string, string> d = MiniJson.ParseFlat(json);
                OnlineToken t = new OnlineToken();
                // Short payload keys map to token properties, for example "mc" to MachineCode and
                // "vu" to ValidUntilUtc.
                t.Status = Get(d, "status");
                // Boolean flags count as true only for the exact string "1".
                t.Ok = Get(d, "ok") == "1";
                t.KeyId = Get(d, "key");
                t.MachineCode = Get(d, "mc");
                t.Nonce = Get(d, "nonce");
                t.Message = Get(d, "msg");
                t.Type = Get(d, "type");
                t.Seats = Get(d, "seats");
                t.Expires = Get(d, "exp");
                t.Precise = Get(d, "pre") == "1";
                t.Company = Get(d, "co");
                t.Phone = Get(d, "ph");
                t.Email = Get(d, "em");
                t.Site = Get(d, "site");
                t.TechFirst = Get(d, "tf");
                t.TechLast = Get(d, "tl");
                if (!t.Site.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) t.Site = ""; // jamais de lien non-HTTPS
                // Timestamps are Unix seconds; "86400" becomes one day after the epoch, and a
                // missing value becomes DateTime.MinValue.
                t.IssuedUtc = FromUnix(Get(d, "iat"));
                // A missing "vu" leaves ValidUntilUtc at MinValue, so ApplyGate treats an Ok token
                // as already lapsed. "ni" is accepted only as an integer of at least 1, capped at
                // 1440 minutes.
                t.ValidUntilUtc = FromUnix(Get(d, "vu"));
                { int ni; if (int.TryParse(Get(d, "ni"), out ni) && ni >= 1) t.NextCheckMinutes = Math.Min(ni, 1440); }

                // Un jeton ne sert QUE pour la machine pour laquelle il a été émis.
                if (!string.Equals(t.MachineCode, machineCode, StringComparison.OrdinalIgnoreCase))
                { error = "jeton d'un autre ordinateur"; return null; }
                // After the case-insensitive machine check, the nonce is compared only when one is
                // expected. Live replies pass the request nonce, while tokens re-read from disk
                // pass null because the original nonce is no longer known.
                if (expectedNonce != null && t.Nonce != expectedNonce)
                { error = "reponse rejouee"; return null; }
                // Reaching here means the signature, the machine code and, if requested, the nonce
                // all matched.
                return t;
            }
            catch (Exception e) { error = e.Message; return null; }
        }

        /// <summary>
        /// Returns an empty string for missing keys, so callers can test .Length without null
        /// checks.
        /// </summary>
        private static string Get(Dictionary<string, string> d, string k) { string v; return d.TryGetValue(k, out v) ? v : ""; }

        private static DateTime FromUnix(string s)
        {
            // Empty or non-numeric input yields DateTime.MinValue instead of throwing.
            long u; if (!long.TryParse(s, out u)) return DateTime.MinValue;
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(u);
        }

        private static string NewNonce()
        {
            // Twelve random bytes become 24 uppercase hex characters once BitConverter's dashes
            // are removed.
            byte[] b = new byte[12];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return BitConverter.ToString(b).Replace("-", "");
        }

        // Liste ORDONNÉE des bases à essayer (fallback www./sans-www)
        private static List<string> Bases()
        {
            // The list always starts with ServerUrl, so Call tries at least one base.
            List<string> l = new List<string>();
            // ServerUrl is read once here, so the main entry and its alternative come from the
            // same value.
            string main = ServerUrl;
            l.Add(main);
            // With an override set, only that single URL is tried.
            if (string.IsNullOrEmpty(ServerOverride))
            {
                try
                {
                    Uri u = new Uri(main);
                    if (u.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
                        l.Add(u.Scheme + "://" + u.Host.Substring(4) + (u.IsDefaultPort ? "" : ":" + u.Port));
                    else
                        l.Add(u.Scheme + "://www." + u.Host + (u.IsDefaultPort ? "" : ":" + u.Port));
                }
                catch { }
            }
            return l;
        }

        // ═══ Appel réseau (génère les identifiants + le nonce anti-rejeu) + fallback ═══
        public static ServerReply Call(string action, string licenseKey, string priorToken)
        {
            // Same as the four-argument form with no contact details sent.
            return Call(action, licenseKey, priorToken, null);
        }

        public static ServerReply Call(string action, string licenseKey, string priorToken, LicenseContact contact)
        {
            // The in-flight counter is raised for the whole call, and the finally block lowers it
            // again even if an exception escapes.
            Interlocked.Increment(ref _callsInFlight);
            try {
            ServerReply lastReach = null;
            // Bases are tried in order, and the loop stops at the first one that produced an HTTP
            // response.
            foreach (string baseUrl in Bases())
            {
                ServerReply r = CallAt(baseUrl, action, licenseKey, priorToken, contact);
                // Reached is set by any HTTP answer, including error statuses, so a 4xx or 5xx
                // reply does not trigger the fallback.
                if (r.Reached) return r; // le serveur a répondu → pas de fallback
                lastReach = r;
            }
            // Bases always holds at least one entry, so this is the failure reply from the last
            // base tried.
            return lastReach;
            } finally { Interlocked.Decrement(ref _callsInFlight); }
        }

        private static ServerReply CallAt(string baseUrl, string action, string licenseKey, string priorToken, LicenseContact contact)
        {
            // CallAt reports every outcome through R and catches its own exceptions, so Call
            // always gets a reply object back.
            ServerReply R = new ServerReply();
            try
            {
                // TLS 1.2 is ORed into the process-wide protocol setting, which leaves any
                // protocols already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                // The machine code is captured once, so the value sent is the same one VerifyToken
                // checks the reply against.
                string machineCode = MachineIdentity.Code();
                // Each attempt, and so each base URL, gets its own nonce, so a token issued for
                // one request cannot satisfy another.
                string nonce = NewNonce();
                StringBuilder js = new StringBuilder();
                js.Append("{");
                // Optional fields are written only when present, each with a trailing comma; the
                // nonce is written last and closes the object.
                if (!string.IsNullOrEmpty(licenseKey))
                    js.Append("\"licenseKey\":\"").Append(J(licenseKey.Trim())).Append("\",");
                if (!string.IsNullOrEmpty(priorToken))
                    js.Append("\"token\":\"").Append(J(priorToken)).Append("\",");
                // Every string value passes through J, so a quote or backslash in a name cannot
                // break the JSON.
                js.Append("\"machineCode\":\"").Append(J(machineCode)).Append("\",");
                js.Append("\"machineName\":\"").Append(J(MachineIdentity.ComputerName())).Append("\",");
                js.Append("\"userName\":\"").Append(J(MachineIdentity.UserName())).Append("\",");
                js.Append("\"osVersion\":\"").Append(J(OsDescription())).Append("\",");
                js.Append("\"appVersion\":\"").Append(J(AppVersion())).Append("\",");
                if (contact != null)
                    js.Append("\"contactFirst\":\"").Append(J(contact.First)).Append("\",\"contactLast\":\"").Append(J(contact.Last))
                      .Append("\",\"contactCompany\":\"").Append(J(contact.Company)).Append("\",\"contactEmail\":\"").Append(J(contact.Email))
                      .Append("\",\"contactPhone\":\"").Append(J(contact.Phone)).Append("\",");
                // The nonce skips J because it is plain hex.
                js.Append("\"nonce\":\"").Append(nonce).Append("\"}");

                byte[] body = Encoding.UTF8.GetBytes(js.ToString());
                // The action is placed into the query string as given.
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(baseUrl + "/api.php?action=" + action);
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                // Each attempt waits up to 9 seconds for the request and response, and 9 seconds
                // per stream read or write, so an offline Call over two bases can take about twice
                // that.
                req.Timeout = 9000;
                req.ReadWriteTimeout = 9000;
                req.UserAgent = "DiskClonerES/" + AppVersion();
                req.ContentLength = body.Length;
                // ContentLength is set before the body is written in one piece.
                using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);

                string resp;
                try
                {
                    // A success status lands here; the body is read under the size cap and the
                    // status is kept.
                    using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                    using (StreamReader sr = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
                    { resp = ReadLimited(sr); R.Http = (int)res.StatusCode; }
                }
                catch (WebException wex)
                {
                    // A WebException that carries a response is an HTTP error status whose body
                    // may still hold a token or a message. Without a response (name lookup,
                    // connect, timeout), Reached stays false and Call moves on to the next base.
                    HttpWebResponse hr = wex.Response as HttpWebResponse;
                    if (hr == null) { R.Error = "Serveur injoignable (" + wex.Status + ")."; return R; }
                    R.Http = (int)hr.StatusCode;
                    using (StreamReader sr = new StreamReader(hr.GetResponseStream(), Encoding.UTF8)) resp = ReadLimited(sr);
                }
                // Only set once a body has been read, which is why an oversize body thrown from
                // ReadLimited ends up as unreachable.
                R.Reached = true;

                Dictionary<string, string> d = MiniJson.ParseFlat(resp);
                string rtok = Get(d, "token");
                // Without a token, the server's "message" becomes the error; if that is empty too,
                // a generic text with the HTTP status is used.
                if (rtok.Length == 0) { R.Error = Get(d, "message"); if (R.Error.Length == 0) R.Error = "Réponse du serveur sans jeton (HTTP " + R.Http + ")."; return R; }
                string err;
                // This request's nonce and machine code are passed, so a replayed or foreign token
                // is rejected here.
                R.Token = VerifyToken(rtok, nonce, machineCode, out err);
                // The raw string is stored even if verification failed, but ApplyReply uses it
                // only when Token is non-null.
                R.RawToken = rtok;
                if (R.Token == null) R.Error = "Réponse du serveur refusée (" + err + ").";
            }
            catch (Exception e) { R.Error = "Serveur injoignable : " + e.Message; }
            return R;
        }

        /// <summary>
        /// Reads in 4096-char chunks and throws once more than 65536 characters have built up. The
        /// IOException is not a WebException, so CallAt's outer catch turns it into an unreachable
        /// reply.
        /// </summary>
        private static string ReadLimited(StreamReader sr)
        {
            char[] buf = new char[4096];
            StringBuilder sb = new StringBuilder();
            int n;
            while ((n = sr.Read(buf, 0, buf.Length)) > 0) { sb.Append(buf, 0, n); if (sb.Length > 65536) throw new IOException("reponse trop grande"); }
            return sb.ToString();
        }

        /// <summary>
        /// Escapes quotes and backslashes, and replaces control characters below 0x20 with a space;
        /// a"b\ becomes a\"b\\, a tab becomes a space, and null becomes an empty string.
        /// </summary>
        private static string J(string s)
        {
            StringBuilder b = new StringBuilder();
            foreach (char c in s ?? "")
            {
                if (c == '"') b.Append("\\\"");
                else if (c == '\\') b.Append("\\\\");
                else if (c < 0x20) b.Append(' ');
                else b.Append(c);
            }
            return b.ToString();
        }

        /// <summary>
        /// Reads the 64-bit registry view, so 32-bit and 64-bit processes see the same key; if the
        /// key cannot be opened, the catch returns Environment.OSVersion.
        /// </summary>
        private static string OsDescription()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    string pn = Convert.ToString(k.GetValue("ProductName")) ?? "Windows";
                    // A missing or non-numeric build leaves build at 0.
                    int build; int.TryParse(Convert.ToString(k.GetValue("CurrentBuildNumber")), out build);
                    // Windows 11 still reports "Windows 10" in ProductName, so builds from 22000
                    // up are renamed; "Windows 10 Pro" at build 22631 becomes "Windows 11 Pro
                    // (build 22631)".
                    if (build >= 22000) pn = pn.Replace("Windows 10", "Windows 11");
                    return pn + " (build " + build + ")" + (StartupTrace.IsWinPE ? " - WinPE" : "");
                }
            }
            catch { return Environment.OSVersion.VersionString; }
        }

        internal static string AppVersion()
        {
            // Gives the four-part assembly version, or "0" if it cannot be read; it is also used
            // in the User-Agent.
            try { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
            catch { return "0"; }
        }

        // ═══ État en ligne protégé sur la machine (DataDir) ═══
        private static string StatePath { get { return Path.Combine(LicenseStorage.DataDir, "online.dat"); } }

        /// <summary>
        /// E and D wrap values in base64 of UTF-8, so text containing '=' or newlines cannot break
        /// the key=value line format. D returns an empty string for undecodable input.
        /// </summary>
        private static string E(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? "")); }
        private static string D(string s) { try { return Encoding.UTF8.GetString(Convert.FromBase64String(s)); } catch { return ""; } }

        /// <summary>
        /// Returns a fresh default state when the file is absent or unreadable, otherwise fills it
        /// from protected key=value lines.
        /// </summary>
        internal static OnlineState LoadState()
        {
            lock (Gate)
            {
                OnlineState s = new OnlineState();
                try
                {
                    if (!File.Exists(StatePath)) return s;
                    // LicenseStorage.Unprotect reverses the Protect call made in SaveState.
                    string txt = Encoding.UTF8.GetString(LicenseStorage.Unprotect(File.ReadAllBytes(StatePath)));
                    foreach (string line in txt.Split('\n'))
                    {
                        // The split is at the first '=', so base64 padding inside a value stays
                        // intact; lines without '=' or with an empty key are skipped.
                        int i = line.IndexOf('='); if (i <= 0) continue;
                        // Trim drops stray '\r' or spaces around the value.
                        string k = line.Substring(0, i), v = line.Substring(i + 1).Trim();
                        // Unknown keys are ignored, and a number that fails to parse leaves that
                        // field at its default.
                        switch (k)
                        {
                            case "tok": s.Token = D(v); break;
                            case "kid": s.KeyId = D(v); break;
                            case "msg": s.BlockMessage = D(v); break;
                            case "blk": s.Blocked = v == "1"; break;
                            case "ok": { long t; if (long.TryParse(v, out t)) s.LastOkTicks = t; } break;
                            case "try": { long t; if (long.TryParse(v, out t)) s.LastTryTicks = t; } break;
                            case "mig": { long t; if (long.TryParse(v, out t)) s.MigrationStartTicks = t; } break;
                            // Same 1–1440 minute range that VerifyToken enforces on the token.
                            case "ni": { long t; if (long.TryParse(v, out t) && t >= 1 && t <= 1440) s.NextCheckMinutes = (int)t; } break;
                            case "co": s.Company = D(v); break;
                            case "ph": s.Phone = D(v); break;
                            case "em": s.Email = D(v); break;
                            case "site": s.Site = D(v); break;
                            case "seats": s.Seats = D(v); break;
                            case "type": s.Type = D(v); break;
                            case "res": s.LastResult = D(v); break;
                            case "cf": s.CFirst = D(v); break;       // coordonnées du bénéficiaire (pré-remplissage)
                            case "cl": s.CLast = D(v); break;
                            case "cc": s.CCompany = D(v); break;
                            case "ce": s.CEmail = D(v); break;
                            case "cp": s.CPhone = D(v); break;
                            case "tf": s.TFirst = D(v); break;       // nom du technicien
                            case "tl": s.TLast = D(v); break;
                        }
                    }
                }
                catch { }
                // An exception partway through the file returns whatever fields were parsed before
                // it.
                return s;
            }
        }

        /// <summary>
        /// Writes every field each time, so callers load, modify and save the whole state. The lock
        /// covers only this call, so two separate load/save sequences can overwrite each other's
        /// changes.
        /// </summary>
        internal static void SaveState(OnlineState st)
        {
            lock (Gate)
            {
                try
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("tok=").Append(E(st.Token)).Append('\n')
                      .Append("kid=").Append(E(st.KeyId)).Append('\n')
                      .Append("msg=").Append(E(st.BlockMessage)).Append('\n');
                    sb.Append("co=").Append(E(st.Company)).Append('\n')
                      .Append("ph=").Append(E(st.Phone)).Append('\n')
                      .Append("em=").Append(E(st.Email)).Append('\n')
                      .Append("site=").Append(E(st.Site)).Append('\n');
                    sb.Append("seats=").Append(E(st.Seats)).Append('\n')
                      .Append("type=").Append(E(st.Type)).Append('\n')
                      .Append("res=").Append(E(st.LastResult)).Append('\n');
                    sb.Append("blk=").Append(st.Blocked ? "1" : "0").Append('\n')
                      .Append("ok=").Append(st.LastOkTicks).Append('\n')
                      .Append("try=").Append(st.LastTryTicks).Append('\n');
                    sb.Append("cf=").Append(E(st.CFirst)).Append('\n')
                      .Append("cl=").Append(E(st.CLast)).Append('\n')
                      .Append("cc=").Append(E(st.CCompany)).Append('\n')
                      .Append("ce=").Append(E(st.CEmail)).Append('\n')
                      .Append("cp=").Append(E(st.CPhone)).Append('\n');
                    sb.Append("tf=").Append(E(st.TFirst)).Append('\n')
                      .Append("tl=").Append(E(st.TLast)).Append('\n');
                    // Tick counts and the interval are written as plain numbers, matching
                    // LoadState's long parsing.
                    sb.Append("mig=").Append(st.MigrationStartTicks).Append('\n')
                      .Append("ni=").Append(st.NextCheckMinutes).Append('\n');
                    // The data directory is created first, since the state may be the first file
                    // written there.
                    Directory.CreateDirectory(Path.GetDirectoryName(StatePath));
                    // Any write failure is swallowed, which leaves the previous file, if there was
                    // one, in place.
                    File.WriteAllBytes(StatePath, LicenseStorage.Protect(Encoding.UTF8.GetBytes(sb.ToString())));
                }
                catch { }
            }
        }

        /// <summary>Efface le cache en ligne, puis CONSERVE les coordonnées du bénéficiaire
        /// (pré-remplissage du formulaire à chaque réactivation).</summary>
        public static void ClearState()
        {
            // Holds the lock across the read, delete and rewrite so no other state write can land
            // in between.
            lock (Gate)
            {
                try
                {
                    // The old state is read before deletion so the contact fields can be carried
                    // over.
                    OnlineState prev = LoadState();
                    if (File.Exists(StatePath)) File.Delete(StatePath);
                    // The file is rewritten only if a contact field is non-empty; with only an
                    // email stored, the new file holds that email and defaults for everything
                    // else.
                    if (prev.CFirst.Length + prev.CLast.Length + prev.CEmail.Length + prev.CPhone.Length + prev.CCompany.Length > 0)
                        SaveState(new OnlineState
                        {
                            CFirst = prev.CFirst, CLast = prev.CLast, CCompany = prev.CCompany,
                            CEmail = prev.CEmail, CPhone = prev.CPhone
                        });
                }
                catch { }
            }
        }

        /// <summary>Coordonnées du bénéficiaire mémorisées (formulaire d'activation).</summary>
        public static LicenseContact GetContact()
        {
            // A missing state file gives a contact built from OnlineState's default values.
            OnlineState st = LoadState();
            return new LicenseContact
            {
                First = st.CFirst, Last = st.CLast, Company = st.CCompany,
                Email = st.CEmail, Phone = st.CPhone
            };
        }

        /// <summary>Prénom du technicien mémorisé avec la licence en ligne ; vide si la
        /// licence est bloquée. Le nom de famille sort par out.</summary>
        public static string TechFirstName(out string last)
        {
            // The last name is returned even when blocked; only the first name is blanked.
            OnlineState st = LoadState();
            last = st.TLast;
            return st.Blocked ? "" : st.TFirst;
        }

        /// <summary>Envoie au serveur les coordonnées du bénéficiaire d'une licence ACTIVE
        /// et les mémorise localement. Renvoie null si appliqué, message sinon.</summary>
        public static string UpdateContactOnline(LicenseContact c)
        {
            if (c == null) return "Coordonnees manquantes.";
            OnlineState st = LoadState();
            // A stored token is required because the contact update is sent as a "check" carrying
            // that token.
            if (st.Token.Length == 0) return "Aucune licence en ligne active sur ce PC : activez d'abord une licence.";
            // The stored token goes out together with the new contact details.
            ServerReply rr = OnlineLicense.Call("check", null, st.Token, c);
            // Separates a server that answered unusably from one that could not be reached.
            if (rr.Token == null)
                return rr.Reached ? "Le serveur de licences a renvoye une reponse inattendue. Reessayez dans un instant."
                                  : "Impossible de joindre le serveur de licences. Verifiez la connexion Internet, puis reessayez.";
            // SaveContact runs after ApplyReply, so the contact is kept even if the reply cleared
            // the state.
            OnlineLicense.ApplyReply(rr, "check"); OnlineLicense.SaveContact(c);
            // The contact is already saved locally at this point, even when the server refused the
            // license.
            if (!rr.Token.Ok) return rr.Token.Message.Length > 0 ? rr.Token.Message : "La licence a ete refusee par le serveur.";
            return null;
        }

        /// <summary>Mémorise les coordonnées du bénéficiaire pour pré-remplir le
        /// formulaire de réactivation.</summary>
        public static void SaveContact(LicenseContact c)
        {
            // A null contact leaves the stored state untouched.
            if (c == null) return;
            OnlineState st = LoadState();
            st.CFirst = c.First; st.CLast = c.Last; st.CCompany = c.Company; st.CEmail = c.Email; st.CPhone = c.Phone;
            SaveState(st);
        }

        // ═══ Application d'une réponse serveur + porte de validation ═══
        internal static void ApplyReply(ServerReply reply, string source)
        {
            // Loads a fresh copy so that changes made since any earlier load are kept.
            OnlineState st = LoadState();
            // Every reply, including failures, updates the last-attempt time.
            st.LastTryTicks = DateTime.UtcNow.Ticks; // horodate des essais
            if (reply.Token == null)
            {
                // serveur injoignable → on garde l'ancien état, on note pourquoi
                st.LastResult = reply.Reached ? "Réponse du serveur inutilisable : " + reply.Error : "Hors ligne : " + reply.Error;
                SaveState(st);
                return;
            }

            OnlineToken t = reply.Token;
            // Publisher contact fields and the check interval are taken from any verified token,
            // whether or not it is Ok.
            st.Company = t.Company; st.Phone = t.Phone; st.Email = t.Email; st.Site = t.Site;
            st.NextCheckMinutes = t.NextCheckMinutes;

            // These statuses discard the loaded st without saving it, so this attempt's timestamps
            // are not kept.
            if (t.Status == "released" || t.Status == "not_activated")
            {
                // Licence libérée ou jamais activée côté serveur : on efface
                // activation + cache ; le prochain démarrage redemande un code valide.
                LicenseStorage.ClearActivation();
                // ClearState removes the cached token but keeps the beneficiary contact for the
                // next activation form.
                OnlineLicense.ClearState();
                return;
            }
            else if (t.Ok)
            {
                // The raw signed token is stored so ApplyGate can re-verify it offline; a success
                // also clears any earlier block.
                st.Token = reply.RawToken; st.KeyId = t.KeyId; st.Blocked = false; st.BlockMessage = "";
                st.Seats = t.Seats; st.Type = t.Type;
                st.LastOkTicks = DateTime.UtcNow.Ticks;
                st.TFirst = t.TechFirst; st.TLast = t.TechLast;
                st.LastResult = "Licence vérifiée par le serveur";
                // The state is saved before ApplyServerExpiry rewrites the local activation's
                // expiry.
                SaveState(st);
                // échéance décidée par le serveur → appliquée ici
                ApplyServerExpiry(t);
            }
            else
            {
                // A refusal keeps any token already stored and sets Blocked, which ApplyGate turns
                // into an invalid result.
                if (t.KeyId.Length > 0) st.KeyId = t.KeyId;
                // Si aucun jeton n'est encore stocké, on mémorise celui du refus.
                if (st.Token.Length == 0 && reply.RawToken.Length > 0) st.Token = reply.RawToken;
                st.Blocked = true; st.BlockMessage = t.Message;
                st.LastResult = "Refusée par le serveur (" + t.Status + ")";
                SaveState(st);
            }
        }

        /// <summary>Lit l'échéance du jeton (sans échéance = permanente, 31/12/2099).</summary>
        internal static bool ParseExpiry(OnlineToken t, out DateTime exp, out bool precise)
        {
            // Precise is true only when the token says so and actually carries an expiry string.
            precise = t.Precise && !string.IsNullOrEmpty(t.Expires);
            // An empty expiry means permanent and is reported as a fixed far-future date, and
            // parsing succeeds. A non-empty string that fails to parse returns false.
            if (string.IsNullOrEmpty(t.Expires)) { exp = new DateTime(2099, 12, 31); return true; }
            return DateTime.TryParse(t.Expires, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out exp);
        }

        /// <summary>Applique l'échéance décidée par le SERVEUR (prolongation ou passage
        /// permanent) à l'activation locale.</summary>
        private static void ApplyServerExpiry(OnlineToken t)
        {
            try
            {
                // The activation is rewritten only when the expiry, precision or key id differs,
                // and its BoundToMachine flag is preserved. An unparsable expiry leaves it as is.
                LicenseCore.LicenseInfo cur = LicenseStorage.LoadAndValidateRaw();
                DateTime exp; bool precise;
                if (!ParseExpiry(t, out exp, out precise)) return;
                if (cur.ExpiryDate != exp || cur.Precise != precise || cur.KeyId != t.KeyId)
                    LicenseStorage.SaveActivation(exp, precise, t.KeyId, cur.BoundToMachine);
            }
            catch { }
        }

        /// <summary>Porte finale appliquée par LicenseStorage après la validation locale :
        /// bloque si le serveur a dit « invalide », plafonne l'échéance au jeton et exige
        /// une revérification en ligne une fois le jeton échu.</summary>
        internal static void ApplyGate(LicenseCore.LicenseInfo result, DateTime nowLocalEffective)
        {
            // Only a result that is already valid can be downgraded; this gate never turns an
            // invalid result into a valid one.
            if (!result.IsValid) return;
            // On WinPE the local result stands with no online checks at all.
            if (IsRealWinPE()) return; // WinPE = mode sans licence en ligne
            OnlineState st = LoadState();
            // The effective local time is converted to UTC and shifted by TestSkew for the
            // comparisons below.
            DateTime now = nowLocalEffective.ToUniversalTime() + TestSkew;

            // Blocage explicite confirmé par le serveur : l'outil s'arrête clairement.
            if (st.Blocked)
            {
                // A server-confirmed block overrides local validity, showing the server's message
                // when there is one.
                result.IsValid = false; result.Reason = "blocked";
                result.Error = st.BlockMessage.Length > 0
                    ? st.BlockMessage
                    : "Cette licence n'est pas valide.";
                return;
            }

            // With a stored token, its checks decide the outcome and the migration window below is
            // never used.
            if (st.Token.Length > 0)
            {
                string err;
                // Null nonce, because the stored token's request nonce is unknown; the machine
                // code is still checked, so a state file copied from another PC fails.
                OnlineToken t = VerifyToken(st.Token, null,
                    MachineIdentity.Code(), out err);
                if (t == null)
                {
                    // Jeton altéré ou d'une autre machine : ré-activation requise.
                    result.IsValid = false; result.Reason = "reactivate";
                    result.Error = "Le fichier de licence en ligne est invalide. Réactivez votre licence (connexion Internet requise).";
                    return;
                }
                else if (t.Ok)
                {
                    // La clé locale doit être celle confirmée par le jeton signé.
                    if (t.KeyId.Length > 0)
                    {
                        // The comparison is case-insensitive, and a null local key id is treated
                        // as empty.
                        if (!string.Equals(result.KeyId ?? "", t.KeyId, StringComparison.OrdinalIgnoreCase))
                        {
                            result.IsValid = false; result.Reason = "reactivate";
                            result.Error = "Le fichier de licence ne correspond pas à la vérification en ligne. Réactivez votre licence (connexion Internet requise).";
                            return;
                        }
                    }
                    DateTime tokExp; bool tokPre;
                    // A token expiry earlier than the local one lowers it, so a local permanent
                    // activation with a one-year token expiry ends at the token's date.
                    if (ParseExpiry(t, out tokExp, out tokPre))
                    {
                        // L'échéance du jeton plafonne l'échéance locale.
                        if (result.ExpiryDate > tokExp)
                        {
                            result.ExpiryDate = tokExp; result.Precise = tokPre;
                            // Expiry is tested only after capping, using the token's date and
                            // precision.
                            if (LicenseStorage.IsExpiredNow(tokExp, tokPre))
                            {
                                result.IsValid = false; result.Reason = "expired";
                                result.Error = "Licence expirée le " + tokExp.ToString(tokPre ? "dd/MM/yyyy HH:mm" : "dd/MM/yyyy") + ".";
                                return;
                            }
                        }
                    }
                }
                // Only Ok tokens lapse here; a token that is not Ok and not blocked leaves the
                // result unchanged.
                if (t.Ok && now > t.ValidUntilUtc)
                {
                    // Jeton échu : une revérification en ligne est requise.
                    result.IsValid = false; result.Reason = "offline";
                    // The issue-to-valid-until span sets the wording; a 7-day window reads "7
                    // jours", and a window under a day gets the plain connection message.
                    TimeSpan span = t.ValidUntilUtc - t.IssuedUtc;
                    result.Error = span.TotalDays >= 1
                        ? "Disk Cloner n'a pas pu vérifier votre licence en ligne depuis " + SpanText(span) + ". Connectez cet ordinateur à Internet : la vérification reprend automatiquement."
                        : "Disk Cloner n'a pas pu vérifier votre licence en ligne. Une connexion Internet est requise pour l'utiliser : connectez cet ordinateur, la vérification reprend automatiquement.";
                }
                // With a token present, the migration window below is never consulted.
                return;
            }

            // Pas encore de jeton : fenêtre de migration de 7 jours. La date d'origine est
            // conservée dans l'état local et dans le registre (HKLM) ; la plus ancienne fait foi.
            long registryTick = ReadMigRegistry();
            // Uses the earlier of the two starts when both exist, otherwise whichever is non-zero,
            // so deleting the state file does not restart the window.
            long effTick = st.MigrationStartTicks != 0 && registryTick != 0
                ? Math.Min(st.MigrationStartTicks, registryTick)
                : st.MigrationStartTicks != 0 ? st.MigrationStartTicks : registryTick;
            // The first time, the window starts at the real UTC time, without TestSkew.
            if (effTick == 0) { DateTime now0 = DateTime.UtcNow; effTick = now0.Ticks; }
            // Both copies are brought back to the effective start, so each later call sees the
            // same value in both places.
            if (st.MigrationStartTicks != effTick) { st.MigrationStartTicks = effTick; SaveState(st); }
            if (registryTick != effTick) WriteMigRegistry(effTick); // réécrit toujours la date d'origine
            // Compared with the skewed now, so a start seven days back with any extra time makes
            // the result invalid.
            if (now > new DateTime(effTick, DateTimeKind.Utc).AddDays(7))
            {
                result.IsValid = false; result.Reason = "reactivate";
                result.Error = "Cette licence doit être vérifiée en ligne une fois. Connectez cet ordinateur à Internet : la migration est automatique.";
            }
        }

        /// <summary>
        /// Returns the stored tick count, or 0 when the test flag is set, the key or value is
        /// missing, or the value is not a positive number.
        /// </summary>
        private static long ReadMigRegistry()
        {
            if (MigRegistryDisabled) return 0;
            try
            {
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                    .OpenSubKey("SOFTWARE\\DiskClonerES"))
                { long v; return k != null && long.TryParse(Convert.ToString(k.GetValue("Mg")), out v) && v > 0 ? v : 0; }
            }
            catch { return 0; }
        }
        /// <summary>
        /// When set, both registry read and write do nothing, and the read reports 0.
        /// </summary>
        internal static bool MigRegistryDisabled; // TEST uniquement : ne touche pas au tampon HKLM du poste
        /// <summary>
        /// Creates the key if needed and stores ticks as a string; any failure is swallowed, so the
        /// state file remains the only copy.
        /// </summary>
        private static void WriteMigRegistry(long ticks)
        {
            if (MigRegistryDisabled) return;
            try
            {
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                    .CreateSubKey("SOFTWARE\\DiskClonerES")) k.SetValue("Mg", ticks.ToString());
            }
            catch { }
        }

        /// <summary>
        /// Rounds to whole days from one day up, otherwise to minutes with a minimum of 1.
        /// Thirty-six hours is 1.5 days and rounds to "2 jours"; 20 seconds gives "1 minute".
        /// </summary>
        private static string SpanText(TimeSpan s) { if (s.TotalDays >= 1) { int d = (int)Math.Round(s.TotalDays); return d + " jour" + (d > 1 ? "s" : ""); } int m = Math.Max(1, (int)Math.Round(s.TotalMinutes)); return m + " minute" + (m > 1 ? "s" : ""); }

        /// <summary>Message d'échéance en mode hors ligne (écran de licence).</summary>
        public static string OfflineText()
        {
            // Any failure, or nothing to report, ends in an empty string.
            try
            {
                OnlineState st = LoadState();
                if (st.Token.Length > 0)
                {
                    string err; OnlineToken t = VerifyToken(st.Token, null, MachineIdentity.Code(), out err);
                    // A stored token that no longer verifies shows nothing here.
                    if (t == null) return "";
                    TimeSpan span = t.ValidUntilUtc - t.IssuedUtc;
                    if (span.TotalDays >= 1)
                    {
                        // Remaining days are rounded up and never negative; 2.1 days left shows 3.
                        int d = Math.Max(0, (int)Math.Ceiling((t.ValidUntilUtc - (DateTime.UtcNow + TestSkew)).TotalDays));
                        return "Fonctionnement hors ligne possible encore " + d + " jour" + (d > 1 ? "s" : "") + ".";
                    }
                    // Tokens valid for under a day get the check interval instead of a day count.
                    return "Connexion Internet requise : la licence est vérifiée toutes les " + t.NextCheckMinutes + " minutes.";
                }
                else if (st.MigrationStartTicks != 0)
                {
                    DateTime start = new DateTime(st.MigrationStartTicks, DateTimeKind.Utc);
                    // Days left in the migration window, rounded up and clamped at 0.
                    int left = (int)Math.Max(0, Math.Ceiling((start.AddDays(7) - (DateTime.UtcNow + TestSkew)).TotalDays));
                    return "Vérification en ligne à faire dans " + left + " jour" + (left > 1 ? "s" : "") + ".";
                }
            }
            catch { }
            return "";
        }

        // Jours restants hors ligne (jeton signé ou fenêtre de migration), lus dans l'état
        // local ; -1 = rien à afficher.
        public static int OfflineDaysLeft()
        {
            // -1 means no token and no migration window, or a stored token that failed
            // verification.
            try
            {
                OnlineState st = LoadState();
                if (st.Token.Length > 0)
                {
                    string err; OnlineToken t = VerifyToken(st.Token, null, MachineIdentity.Code(), out err);
                    if (t == null) return -1;
                    // Rounded up with the test skew applied, and never below 0.
                    return Math.Max(0, (int)Math.Ceiling((t.ValidUntilUtc - (DateTime.UtcNow + TestSkew)).TotalDays));
                }
                if (st.MigrationStartTicks != 0)
                    return Math.Max(0, (int)Math.Ceiling((new DateTime(st.MigrationStartTicks, DateTimeKind.Utc)
                        .AddDays(7) - DateTime.UtcNow).TotalDays));
            }
            catch { }
            return -1;
        }

        /// <summary>Notifie l'UI quand le statut serveur change (blocage/déblocage).</summary>
        public static event Action StateChanged;

        /// <summary>Démarre la revérification périodique en arrière-plan.</summary>
        public static void Start()
        {
            // Does nothing on WinPE or when a worker already exists; it is not guarded against two
            // threads calling it at once.
            if (IsRealWinPE() || _worker != null) return;
            _worker = new Thread(() =>
            {
                // Premier passage après 8 s (ou plus tôt sur RequestCheckSoon), puis
                // cadence dictée par le serveur (ni), au minimum 5 min.
                if (_wake.WaitOne(8000)) _wake.Reset();
                while (!_stop)
                {
                    // Exceptions are swallowed so one failed check cannot end the thread.
                    try { CheckNow(); } catch { }
                    int ni = 15;
                    // The server interval, with a floor of 5 minutes and 15 if the state cannot be
                    // read; a stored 1 becomes 5, and 1440 waits a full day.
                    try { ni = Math.Max(5, LoadState().NextCheckMinutes); } catch { }
                    // 1440 × 60 × 1000 = 86,400,000 ms, which still fits in an int.
                    if (_wake.WaitOne(ni * 60 * 1000)) _wake.Reset();
                }
            });
            // A background thread, so it does not keep the process alive at exit.
            _worker.IsBackground = true;
            _worker.Name = "ES-Licence";
            _worker.Start();
        }

        /// <summary>Demande de revérification dès maintenant dans la tâche de fond (écran d'activation).</summary>
        public static void RequestCheckSoon()
        {
            // Wakes the worker's current wait; if the worker is not waiting, the next wait returns
            // at once.
            try { _wake.Set(); } catch { }
        }

        // Vérifie la clé locale auprès du serveur ; renvoie la réponse (ou reply.Reached=false hors ligne)
        public static ServerReply CheckNow()
        {
            // Returned when there is nothing to check; Reached stays false.
            ServerReply none = new ServerReply { Error = "Aucune licence activée." };
            LicenseCore.LicenseInfo local = LicenseStorage.LoadAndValidateRaw();
            // Without a readable local activation there is no key to check, so the server is not
            // contacted.
            if (local.Reason == "missing" || local.Reason == "corrupt") return none;
            OnlineState before = LoadState();
            // Snapshot of the blocked flag, key id and validity, compared after the reply to
            // decide whether to raise StateChanged.
            string stateBefore = before.Blocked + "|" + before.KeyId + "|" + (local.IsValid ? "1" : "0");
            ServerReply r;
            // A stored token is rechecked as is; otherwise a 12-character key id is rebuilt into a
            // full key and sent as "activate".
            if (before.Token.Length > 0)
                r = Call("check", null, before.Token);
            else if (!string.IsNullOrEmpty(local.KeyId) && local.KeyId.Length == 12)
            {
                string key = LicenseCore.Reconstruct(local.KeyId, local.ExpiryDate, local.Precise, local.BoundToMachine);
                r = Call("activate", key, null);
            }
            else return none;
            // Even an unreachable reply goes through ApplyReply, so the attempt time and reason
            // are recorded.
            ApplyReply(r, "check");
            OnlineState after = LoadState();
            // The full validation after the reply is compared with the raw validity taken before
            // the call.
            LicenseCore.LicenseInfo validated = LicenseStorage.LoadAndValidate();
            if (stateBefore != after.Blocked + "|" + after.KeyId + "|" + (validated.IsValid ? "1" : "0"))
            {
                // The delegate is copied first, so an unsubscribe between the null test and the
                // call does no harm, and handler exceptions are swallowed. From Start's loop it
                // runs on the worker thread.
                Action handler = StateChanged;
                if (handler != null) { try { handler(); } catch { } }
            }
            return r;
        }

        /// <summary>Tente une activation à distance de ce PC (action « claim ») ; en cas
        /// de succès, enregistre l'activation et demande une revérification.</summary>
        public static bool TryClaim()
        {
            try
            {
                // Neither a key nor a token is sent; the request carries only the machine details
                // built in CallAt.
                ServerReply rr = OnlineLicense.Call("claim", null, null, null);
                if (rr.Token == null || !rr.Token.Ok) return false;
                DateTime exp; bool pre;
                // An unparsable expiry returns false before anything is saved.
                if (!ParseExpiry(rr.Token, out exp, out pre)) return false;
                // The activation is saved first, unbound to a machine, so ApplyServerExpiry inside
                // ApplyReply finds it and only rewrites what differs.
                LicenseStorage.SaveActivation(exp, pre, rr.Token.KeyId, false);
                OnlineLicense.ApplyReply(rr, "claim");
                // Logs the token's expiry text, or "jamais" when it has none.
                StartupTrace.Log("Licence activee A DISTANCE par BellaLix (expire " + (rr.Token.Expires.Length > 0 ? rr.Token.Expires : "jamais") + ")");
                // Wakes the worker so the new activation is rechecked without waiting out the
                // interval.
                OnlineLicense.RequestCheckSoon();
                return true;
            }
            catch { return false; }
        }

        /// <summary>Bouton « retirer cette licence de ce PC ». Renvoie null si réussi,
        /// message sinon.</summary>
        public static string ReleaseThisPc()
        {
            // Release is sent with the stored token, so a PC that was never verified online has
            // nothing to send.
            OnlineState st = LoadState();
            if (st.Token.Length == 0) return "Cette licence n'a pas encore été vérifiée en ligne : connectez l'ordinateur à Internet puis réessayez.";
            ServerReply r = OnlineLicense.Call("release", null, st.Token);
            // A server that answered unusably has its error shown; no answer at all gets a
            // connection message.
            if (r.Token == null) return r.Reached ? r.Error : "Impossible de joindre le serveur de licences. Vérifiez la connexion Internet.";
            // « released » (ou licence valide) : succès, l'activation locale est
            // effacée par ApplyReply ci-dessous.
            if (r.Token.Status != "released" && !r.Token.Ok) return r.Token.Message;
            // On "released", ApplyReply clears the activation and cache; an Ok reply is instead
            // recorded as a normal check.
            OnlineLicense.ApplyReply(r, "release");
            return null;
        }
    }
}
