/*
 * Sends HTTP/1.1 GET and HEAD requests over a raw TcpClient, wrapping https connections in a
 * BouncyCastle TLS 1.2–1.3 session. Get follows redirects by calling Once per hop. Once connects,
 * writes the request, parses the status line and headers, then copies the body either chunk by
 * chunk or by length. During the handshake the nested Auth class passes the server's chain to
 * Validate, and any error it returns aborts the connection. Trusted roots come from the embedded
 * PEM bundle, loaded once into the shared Roots dictionary, plus the machine Root store.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;
using Org.BouncyCastle.X509;

namespace ZenmeNex
{
    // Свой HTTP(S)-клиент: TLS 1.2/1.3 через BouncyCastle, чтобы работать и на Windows 7.
    // Корни для проверки берутся из встроенного cacert.pem и из хранилища машины.
    public static class Net
    {
        /// <summary>
        /// Status line and headers of the response that was read; the body goes to the caller's
        /// stream instead.
        /// </summary>
        public sealed class Response
        {
            public int Status;
            public string Reason;
            public Uri FinalUri;
            public string TlsInfo;          // «TLSv1.3, TLS_AES_256_GCM_SHA384»
            /// <summary>
            /// Header names compare case-insensitively, and a repeated header keeps its last value.
            /// </summary>
            public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        public const string UserAgent = "Mozilla/5.0 (Windows NT 6.1; Win64; x64) ZenmeNex/1.0";

        /// <summary>
        /// Lazy defers parsing the bundle to first use and, in its default thread-safe mode, runs
        /// LoadRoots once even when requests race.
        /// </summary>
        static readonly Lazy<Dictionary<string, X509Certificate2>> Roots = new Lazy<Dictionary<string, X509Certificate2>>(LoadRoots);

        /// <summary>
        /// Scans the PEM text marker by marker: 27 and 25 are the lengths of the BEGIN and END
        /// markers, so the Base64 body between them is cut out and stripped of line breaks. Blocks
        /// that fail to decode are skipped, and keying by thumbprint collapses duplicates.
        /// </summary>
        static Dictionary<string, X509Certificate2> LoadRoots()
        {
            var d = new Dictionary<string, X509Certificate2>(StringComparer.OrdinalIgnoreCase);
            using (var s = typeof(Net).Assembly.GetManifestResourceStream("cacert.pem"))
            using (var r = new StreamReader(s, Encoding.ASCII))
            {
                string all = r.ReadToEnd();
                int i = 0;
                while ((i = all.IndexOf("-----BEGIN CERTIFICATE-----", i, StringComparison.Ordinal)) >= 0)
                {
                    int j = all.IndexOf("-----END CERTIFICATE-----", i, StringComparison.Ordinal);
                    string b64 = all.Substring(i + 27, j - i - 27).Replace("\r", "").Replace("\n", "");
                    try
                    {
                        var c = new X509Certificate2(Convert.FromBase64String(b64));
                        d[c.Thumbprint] = c;
                    }
                    catch { }
                    i = j + 25;
                }
            }
            return d;
        }

        // -------- файлы --------
        public static Response Download(string url, string path, Action<long, long> progress, CancellationToken ct)
        {
            // File.Create truncates an existing file; a non-200 reply still returns its Response
            // but writes no body, leaving the file empty.
            using (var fs = File.Create(path)) return Get(url, fs, progress, ct);
        }
        public static string GetString(string url, CancellationToken ct)
        {
            using (var ms = new MemoryStream())
            {
                // Get has already followed redirects, so any status other than 200 here is final
                // and becomes an IOException.
                var r = Get(url, ms, null, ct);
                if (r.Status != 200) throw new IOException("HTTP " + r.Status);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// Each hop opens a fresh connection. A relative Location is resolved against the current
        /// URI, and the sink is truncated so nothing from an earlier hop stays in it, which needs a
        /// stream that supports SetLength. With the default of 10, ten redirects are followed and
        /// an eleventh throws.
        /// </summary>
        public static Response Get(string url, Stream sink, Action<long, long> progress, CancellationToken ct, int maxRedirects = 10)
        {
            var uri = new Uri(url);
            for (int hops = 0; ; hops++)
            {
                string loc;
                var resp = Once(uri, sink, progress, ct, headOnly: false, location: out loc);
                if (loc == null) { resp.FinalUri = uri; return resp; }
                if (hops >= maxRedirects) throw new IOException("слишком много перенаправлений");
                uri = new Uri(uri, loc);
                sink.SetLength(0);
            }
        }

        /// <summary>
        /// Makes a single request and follows no redirects: for a 3xx answer the Location is
        /// discarded and FinalUri stays the requested address.
        /// </summary>
        public static Response Head(string url, CancellationToken ct)
        {
            var uri = new Uri(url);
            string loc;
            var r = Once(uri, Stream.Null, null, ct, headOnly: true, location: out loc);
            r.FinalUri = uri;
            return r;
        }

        // -------- один запрос --------
        static Response Once(Uri uri, Stream sink, Action<long, long> progress, CancellationToken ct, bool headOnly, out string location)
        {
            location = null;
            // An explicit port wins; otherwise the port is 443 for https and 80 for any other
            // scheme.
            int port = uri.IsDefaultPort ? (uri.Scheme == "https" ? 443 : 80) : uri.Port;

            using (var tcp = new TcpClient())
            {
                var ar = tcp.BeginConnect(uri.DnsSafeHost, port, null, null);
                // Waits at most 20 seconds for the connect to finish.
                if (!ar.AsyncWaitHandle.WaitOne(20000)) throw new IOException("сервер " + uri.Host + " не отвечает");
                tcp.EndConnect(ar);
                // Later reads wait up to 60 seconds and writes up to 30.
                tcp.ReceiveTimeout = 60000;
                tcp.SendTimeout = 30000;

                Stream net = tcp.GetStream();
                TlsClientProtocol tls = null;
                ModernTlsClient client = null;

                if (uri.Scheme == "https")
                {
                    tls = new TlsClientProtocol(net);
                    client = new ModernTlsClient(uri.DnsSafeHost);
                    // Blocks until the handshake ends; certificate checking runs inside it through
                    // Auth, so a rejected chain throws here before any request is sent.
                    tls.Connect(client);
                    net = tls.Stream;
                }

                // Closing the TcpClient on cancellation makes a blocked read or write fail; the
                // registration is disposed when this block ends.
                using (ct.Register(() => { try { tcp.Close(); } catch { } }))
                {
                    string path = uri.PathAndQuery;
                    // Identity encoding keeps the body uncompressed, and Connection: close makes
                    // the server end the connection after the body, which CopyAll relies on when
                    // no length is given.
                    string req = (headOnly ? "HEAD " : "GET ") + path + " HTTP/1.1\r\n" +
                                 "Host: " + uri.Authority + "\r\n" +
                                 "User-Agent: " + Net.UserAgent + "\r\n" +
                                 "Accept: */*\r\n" +
                                 "Accept-Encoding: identity\r\n" +
                                 "Connection: close\r\n\r\n";
                    byte[] q = Encoding.ASCII.GetBytes(req);
                    net.Write(q, 0, q.Length);
                    net.Flush();

                    var resp = ReadHead(net);
                    // Info is filled in NotifyHandshakeComplete, so it is ready by this point.
                    if (client != null) resp.TlsInfo = client.Info;

                    string loc;
                    // A redirect returns before the body is read, and Get then opens a new
                    // connection to the target.
                    if (resp.Status >= 300 && resp.Status < 400 && resp.Headers.TryGetValue("Location", out loc))
                    {
                        location = loc;
                        return resp;
                    }
                    if (headOnly) return resp;

                    long total;
                    string cl;
                    // -1 marks an unknown length, used when the header is missing or is not a
                    // number.
                    total = resp.Headers.TryGetValue("Content-Length", out cl) && long.TryParse(cl, out var lv) ? lv : -1;
                    string te;
                    bool chunked = resp.Headers.TryGetValue("Transfer-Encoding", out te) && te.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0;
                    // Bodies with other statuses are read and thrown away, so the sink receives
                    // only 200 content.
                    Stream to = resp.Status == 200 ? sink : Stream.Null;

                    if (chunked) CopyChunked(net, to, progress, ct);
                    else CopyAll(net, to, total, progress, ct);

                    // аккуратное закрытие TLS
                    try { tls?.Close(); } catch { }
                    return resp;
                }
            }
        }

        // -------- чтение протокола --------
        static string ReadLine(Stream s)
        {
            // Reads one byte at a time up to LF, dropping CR and mapping each byte straight to a
            // char. End of stream throws only if nothing was read, so a final unterminated line is
            // still returned.
            var sb = new StringBuilder(); int b;
            while ((b = s.ReadByte()) >= 0) { if (b == '\n') break; if (b != '\r') sb.Append((char)b); }
            if (b < 0 && sb.Length == 0) throw new EndOfStreamException("соединение закрыто сервером");
            return sb.ToString();
        }
        static Response ReadHead(Stream s)
        {
            var r = new Response();
            string line = ReadLine(s);
            // Splits the status line into at most three parts: "HTTP/1.1 301 Moved Permanently"
            // gives status 301 and reason "Moved Permanently".
            var p = line.Split(new[] { ' ' }, 3);
            r.Status = int.Parse(p[1]);
            r.Reason = p.Length > 2 ? p[2] : "";
            string h;
            // Headers run until the empty line; lines with no colon, or with one at the very
            // start, are ignored.
            while ((h = ReadLine(s)).Length > 0)
            {
                int i = h.IndexOf(':');
                if (i > 0) r.Headers[h.Substring(0, i).Trim()] = h.Substring(i + 1).Trim();
            }
            return r;
        }
        static void CopyAll(Stream from, Stream to, long total, Action<long, long> progress, CancellationToken ct)
        {
            // With a known length, copying stops at that many bytes; with -1 it runs until the
            // server closes.
            byte[] buf = new byte[65536]; long done = 0; int n;
            // MinValue makes the first chunk report progress at once; after that, progress fires
            // only when more than 150 ms have passed, and once more at the end.
            DateTime t = DateTime.MinValue;
            while ((total < 0 || done < total) && (n = SafeRead(from, buf, buf.Length)) > 0)
            {
                ct.ThrowIfCancellationRequested();
                to.Write(buf, 0, n); done += n;
                if (progress != null && (DateTime.UtcNow - t).TotalMilliseconds > 150) { t = DateTime.UtcNow; progress(done, total); }
            }
            if (progress != null) progress(done, total);
            // A short body with a known length fails: a total of 1000 with the stream ending at
            // 600 throws.
            if (total > 0 && done < total) throw new IOException("загрузка оборвалась");
        }
        static void CopyChunked(Stream from, Stream to, Action<long, long> progress, CancellationToken ct)
        {
            byte[] buf = new byte[65536]; long done = 0;
            for (;;)
            {
                // Each chunk starts with a hex size line whose extensions after ';' are cut off,
                // so "1a;x" gives 26 bytes. Size 0 ends the body, and trailers are not read.
                string line = ReadLine(from);
                int sc = line.IndexOf(';');
                if (sc >= 0) line = line.Substring(0, sc);
                long len = Convert.ToInt64(line.Trim(), 16);
                if (len == 0) break;
                while (len > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    int n = SafeRead(from, buf, (int)Math.Min(buf.Length, len));
                    if (n <= 0) throw new IOException("загрузка оборвалась");
                    to.Write(buf, 0, n);
                    len -= n; done += n;
                }
                ReadLine(from); // CRLF
                // Total is passed as -1 because chunked bodies have no known length.
                if (progress != null) progress(done, -1);
            }
        }
        // Некоторые серверы не шлют close_notify; считаем это нормальным концом данных.
        static int SafeRead(Stream s, byte[] b, int c) { try { return s.Read(b, 0, c); } catch (TlsNoCloseNotifyException) { return 0; } }

        // =========================================================
        //  Проверка цепочки сертификатов и имени сервера
        // =========================================================
        public static string Validate(string host, List<X509Certificate2> certs)
        {
            // Returns null when the chain is accepted and otherwise a message for the user. Checks
            // run in order: leaf dates, then host name, then the chain. certs[0] is the server's
            // own certificate and must exist.
            var leaf = certs[0];
            if (DateTime.Now > leaf.NotAfter)
                return "срок сертификата сайта истёк " + leaf.NotAfter.ToString("dd.MM.yyyy") + " (или на компьютере неверная дата)";
            if (DateTime.Now < leaf.NotBefore)
                return "сертификат сайта ещё не начал действовать — проверьте дату на компьютере";
            if (!HostMatches(host, leaf))
                return "сертификат выдан другому сайту";

            // Строим цепочку сами. Корни берём из встроенного набора и из локальной машины.
            using (var ch = new X509Chain())
            {
                // Revocation status is not queried.
                ch.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                // Lets Build finish on a root the OS does not trust; whether that root is accepted
                // is decided after the loop.
                ch.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                // Server-sent intermediates and the embedded roots go into ExtraStore, so Build
                // can complete chains that the machine store alone could not.
                foreach (var c in certs.Skip(1)) ch.ChainPolicy.ExtraStore.Add(c);
                foreach (var c in Roots.Value.Values) ch.ChainPolicy.ExtraStore.Add(c);
                ch.Build(leaf);
                // The first status that is not skipped decides the error message.
                foreach (var st in ch.ChainStatus)
                {
                    if (st.Status == X509ChainStatusFlags.NoError) continue;
                    if (st.Status == X509ChainStatusFlags.UntrustedRoot) continue; // проверим вручную
                    if (st.Status == X509ChainStatusFlags.PartialChain) return "не удалось построить цепочку сертификатов";
                    return "цепочка сертификатов: " + st.StatusInformation.Trim();
                }
                // корень должен быть из нашего набора или локального
                var root = ch.ChainElements[ch.ChainElements.Count - 1].Certificate;
                if (!Roots.Value.ContainsKey(root.Thumbprint) && !InSystemRoot(root.Thumbprint))
                    return "корневой сертификат неизвестен: " + root.GetNameInfo(X509NameType.SimpleName, false);
            }
            return null;
        }

        /// <summary>
        /// Opens the machine Root store read-only; any failure counts as not found, and the store
        /// is closed in every case.
        /// </summary>
        static bool InSystemRoot(string thumb)
        {
            var st = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            try
            {
                st.Open(OpenFlags.ReadOnly);
                return st.Certificates.Find(X509FindType.FindByThumbprint, thumb, false).Count > 0;
            }
            catch { return false; }
            finally { st.Close(); }
        }

        static bool HostMatches(string host, X509Certificate2 c)
        {
            // Collects dNSName entries (GeneralName tag 2) from the subject alternative names; if
            // none are found or parsing fails, the DNS name from the subject is used instead.
            var names = new List<string>();
            try
            {
                var bc = new X509CertificateParser().ReadCertificate(c.RawData);
                var sans = bc.GetSubjectAlternativeNames();
                if (sans != null)
                    foreach (IList<object> n in sans)
                        if (n.Count >= 2 && Convert.ToInt32(n[0]) == 2) names.Add(n[1].ToString());
            }
            catch { }
            if (names.Count == 0) names.Add(c.GetNameInfo(X509NameType.DnsName, false));
            host = host.ToLowerInvariant();
            foreach (var nm in names)
            {
                var p = nm.ToLowerInvariant();
                if (p == host) return true;
                // A wildcard covers exactly one label. For "*.example.com" and host
                // "ab.example.com" the suffix matches and the first dot at 2 equals 14 - 13 + 1,
                // while "a.b.example.com" has its first dot at 1 instead of 3 and fails.
                if (p.StartsWith("*.") && host.EndsWith(p.Substring(1)) && host.IndexOf('.') == host.Length - p.Length + 1) return true;
            }
            return false;
        }

        // -------- TLS-клиент, начиная с 1.2 --------
        sealed class ModernTlsClient : DefaultTlsClient
        {
            /// <summary>
            /// Used both for SNI and for the name check in Validate.
            /// </summary>
            readonly string _host;
            /// <summary>
            /// Empty until the handshake completes; Once copies it into Response.TlsInfo.
            /// </summary>
            public string Info = "";
            public ModernTlsClient(string host) : base(new BcTlsCrypto(new SecureRandom())) { _host = host; }
            /// <summary>
            /// Offers TLS 1.3 down to 1.2 and no older versions.
            /// </summary>
            protected override ProtocolVersion[] GetSupportedVersions() { return ProtocolVersion.TLSv13.DownTo(ProtocolVersion.TLSv12); }
            protected override IList<ServerName> GetSniServerNames() { return new List<ServerName> { new ServerName(NameType.host_name, Encoding.ASCII.GetBytes(_host)) }; }
            public override TlsAuthentication GetAuthentication() { return new Auth(this); }
            public override void NotifyHandshakeComplete()
            {
                base.NotifyHandshakeComplete();
                var ctx = m_context;
                // Joins the negotiated version with the cipher suite name.
                Info = ctx.ServerVersion + ", " + CipherSuiteName(ctx.SecurityParameters.CipherSuite);
            }
            /// <summary>
            /// Finds the constant name by reflection over the int fields of CipherSuite; a value
            /// with no field is written as four hex digits after 0x, the way 255 would read 0x00FF.
            /// </summary>
            static string CipherSuiteName(int cs)
            {
                foreach (var f in typeof(Org.BouncyCastle.Tls.CipherSuite).GetFields())
                    if (f.FieldType == typeof(int) && (int)f.GetValue(null) == cs) return f.Name;
                return "0x" + cs.ToString("X4");
            }

            sealed class Auth : TlsAuthentication
            {
                readonly ModernTlsClient _c;
                public Auth(ModernTlsClient c) { _c = c; }
                public TlsCredentials GetClientCredentials(Org.BouncyCastle.Tls.CertificateRequest certificateRequest) { return null; } // клиентского не требуем
                /// <summary>
                /// Converts the BouncyCastle chain to X509Certificate2 in server order and runs
                /// Validate; an empty chain or any returned message raises a fatal bad_certificate
                /// alert, which makes tls.Connect in Once throw.
                /// </summary>
                public void NotifyServerCertificate(TlsServerCertificate serverCertificate)
                {
                    Org.BouncyCastle.Tls.Certificate bc = serverCertificate.Certificate;
                    if (bc == null || bc.IsEmpty) throw new TlsFatalAlert(AlertDescription.bad_certificate);
                    var list = new List<X509Certificate2>();
                    for (int i = 0; i < bc.Length; i++) list.Add(new X509Certificate2(bc.GetCertificateAt(i).GetEncoded()));
                    string err = Validate(_c._host, list);
                    if (err != null) throw new TlsFatalAlert(AlertDescription.bad_certificate, new TlsException(err));
                }
            }
        }

        /// <summary>
        /// Reading this count forces the bundle to load.
        /// </summary>
        public static int RootCount { get { return Roots.Value.Count; } }
    }
}
