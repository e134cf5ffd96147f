using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The tests share static folders and the registry, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenmeNex.Tests
{
    // A throw-away folder, a local HTTP server and a few file helpers for the tests.
    static class TestKit
    {
        public static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "zn-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        // The repository's stubs/ folder put first on PATH, as the README's start command does.
        public static void StubsOnPath()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (d != null && !Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d);
            string stubs = Path.Combine(d, "stubs");
            string path = Environment.GetEnvironmentVariable("PATH");
            if (!path.StartsWith(stubs)) Environment.SetEnvironmentVariable("PATH", stubs + ":" + path);
        }

        public static void Script(string path, string body)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
        }

        public static string Sha256(byte[] data)
        {
            using (var h = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(h.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        // A managed program stands in for an installer: Mono runs it without an execute bit, as Windows runs an .exe.
        // It writes "ok" to the file named by its first argument.
        static byte[] _installer;
        public static byte[] Installer()
        {
            if (_installer != null) return _installer;
            string exe = Path.Combine(TempDir(), "setup.exe");
            var r = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(
                new System.CodeDom.Compiler.CompilerParameters { GenerateExecutable = true, OutputAssembly = exe },
                "class P { static void Main(string[] a) { System.IO.File.WriteAllText(a[0], \"ok\"); } }");
            Assert.Empty(r.Errors);
            return _installer = File.ReadAllBytes(exe);
        }

        public static bool WaitFor(Func<bool> cond, int ms = 30000)
        {
            var sw = Stopwatch.StartNew();
            while (!cond()) { if (sw.ElapsedMilliseconds > ms) return false; Thread.Sleep(50); }
            return true;
        }
    }

    // HTTP server on 127.0.0.1: each path answers with the raw bytes given for it, else 404.
    sealed class LocalHttp : IDisposable
    {
        readonly TcpListener _l = new TcpListener(IPAddress.Loopback, 0);
        public readonly Dictionary<string, byte[]> Routes = new Dictionary<string, byte[]>();
        public readonly List<string> Asked = new List<string>();

        public LocalHttp()
        {
            _l.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Url(string path) { return "http://127.0.0.1:" + ((IPEndPoint)_l.LocalEndpoint).Port + path; }

        public static byte[] Ok(byte[] body)
        {
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + body.Length + "\r\n\r\n");
            var all = new byte[head.Length + body.Length];
            head.CopyTo(all, 0); body.CopyTo(all, head.Length);
            return all;
        }
        public static byte[] Raw(string text) { return Encoding.ASCII.GetBytes(text); }

        void Serve()
        {
            for (;;)
            {
                TcpClient c;
                try { c = _l.AcceptTcpClient(); } catch { return; }
                using (c)
                using (var s = c.GetStream())
                {
                    var head = new StringBuilder();
                    int b;
                    while (!head.ToString().EndsWith("\r\n\r\n") && (b = s.ReadByte()) >= 0) head.Append((char)b);
                    string path = head.ToString().Split(' ')[1];
                    lock (Asked) Asked.Add(path);
                    byte[] resp;
                    if (!Routes.TryGetValue(path, out resp)) resp = Raw("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\n\r\n");
                    try { s.Write(resp, 0, resp.Length); } catch { }
                }
            }
        }

        public void Dispose() { _l.Stop(); }
    }
}
