// STAND-IN: this program stands in for the NX worker and for NX (Siemens NX, the CAD system), which
// are not rebuilt here. It takes the jobs that GenServer writes, and for each item writes one text
// file per export holding the master part and its expressions after the switch rules, instead of a
// CAD model. Start it in the folder that holds worker-config.txt: mono NxWorkerStub.exe [name]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace SelreTra.NxWorkerStub
{
    public static class Program
    {
        // 导出类型 → 文件后缀, as GenServerApp.ExtMap.
        static readonly Dictionary<string, string> ExtMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "step", ".stp" }, { "parasolid", ".x_t" }, { "iges", ".igs" }, { "stl", ".stl" }, { "prt", ".prt" }
        };

        class Item
        {
            public string Series, Code, Master;
            public List<KeyValuePair<string, string>> Params = new List<KeyValuePair<string, string>>();
            public List<KeyValuePair<string, string>> Map = new List<KeyValuePair<string, string>>();
            public List<string[]> Switches = new List<string[]>();
            public List<string> Exports = new List<string>();
        }

        static Dictionary<string, string> _cfg;

        public static int Main(string[] args)
        {
            var cfgFile = Path.Combine(Directory.GetCurrentDirectory(), "worker-config.txt");
            if (!File.Exists(cfgFile)) { Console.WriteLine("[NxWorkerStub] 缺少 worker-config.txt: " + cfgFile); return 1; }
            _cfg = new Dictionary<string, string>();
            foreach (var line in File.ReadAllLines(cfgFile, Encoding.UTF8))
            {
                int eq = line.IndexOf('=');
                if (eq > 0) _cfg[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            string jobsDir = Cfg("jobsDir"), workDir = Cfg("workDir");
            string name = args.Length > 0 ? args[0] : Environment.MachineName;
            Console.WriteLine("[NxWorkerStub] jobsDir=" + jobsDir + " outputDir=" + Cfg("outputDir") + " mastersDir=" + Cfg("mastersDir")
                + " nxBin=" + Cfg("nxBin") + " (stand-in: NX is not run)");
            Directory.CreateDirectory(workDir);
            var lastBeat = DateTime.MinValue;
            while (true)
            {
                if ((DateTime.UtcNow - lastBeat).TotalSeconds >= 5)
                {
                    File.WriteAllText(Path.Combine(workDir, "heartbeat_" + name + ".txt"), DateTime.UtcNow.ToString("o"));
                    lastBeat = DateTime.UtcNow;
                }
                var next = Directory.Exists(jobsDir)
                    ? Directory.GetFiles(jobsDir, "job_*.json").OrderBy(f => File.GetLastWriteTimeUtc(f)).FirstOrDefault() : null;
                if (next != null)
                {
                    try { RunJob(jobsDir, Path.GetFileNameWithoutExtension(next).Substring(4)); }
                    catch (Exception ex) { Console.WriteLine("[NxWorkerStub] 任务失败 " + next + ": " + ex.Message); }
                }
                else Thread.Sleep(500);
            }
        }

        static string Cfg(string key) { string v; return _cfg.TryGetValue(key, out v) ? v : ""; }

        static void RunJob(string jobsDir, string id)
        {
            string basePath = Path.Combine(jobsDir, "job_" + id);
            File.WriteAllText(basePath + ".running", DateTime.UtcNow.ToString("o"));
            var lines = File.ReadAllLines(basePath + ".json", Encoding.UTF8);
            var arch = Path.Combine(jobsDir, "archived");
            Directory.CreateDirectory(arch);
            var archived = Path.Combine(arch, "job_" + id + ".json");
            if (File.Exists(archived)) File.Delete(archived);
            File.Move(basePath + ".json", archived);

            var items = ParseJob(lines);
            var done = new StringBuilder();
            bool allOk = true;
            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i];
                var files = new List<string>();
                string error = "";
                try { files = Generate(it); }
                catch (Exception ex) { error = ex.Message; }
                allOk &= error.Length == 0;
                done.AppendLine("ITEM").AppendLine("SERIES=" + it.Series).AppendLine("CODE=" + it.Code)
                    .AppendLine("OK=" + (error.Length == 0 ? "1" : "0")).AppendLine("ERROR=" + error);
                foreach (var f in files) done.AppendLine("FILE=" + f);
                done.AppendLine("END");
                File.WriteAllText(basePath + ".prog", "DONE=" + (i + 1) + "\r\nTOTAL=" + items.Count + "\r\n");
            }
            File.WriteAllText(basePath + ".done.tmp", "OK=" + (allOk ? "1" : "0") + "\r\nERROR=" + (allOk ? "" : "item_failed") + "\r\n" + done);
            File.Move(basePath + ".done.tmp", basePath + ".done");
            File.Delete(basePath + ".running");
            File.Delete(basePath + ".prog");
            Console.WriteLine("[NxWorkerStub] 完成 job_" + id + ": " + items.Count + " 项");
        }

        /// <summary>Reads the lines as GenServerApp.WriteJob writes them.</summary>
        static List<Item> ParseJob(string[] lines)
        {
            var items = new List<Item>();
            Item cur = null;
            foreach (var raw in lines)
            {
                var s = raw.Trim();
                if (s == "ITEM") { cur = new Item(); items.Add(cur); continue; }
                if (s == "END") { cur = null; continue; }
                if (cur == null) continue;
                if (s.StartsWith("SERIES=")) cur.Series = s.Substring(7);
                else if (s.StartsWith("CODE=")) cur.Code = s.Substring(5);
                else if (s.StartsWith("MASTER=")) cur.Master = s.Substring(7);
                else if (s.StartsWith("PARAM ")) cur.Params.Add(Pair(s.Substring(6)));
                else if (s.StartsWith("MAP ")) cur.Map.Add(Pair(s.Substring(4)));
                else if (s.StartsWith("EXP ")) cur.Exports.Add(Pair(s.Substring(4)).Key);
                else if (s.StartsWith("SW "))
                {
                    // SW param,value=expression,expressionValue
                    var kv = Pair(s.Substring(3));
                    var when = kv.Key.Split(new[] { ',' }, 2);
                    var then = kv.Value.Split(new[] { ',' }, 2);
                    if (when.Length == 2 && then.Length == 2) cur.Switches.Add(new[] { when[0], when[1], then[0], then[1] });
                }
            }
            return items;
        }

        static KeyValuePair<string, string> Pair(string s)
        {
            int eq = s.IndexOf('=');
            return eq < 0 ? new KeyValuePair<string, string>(s, "") : new KeyValuePair<string, string>(s.Substring(0, eq), s.Substring(eq + 1));
        }

        /// <summary>Each mapped expression takes its parameter's value; a switch rule whose parameter has its value then sets its expression.</summary>
        static List<string> Generate(Item it)
        {
            if (string.IsNullOrEmpty(it.Master)) throw new InvalidOperationException("no_master");
            var prms = it.Params.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
            var exprs = new List<KeyValuePair<string, string>>();
            Action<string, string> set = (k, v) => { exprs.RemoveAll(e => e.Key == k); exprs.Add(new KeyValuePair<string, string>(k, v)); };
            foreach (var m in it.Map)
            {
                string v;
                if (!prms.TryGetValue(m.Key, out v)) throw new InvalidOperationException("missing_param: " + m.Key);
                set(m.Value, v);
            }
            foreach (var sw in it.Switches)
            {
                string v;
                if (prms.TryGetValue(sw[0], out v) && string.Equals(v, sw[1], StringComparison.OrdinalIgnoreCase)) set(sw[2], sw[3]);
            }
            var dir = Path.Combine(Cfg("outputDir"), it.Series, it.Code);
            Directory.CreateDirectory(dir);
            var files = new List<string>();
            foreach (var exp in it.Exports.Count == 0 ? new List<string> { "step" } : it.Exports)
            {
                string ext;
                if (!ExtMap.TryGetValue(exp, out ext)) ext = "." + exp;
                var sb = new StringBuilder();
                sb.AppendLine("STAND-IN MODEL (NX not run): " + exp);
                sb.AppendLine("SERIES=" + it.Series).AppendLine("CODE=" + it.Code);
                sb.AppendLine("MASTER=" + Path.Combine(Cfg("mastersDir"), it.Master));
                foreach (var e in exprs) sb.AppendLine(e.Key + "=" + e.Value);
                File.WriteAllText(Path.Combine(dir, it.Code + ext), sb.ToString(), Encoding.UTF8);
                files.Add(it.Code + ext);
            }
            return files;
        }
    }
}
