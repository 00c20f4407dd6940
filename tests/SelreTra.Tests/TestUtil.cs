/*
 * Shared test helpers. They make temp folders, launch built programs from the test output folder
 * (through mono on Mono) with their output drained, hold a small sample STEP text, and write CSV
 * plus STEP fixtures. GenServer picks a free loopback port, writes a config that points every
 * writable folder into its own temp dir, and starts the server exe. It then polls /health until it
 * answers 200 and wraps HTTP calls as status and body. Dispose kills the server and any program
 * started beside it; temp folders are left on disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace SelreTra.Tests
{
    static class TestUtil
    {
        public static string TempDir()
        {
            // The "N" format gives 32 hex digits without dashes, so each call makes a new, unique
            // folder.
            var d = Path.Combine(Path.GetTempPath(), "selretra_test_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>
        /// Resolves against the test assembly's base directory, where the built exes and the data
        /// folder are looked up.
        /// </summary>
        public static string BinPath(string file) { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file); }

        /// <summary>Starts one of the built programs, under mono where the tests run on Mono.</summary>
        public static Process Start(string exe, string args, string workDir = null)
        {
            // Type.GetType("Mono.Runtime") is non-null only on Mono. In that case "mono" is
            // started with the quoted exe path as its first argument.
            bool mono = Type.GetType("Mono.Runtime") != null;
            var psi = new ProcessStartInfo(mono ? "mono" : BinPath(exe), (mono ? "\"" + BinPath(exe) + "\" " : "") + args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = workDir ?? AppDomain.CurrentDomain.BaseDirectory
            };
            var p = Process.Start(psi);
            // The handlers do nothing, but starting async reads drains the redirected stdout and
            // stderr. Otherwise a chatty child could block on a full pipe.
            p.OutputDataReceived += (s, e) => { };
            p.ErrorDataReceived += (s, e) => { };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }

        public static int Run(string exe, string args, string workDir = null)
        {
            using (var p = Start(exe, args, workDir))
            {
                // Waits at most 120000 ms (two minutes); on timeout it kills the process and
                // throws with the command line.
                if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException(exe + " " + args); }
                return p.ExitCode;
            }
        }

        /// <summary>A tetrahedron: three POLY_LOOP faces and one EDGE_LOOP face whose first edge runs reversed.</summary>
        public const string Tetra = @"ISO-10303-21;
HEADER;
FILE_NAME('a;b(c)','',(''),(''),'','','');
ENDSEC;
DATA;
#1=CARTESIAN_POINT('p1',(0.,0.,0.));
#2=CARTESIAN_POINT('p2',(10.,0.,0.));
#3=CARTESIAN_POINT('',(0.,1.E1,0.));
#4=CARTESIAN_POINT('',(0.,0.,10.));
#10=POLY_LOOP('',(#1,#2,#3));
#11=POLY_LOOP('',(#1,#2,#4));
#12=POLY_LOOP('',(#1,#3,#4));
#20=VERTEX_POINT('',#2);
#21=VERTEX_POINT('',#3);
#22=VERTEX_POINT('',#4);
#30=EDGE_CURVE('',#21,#20,#99,.T.);
#31=EDGE_CURVE('',#21,#22,#99,.T.);
#32=EDGE_CURVE('',#22,#20,#99,.T.);
#40=ORIENTED_EDGE('',*,*,#30,.F.);
#41=ORIENTED_EDGE('',*,*,#31,.T.);
#42=ORIENTED_EDGE('',*,*,#32,.T.);
#50=EDGE_LOOP('',(#40,#41,#42));
ENDSEC;
END-ISO-10303-21;
";

        /// <summary>Writes a CSV of the given rows (header first) and a STEP folder holding the named files.</summary>
        public static void WriteCsvAndSteps(string dir, string[] csvLines, params string[] stepFiles)
        {
            // Encoding.UTF8 writes a byte order mark first, so the builder gets a CSV that starts
            // with a BOM.
            File.WriteAllLines(Path.Combine(dir, "items.csv"), csvLines, Encoding.UTF8);
            Directory.CreateDirectory(Path.Combine(dir, "step"));
            foreach (var f in stepFiles)
            {
                // Creates any subfolder in a name such as sub/c.step. Every file gets the same
                // Tetra text.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, "step", f)));
                File.WriteAllText(Path.Combine(dir, "step", f), Tetra);
            }
        }
    }

    /// <summary>A generation server on a free localhost port, with its config, masters.json and folders in a temp dir.</summary>
    sealed class GenServer : IDisposable
    {
        /// <summary>
        /// Dir is the server's private temp root; ConfigPath is the config file written inside it.
        /// </summary>
        public readonly string Dir, ConfigPath;
        public readonly int Port;
        readonly Process _proc;
        /// <summary>
        /// Programs started by StartBeside, killed in Dispose together with the server.
        /// </summary>
        readonly List<Process> _others = new List<Process>();

        public GenServer(string apiKey = "", int ratePerMin = 1000, int queueLimit = 50)
        {
            Dir = TestUtil.TempDir();
            // Binding port 0 lets the OS choose a free loopback port. The listener is stopped at
            // once so the server can bind that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            // Copies masters.json from the shared data folder, so admin tests can rewrite it
            // without touching the original.
            File.Copy(TestUtil.BinPath(Path.Combine("data", "masters.json")), Path.Combine(Dir, "masters.json"));
            ConfigPath = Path.Combine(Dir, "genserver-config.json");
            // Only dataDir points at the shared bin data; the masters, output, jobs, work and
            // masters-folder paths are all under Dir.
            File.WriteAllText(ConfigPath, new JavaScriptSerializer().Serialize(new Dictionary<string, object>
            {
                { "port", Port }, { "apiKey", apiKey }, { "dataDir", TestUtil.BinPath("data") },
                { "mastersJson", Path.Combine(Dir, "masters.json") }, { "outputDir", Path.Combine(Dir, "output") },
                { "jobsDir", Path.Combine(Dir, "jobs") }, { "workDir", Path.Combine(Dir, "work") }, { "mastersDir", Path.Combine(Dir, "masters") },
                { "ratePerMin", ratePerMin }, { "queueLimit", queueLimit }
            }));
            _proc = TestUtil.Start("SelreTraGenServer.exe", "\"" + ConfigPath + "\"");
            // Up to 100 tries 200 ms apart, about 20 s in all. A WebException while nothing is
            // listening yet is swallowed.
            for (int i = 0; i < 100; i++)
            {
                try { if (Get("/health").Key == 200) return; } catch (WebException) { }
                Thread.Sleep(200);
            }
            // The object is never returned on failure, so no using block would dispose it; the
            // process is killed here before throwing.
            Dispose();
            throw new TimeoutException("GenServer did not start");
        }

        /// <summary>Starts another program in this server's folder, stopped with the server.</summary>
        public void StartBeside(string exe) { _others.Add(TestUtil.Start(exe, "", Dir)); }

        /// <summary>
        /// Returns the HTTP status code as Key and the body text as Value, for error statuses as
        /// well.
        /// </summary>
        public KeyValuePair<int, string> Get(string path, string apiKey = null, string cookie = null) { return Send("GET", path, null, apiKey, cookie); }
        public KeyValuePair<int, string> Post(string path, string body, string apiKey = null, string cookie = null) { return Send("POST", path, body, apiKey, cookie); }

        /// <summary>
        /// Returns the response even for 4xx and 5xx, since those arrive as WebException.Response.
        /// It rethrows only when there is no response at all. The caller must dispose the result.
        /// </summary>
        public HttpWebResponse Raw(string method, string path, string body = null, string apiKey = null, string cookie = null, string origin = null)
        {
            var req = (HttpWebRequest)WebRequest.Create("http://localhost:" + Port + path);
            req.Method = method;
            // Origin is sent only when given; the admin tests use it to act as same-site or
            // cross-site callers.
            if (origin != null) req.Headers["Origin"] = origin;
            if (apiKey != null) req.Headers["X-Api-Key"] = apiKey;
            if (cookie != null) req.Headers["Cookie"] = cookie;
            if (body != null)
            {
                var b = Encoding.UTF8.GetBytes(body);
                using (var s = req.GetRequestStream()) s.Write(b, 0, b.Length);
            }
            try { return (HttpWebResponse)req.GetResponse(); }
            catch (WebException ex) { if (ex.Response == null) throw; return (HttpWebResponse)ex.Response; }
        }

        /// <summary>
        /// Reads the whole body as UTF-8 and disposes the response before returning.
        /// </summary>
        KeyValuePair<int, string> Send(string method, string path, string body, string apiKey, string cookie)
        {
            using (var r = Raw(method, path, body, apiKey, cookie))
            using (var sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
                return new KeyValuePair<int, string>((int)r.StatusCode, sr.ReadToEnd());
        }

        /// <summary>
        /// Nested JSON objects come back as Dictionary&lt;string, object&gt;, which is why callers
        /// cast job items to that type.
        /// </summary>
        public static Dictionary<string, object> Json(string text) { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text); }

        public void Dispose()
        {
            // Kill throws if a process has already exited; that is ignored so the server still
            // gets killed.
            foreach (var p in _others) { try { p.Kill(); } catch { } }
            try { _proc.Kill(); } catch { }
        }
    }
}
