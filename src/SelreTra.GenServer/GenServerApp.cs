/*
 * Runs an HTTP service that validates parametric model requests, queues them as job files for an
 * external worker, and serves the generated files back as zips or single downloads. Main loads the
 * JSON config, resolves directories, and loads series, grid-code and master data into _data. It
 * then writes worker-config.txt and accepts requests, handing each to Handle on the thread pool
 * while a background thread runs SweepWork. Job state lives in jobsDir as files named by job id
 * with .json, .tok, .running, .prog, .done and .failed suffixes plus an archived folder;
 * JobStatus, the zip endpoints and SweepWork all read that state. Admin endpoints change _cfg and
 * masters.json in place and reload _data without a restart, while _rateLock guards both the
 * per-minute counters and the queue-limit check.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.IO.Compression;
using System.Linq;
using SelreTra.Core;

namespace SelreTra.GenServer
{
    /// <summary>
    /// UG NX 生成服务 (GenServer)
    /// 接收参数 → 校验 → 写入任务队列 (由 NX worker 执行) → 打包 zip 返回模型级下载。
    /// 含: 队列上限 / 批量生成 / 预览 / 限流 / 清理 / 自动探测 NX
    /// </summary>
    public static class GenServerApp
    {
        /// <summary>
        /// One static serializer serves every request thread; setting MaxJsonLength to int.MaxValue
        /// lifts the default length cap, so large request bodies and masters.json text can be
        /// parsed and returned.
        /// </summary>
        static JavaScriptSerializer _ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// Loaded once in Main and then changed in place by /admin-save; handlers read the current
        /// values, so directory edits apply to the next request.
        /// </summary>
        static GenServerConfig _cfg;
        /// <summary>
        /// Also fixes where worker-config.txt goes, since both writers use Path.GetDirectoryName of
        /// this path.
        /// </summary>
        static string _cfgPath;   // genserver-config.json 绝对路径 (admin 写回用)
        /// <summary>
        /// Keyed by the X-Api-Key header exactly as sent; a request without the header counts under
        /// the empty string, so all anonymous callers share one bucket.
        /// </summary>
        static Dictionary<string, int> _rate;   // API Key → 本分钟计数
        /// <summary>
        /// Minute index (UtcNow ticks divided by TicksPerMinute); RateOk clears _rate whenever the
        /// current index differs from this one.
        /// </summary>
        static long _rateWindowStart;
        /// <summary>
        /// LoadData builds a whole new object and the assignment swaps the reference, so a request
        /// sees either the old or the new data set, never a half-filled dictionary.
        /// </summary>
        static ServerData _data;
        static HttpListener _listener;
        /// <summary>
        /// Random per-process value that serves as the adminauth cookie; because it is regenerated
        /// at each start, cookies issued before a restart stop matching.
        /// </summary>
        static readonly string _adminSession = Guid.NewGuid().ToString("N");

        // 导出类型 → 文件后缀
        static readonly Dictionary<string, string> ExtMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "step", ".stp" }, { "parasolid", ".x_t" }, { "iges", ".igs" }, { "stl", ".stl" }, { "prt", ".prt" }
        };

        /// <summary>
        /// Returns 1 only when startup throws; once the accept loop runs, it returns 0 after
        /// GetContext fails or the listener stops.
        /// </summary>
        public static int Main(string[] args)
        {
            try
            {
                // The first argument overrides the config location; otherwise
                // genserver-config.json beside the executable is used, and a missing file makes
                // ReadAllText throw, ending startup with exit code 1.
                var cfgPath = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "genserver-config.json");
                _cfgPath = cfgPath;
                _cfg = _ser.Deserialize<GenServerConfig>(File.ReadAllText(cfgPath, Encoding.UTF8));
                // A file containing only null deserializes to null, so the defaults of a new
                // GenServerConfig are used instead.
                if (_cfg == null) _cfg = new GenServerConfig();
                // Must run before LoadData and before worker-config.txt is written, because both
                // rely on the absolute paths and the detected nxBin it fills in.
                ResolvePaths();
                Console.WriteLine("[GenServer] 配置: " + cfgPath);
                _data = LoadData();

                // Rate state is created before the listener starts, so RateOk cannot meet a null
                // dictionary.
                _rate = new Dictionary<string, int>();
                _rateWindowStart = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMinute;

                // 生成 NX worker 配置文件, 与 GenServer 同目录 (worker 以此目录为工作目录启动)
                try
                {
                    // Same five key=value lines as WriteWorkerConfig; a failure here is logged and
                    // the service still starts.
                    var wc = new System.Text.StringBuilder();
                    wc.AppendLine("jobsDir=" + _cfg.jobsDir);
                    wc.AppendLine("outputDir=" + _cfg.outputDir);
                    wc.AppendLine("mastersDir=" + _cfg.mastersDir);
                    wc.AppendLine("workDir=" + _cfg.workDir);
                    wc.AppendLine("nxBin=" + _cfg.nxBin);
                    // Path.GetDirectoryName returns null for a root path, in which case the file
                    // is written relative to the current directory.
                    File.WriteAllText(Path.Combine(Path.GetDirectoryName(cfgPath) ?? ".", "worker-config.txt"), wc.ToString(), Encoding.UTF8);
                    Console.WriteLine("[GenServer] 已生成 worker-config.txt (worker 以本配置目录为工作目录启动)");
                }
                catch (Exception ex) { Console.WriteLine("[GenServer] worker-config.txt 生成失败: " + ex.Message); }

                _listener = new HttpListener();
                // The + wildcard binds every host name on the port; on Windows this needs a URL
                // ACL, and without one Start throws HttpListenerException, caught below.
                _listener.Prefixes.Add("http://+:" + _cfg.port + "/");
                try
                {
                    _listener.Start();
                    Console.WriteLine("[GenServer] 监听 http://0.0.0.0:" + _cfg.port + "/  (Ctrl+C 退出)");
                }
                catch (HttpListenerException)
                {
                    // A fresh listener is created because the first one failed to start; the
                    // localhost prefix limits access to local clients.
                    _listener = new HttpListener();
                    _listener.Prefixes.Add("http://localhost:" + _cfg.port + "/");
                    _listener.Start();
                    Console.WriteLine("[GenServer] 警告: 无 URL ACL 权限, 仅本机可访问。生产部署先执行:");
                    Console.WriteLine("  netsh http add urlacl url=http://+:" + _cfg.port + "/ user=Everyone");
                }
                // A TTL of 0 or less is shown as never clearing, matching SweepWork's
                // outputTtlHours > 0 test.
                Console.WriteLine("[GenServer] 输出目录: " + _cfg.outputDir + " | 留存 TTL: " + (_cfg.outputTtlHours > 0 ? _cfg.outputTtlHours + "h" : "永不清空") + " | 队列上限: " + _cfg.queueLimit);

                // Cleanup runs on a background thread so it does not keep the process alive after
                // the accept loop ends.
                new Thread(() =>
                {
                    while (true)
                    {
                        // Exceptions are swallowed so one failed sweep does not end the loop.
                        try { SweepWork(); } catch { }
                        // The interval is read again after every sweep; values below 1, such as 0,
                        // become one minute (60 000 ms).
                        Thread.Sleep(Math.Max(1, _cfg.sweepIntervalMin) * 60 * 1000);
                    }
                }) { IsBackground = true }.Start();

                // Each accepted context is handed to the thread pool, so requests run concurrently
                // and the loop returns to GetContext at once.
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    // GetContext throwing, for example after the listener is closed, ends the loop
                    // and Main returns 0.
                    try { ctx = _listener.GetContext(); }
                    catch { break; }
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        // An exception escaping Handle becomes a 500 carrying its message;
                        // TryWriteJson swallows its own failure when the response was already
                        // written or closed.
                        try { Handle(ctx); }
                        catch (Exception ex) { TryWriteJson(ctx, 500, new { error = ex.Message }); }
                    });
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[GenServer] 启动失败: " + ex.Message);
                return 1;
            }
        }

        // ───────────────────────── 路径 & 数据 ─────────────────────────

        static void ResolvePaths()
        {
            // Relative entries are resolved against the executable directory, not the config
            // file's directory: outputDir "output" becomes <base>\output, rooted paths are kept,
            // and empty ones become null.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            Func<string, string> resolve = p =>
            {
                if (string.IsNullOrEmpty(p)) return null;
                return Path.IsPathRooted(p) ? p : Path.GetFullPath(Path.Combine(baseDir, p));
            };
            _cfg.dataDir = resolve(_cfg.dataDir);
            _cfg.mastersJson = resolve(_cfg.mastersJson);
            _cfg.mastersDir = resolve(_cfg.mastersDir);
            _cfg.outputDir = resolve(_cfg.outputDir);
            _cfg.jobsDir = resolve(_cfg.jobsDir);
            _cfg.workDir = resolve(_cfg.workDir);
            // Auto-detection runs only when nxBin is empty, so an explicit value is kept even if
            // it points to a missing folder.
            if (string.IsNullOrEmpty(_cfg.nxBin)) _cfg.nxBin = AutoDetectNxBin();
            // Only the output, jobs and work folders are created; dataDir and mastersDir are not
            // created here. CreateDirectory does nothing for a folder that already exists.
            foreach (var d in new[] { _cfg.outputDir, _cfg.jobsDir, _cfg.workDir })
                if (d != null) Directory.CreateDirectory(d);
        }

        // 自动探测 %ProgramFiles%\Siemens\NX*\NXBIN (取第一个找到的)
        static string AutoDetectNxBin()
        {
            // Candidate roots are checked in this order, and the hard-coded path may be the same
            // folder as the ProgramFiles one.
            var roots = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Siemens"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Siemens"),
                @"C:\Program Files\Siemens"
            };
            foreach (var root in roots)
            {
                if (!Directory.Exists(root)) continue;
                // Version folders come in whatever order Directory.GetDirectories returns them,
                // with no sorting by version; the first one whose NXBIN holds run_journal.exe is
                // returned.
                foreach (var d in Directory.GetDirectories(root, "NX*"))
                {
                    var bin = Path.Combine(d, "NXBIN");
                    if (File.Exists(Path.Combine(bin, "run_journal.exe"))) return bin;
                }
            }
            // Null leaves nxBin unset, and HealthStatus then reports nxOk as false.
            return null;
        }

        /// <summary>
        /// Builds a fresh ServerData from dataDir; it throws if dataDir/series is missing, which
        /// fails startup or the masters save that triggered the reload.
        /// </summary>
        static ServerData LoadData()
        {
            var d = new ServerData
            {
                Series = new Dictionary<string, Series>(StringComparer.OrdinalIgnoreCase),
                GridCodes = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase)
            };
            // Each *.meta.json adds one series keyed by its series.code, case-insensitively; a
            // later file with the same code replaces an earlier one, and a file that fails to
            // parse is logged and skipped.
            foreach (var f in Directory.GetFiles(Path.Combine(_cfg.dataDir, "series"), "*.meta.json"))
            {
                try
                {
                    var sm = _ser.Deserialize<SeriesMeta>(File.ReadAllText(f, Encoding.UTF8));
                    if (sm != null && sm.series != null) d.Series[sm.series.code] = sm.series;
                }
                catch (Exception ex) { Console.WriteLine("[GenServer] 系列配置解析失败 " + Path.GetFileName(f) + ": " + ex.Message); }
            }
            var csvDir = Path.Combine(_cfg.dataDir, "csv");
            if (Directory.Exists(csvDir))
                foreach (var f in Directory.GetFiles(csvDir, "*.csv"))
                {
                    // The CSV file name without extension becomes the series key that Validate
                    // looks up, so the file has to be named after the series code.
                    var cat = Path.GetFileNameWithoutExtension(f);
                    var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    try
                    {
                        // Blank lines are dropped before Skip(1), so the first non-blank line is
                        // treated as the header; every other line adds its first comma-separated
                        // field, trimmed, e.g. "AB-10, 25, x" adds "AB-10".
                        foreach (var line in File.ReadAllLines(f, Encoding.UTF8).Where(l => !string.IsNullOrWhiteSpace(l)).Skip(1))
                        {
                            int i = line.IndexOf(',');
                            set.Add((i < 0 ? line : line.Substring(0, i)).Trim());
                        }
                    }
                    catch { }
                    // A read error is ignored, and the set, empty or partial, is still stored.
                    d.GridCodes[cat] = set;
                }
            d.Masters = new Dictionary<string, MasterSpec>(StringComparer.OrdinalIgnoreCase);
            if (_cfg.mastersJson != null && File.Exists(_cfg.mastersJson))
            {
                // masters.json must be a JSON object whose values are objects; each value becomes
                // one MasterSpec under its key, and that key is matched against the series code.
                var raw = _ser.DeserializeObject(File.ReadAllText(_cfg.mastersJson, Encoding.UTF8)) as Dictionary<string, object>;
                if (raw != null)
                    foreach (var kv in raw)
                    {
                        // Non-object values and entries that fail to convert are skipped without
                        // logging, so a bad entry only makes its series answer no_master in
                        // Validate.
                        if (!(kv.Value is Dictionary<string, object>)) continue;
                        // Mono's ConvertToType cannot turn the object[] of switchRules into a list,
                        // so each entry is read again as text.
                        try { d.Masters[kv.Key] = _ser.Deserialize<MasterSpec>(_ser.Serialize(kv.Value)); }
                        catch { }
                    }
            }
            Console.WriteLine("[GenServer] 数据: " + d.Series.Count + " 系列, " + d.GridCodes.Count + " 网格表, " + d.Masters.Count + " 母模配置");
            return d;
        }

        // 输出目录已包含所有请求的导出格式 → 视为命中
        static bool OutputHit(string series, string code, MasterSpec m)
        {
            // Expected layout is outputDir/<series>/<code>/<code><ext> with both folder names
            // passed through SafeName; the file name uses the raw code, which Validate has already
            // limited to characters SafeName keeps.
            var dir = Path.Combine(_cfg.outputDir, SafeName(series), SafeName(code));
            if (!Directory.Exists(dir)) return false;
            // Example: exports {step:false, iges:true} gives [step, iges], so both code.stp and
            // code.igs must exist; a type missing from ExtMap, such as "dxf", is checked as
            // code.dxf.
            var exps = ExportsOf(m);
            foreach (var exp in exps)
            {
                string ext;
                if (!ExtMap.TryGetValue(exp, out ext)) ext = "." + exp;
                if (!File.Exists(Path.Combine(dir, code + ext))) return false;
            }
            // An empty export list makes this true as soon as the folder exists.
            return true;
        }

        // 母模配置的导出格式列表 (未配置时默认 step)
        static List<string> ExportsOf(MasterSpec m)
        {
            var exps = new List<string>();
            // No spec or no exports map falls back to step alone.
            if (m == null || m.exports == null) { exps.Add("step"); }
            else
            {
                // The step key is included whenever present, whatever its value; any other key
                // needs a value that Convert.ToBoolean reads as true. The key comparison is
                // case-sensitive, so "STEP" follows the boolean rule.
                foreach (var kv in m.exports)
                    if (kv.Key == "step" || Convert.ToBoolean(kv.Value)) exps.Add(kv.Key);
            }
            return exps;
        }

        /// <summary>
        /// Keeps letters, digits, '-' and '_' and drops everything else, so "a/b..c" becomes "abc";
        /// an empty result, including for null, becomes "_" so a path segment is never empty.
        /// char.IsLetterOrDigit also accepts non-ASCII letters.
        /// </summary>
        static string SafeName(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s ?? "")
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_') sb.Append(c);
            return sb.Length > 0 ? sb.ToString() : "_";
        }

        // ───────────────────────── HTTP ─────────────────────────

        static void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            // Trailing slashes are trimmed so /gen/ matches /gen; the root path becomes an empty
            // string and ends in the 404 reply.
            string path = req.Url.AbsolutePath.TrimEnd('/');
            var q = req.QueryString;
            // 管理接口不放开跨域: 其他站点的页面不得读取或修改配置
            if (!path.StartsWith("/admin")) ctx.Response.AddHeader("Access-Control-Allow-Origin", "*");
            // These headers are added before any routing, so preflight and error replies carry
            // them too.
            ctx.Response.AddHeader("Access-Control-Allow-Headers", "Content-Type, X-Api-Key");
            ctx.Response.AddHeader("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
            // Preflight requests are answered before rate limiting and key checks, because
            // browsers send them without the custom X-Api-Key header.
            if (req.HttpMethod == "OPTIONS") { ctx.Response.StatusCode = 204; ctx.Response.Close(); return; }

            // 无需鉴权: /health, 管理页(独立密钥或仅本机)
            if (path == "/health") { TryWriteJson(ctx, 200, HealthStatus()); return; }
            // Admin paths skip the API key and rate limit; HandleAdmin applies its own origin,
            // cookie, password or loopback checks.
            if (path == "/admin" || path == "/admin-config" || path == "/admin-save" || path == "/admin-masters" || path == "/admin-masters-save" || path == "/admin-login" || path == "/admin-clear-output")
            { HandleAdmin(ctx, path); return; }

            string apiKeyHdr = req.Headers["X-Api-Key"] ?? "";
            // Rate limiting runs before the key check and counts the header value as sent, so
            // requests with a wrong key still use up that value's quota.
            if (!RateOk(apiKeyHdr)) { TryWriteJson(ctx, 429, new { error = "too_many_requests" }); return; }
            // An empty configured apiKey turns the check off and the service accepts anonymous
            // calls.
            if (!string.IsNullOrEmpty(_cfg.apiKey) && apiKeyHdr != _cfg.apiKey) { TryWriteJson(ctx, 401, new { error = "unauthorized" }); return; }

            if (path == "/gen" && req.HttpMethod == "POST")
            {
                // A single item is wrapped in a list so /gen and /gen-batch share HandleGen's
                // validation and queueing; /gen with another method falls through to 404.
                string body = ReadBody(req);
                var dObj = _ser.Deserialize<Dictionary<string, object>>(body);
                HandleGen(ctx, new List<Dictionary<string, object>> { dObj });
                return;
            }
            if (path == "/gen-batch" && req.HttpMethod == "POST")
            {
                string body = ReadBody(req);
                var dObj = _ser.Deserialize<Dictionary<string, object>>(body);
                var items = new List<Dictionary<string, object>>();
                // Non-object array elements are dropped before counting; the batch is rejected
                // when nothing valid remains or the count exceeds batchLimit.
                var arr = dObj.ContainsKey("items") ? dObj["items"] as IEnumerable : null;
                if (arr != null) foreach (var it in arr) if (it is Dictionary<string, object>) items.Add((Dictionary<string, object>)it);
                if (items.Count == 0 || items.Count > _cfg.batchLimit) { TryWriteJson(ctx, 400, new { error = "invalid_batch" }); return; }
                HandleGen(ctx, items);
                return;
            }
            // /status, /file and /files sit behind the API key like /gen, and /file and /files
            // also require the per-job token.
            if (path == "/status") { TryWriteJson(ctx, 200, JobStatus(q["job"])); return; }
            if (path == "/file") { ServeModelZip(ctx, q["job"], q["token"], q["code"]); return; }
            if (path == "/files") { ServeJobZip(ctx, q["job"], q["token"]); return; }
            // Download and preview need only the API key: they read outputDir by series and code,
            // without any job token.
            if (path == "/download") { ServeDownloadZip(ctx, q["series"], q["code"], q["fmt"]); return; }
            if (path.StartsWith("/preview/")) { ServePreview(ctx, path.Substring("/preview/".Length)); return; }
            TryWriteJson(ctx, 404, new { error = "not_found" });
        }

        // 健康探针 (无需鉴权, 公开)
        static object HealthStatus()
        {
            // Queued counts job_*.json files and running counts job_*.running files in jobsDir; a
            // read error leaves both at zero.
            int queued = 0, running = 0;
            try
            {
                if (_cfg != null && _cfg.jobsDir != null && Directory.Exists(_cfg.jobsDir))
                { queued = Directory.GetFiles(_cfg.jobsDir, "job_*.json").Length; running = Directory.GetFiles(_cfg.jobsDir, "job_*.running").Length; }
            }
            catch { }
            bool wAlive = false; string wLast = "";
            try
            {
                if (_cfg != null && _cfg.workDir != null && Directory.Exists(_cfg.workDir))
                {
                    // A heartbeat_*.txt written within the last two minutes marks the worker
                    // alive; when several heartbeat files exist, any fresh one is enough.
                    foreach (var hb in Directory.GetFiles(_cfg.workDir, "heartbeat_*.txt"))
                    {
                        try
                        {
                            var t = File.GetLastWriteTimeUtc(hb);
                            if ((DateTime.UtcNow - t).TotalMinutes < 2) wAlive = true;
                            // wLast takes the first file's time and is then replaced by every file
                            // newer than two minutes, so with several files it shows the last
                            // fresh one enumerated, as local HH:mm:ss.
                            if (wLast == "" || t > DateTime.UtcNow.AddMinutes(-2)) wLast = t.ToLocalTime().ToString("HH:mm:ss");
                        }
                        catch { }
                    }
                }
            }
            catch { }
            // nxOk only checks that the folder exists, not that run_journal.exe is inside it.
            bool nxOk = !string.IsNullOrEmpty(_cfg.nxBin) && Directory.Exists(_cfg.nxBin);
            // worker is ready when a heartbeat is fresh, no_worker when jobs are waiting or
            // running without one, and idle otherwise.
            return new
            {
                service = true,
                worker = wAlive ? "ready" : (queued + running > 0 ? "no_worker" : "idle"),
                workerAlive = wAlive, workerLastBeat = wLast,
                nxOk = nxOk, nxBin = _cfg.nxBin,
                queued = queued, running = running, port = _cfg.port
            };
        }

        // ───────────────────────── 管理页 ─────────────────────────

        // /admin /admin-config(GET) /admin-save(POST)
        static void HandleAdmin(HttpListenerContext ctx, string path)
        {
            // 浏览器带来的 Origin 须与本服务同源, 否则拒绝 (本机浏览器中的外站页面不能借回环放行)
            string origin = ctx.Request.Headers["Origin"];
            if (!string.IsNullOrEmpty(origin) && !string.Equals(origin, "http://" + ctx.Request.Url.Authority, StringComparison.OrdinalIgnoreCase))
            { TryWriteJson(ctx, 403, new { error = "admin_cross_origin" }); return; }
            // 登录接口(无需预先鉴权): 验证密码 -> 设 Cookie
            if (path == "/admin-login" && ctx.Request.HttpMethod == "POST")
            {
                // Any failure, including a body that is not JSON, returns 500 with the exception
                // message.
                try
                {
                    string body = ReadBody(ctx.Request);
                    var o = _ser.Deserialize<Dictionary<string, object>>(body);
                    string pwd = Str(o, "pwd");
                    // Without adminKey, the login ignores the password and only gives the cookie
                    // to loopback or unspecified-address clients; with adminKey, the password must
                    // match exactly.
                    if (string.IsNullOrEmpty(_cfg.adminKey))
                    {
                        var lep = ctx.Request.RemoteEndPoint;
                        if (lep == null || !IsLoopback(lep.Address)) { TryWriteJson(ctx, 403, new { error = "admin_local_only" }); return; }
                        // The cookie value is the process session id and is HttpOnly, so page
                        // scripts cannot read it; with no Expires attribute it lasts for the
                        // browser session.
                        ctx.Response.AddHeader("Set-Cookie", "adminauth=" + _adminSession + "; Path=/; HttpOnly");
                        TryWriteJson(ctx, 200, new { ok = true });
                    }
                    else if (pwd == _cfg.adminKey)
                    {
                        ctx.Response.AddHeader("Set-Cookie", "adminauth=" + _adminSession + "; Path=/; HttpOnly");
                        TryWriteJson(ctx, 200, new { ok = true });
                    }
                    else TryWriteJson(ctx, 401, new { error = "wrong_password" });
                }
                catch (Exception ex) { TryWriteJson(ctx, 500, new { error = ex.Message }); }
                return;
            }
            // 鉴权 (Cookie 免登录 / ?k= 兼容 / 未设密码则仅回环)
            if (!string.IsNullOrEmpty(_cfg.adminKey))
            {
                // Either the adminauth cookie from /admin-login or the password passed as ?k= is
                // accepted, checked again on every request without any server-side session list.
                var ck = ctx.Request.Cookies["adminauth"];
                string kq = ctx.Request.QueryString["k"] ?? "";
                bool ok = (ck != null && ck.Value == _adminSession) || kq == _cfg.adminKey;
                if (!ok)
                {
                    // /admin 无 Cookie → 弹登录页(而非 401 错误码)
                    if (path == "/admin") { TryWriteHtml(ctx, AdminLoginHtml()); return; }
                    // Other admin paths get 401 JSON because the page scripts call them and read
                    // JSON replies.
                    TryWriteJson(ctx, 401, new { error = "admin_unauthorized" });
                    return;
                }
            }
            else
            {
                // With no adminKey set, only loopback clients, or those reporting an unspecified
                // address (see IsLoopback), reach the admin endpoints.
                var ep = ctx.Request.RemoteEndPoint;
                if (ep == null || !IsLoopback(ep.Address)) { TryWriteJson(ctx, 403, new { error = "admin_local_only" }); return; }
            }

            // 参数映射 (masters.json) 读取
            if (path == "/admin-masters")
            {
                try
                {
                    // The text is returned unparsed so the editor shows the file's own formatting;
                    // a missing file, or a null mastersJson path, shows as {}.
                    string txt = File.Exists(_cfg.mastersJson) ? File.ReadAllText(_cfg.mastersJson, Encoding.UTF8) : "{}";
                    TryWriteJson(ctx, 200, new { masters = txt, file = _cfg.mastersJson });
                }
                catch (Exception ex) { TryWriteJson(ctx, 500, new { error = ex.Message }); }
                return;
            }
            // 参数映射 (masters.json) 保存 + 热重载
            if (path == "/admin-masters-save" && ctx.Request.HttpMethod == "POST")
            {
                try
                {
                    // Every exception in this block, including write and reload errors, is
                    // answered as 400 with an invalid_json prefix.
                    string body = ReadBody(ctx.Request);
                    var o = _ser.Deserialize<Dictionary<string, object>>(body);
                    string txt = Str(o, "masters");
                    _ser.DeserializeObject(txt);   // 校验 JSON 语法
                    // The file is written only after the parse succeeds, so text with bad syntax
                    // never reaches disk; entry structure is not checked here, and bad entries are
                    // skipped during the reload.
                    File.WriteAllText(_cfg.mastersJson, txt, Encoding.UTF8);
                    _data = LoadData();            // 热重载, 无需重启
                    TryWriteJson(ctx, 200, new { ok = true });
                }
                catch (Exception ex) { TryWriteJson(ctx, 400, new { error = "invalid_json: " + ex.Message }); }
                return;
            }
            // 清空 output (所有已生成数模)
            if (path == "/admin-clear-output" && ctx.Request.HttpMethod == "POST")
            {
                try
                {
                    int cleared = 0;
                    // Deletes each code folder two levels below outputDir and counts them; series
                    // folders and loose files stay, and a failed delete ends with a 500 after the
                    // earlier deletions have already happened.
                    if (_cfg.outputDir != null && Directory.Exists(_cfg.outputDir))
                        foreach (var seriesDir in Directory.GetDirectories(_cfg.outputDir))
                            foreach (var cd in Directory.GetDirectories(seriesDir)) { Directory.Delete(cd, true); cleared++; }
                    TryWriteJson(ctx, 200, new { ok = true, cleared = cleared });
                }
                catch (Exception ex) { TryWriteJson(ctx, 500, new { error = ex.Message }); }
                return;
            }
            if (path == "/admin-config")
            {
                // The admin password itself is never sent, only whether one is set; apiKey is
                // returned in clear so the form can show it.
                var nxAll = DetectNxBinAll();
                TryWriteJson(ctx, 200, new
                {
                    port = _cfg.port, apiKey = _cfg.apiKey, hasAdminKey = !string.IsNullOrEmpty(_cfg.adminKey),
                    dataDir = _cfg.dataDir, mastersJson = _cfg.mastersJson, mastersDir = _cfg.mastersDir,
                    outputDir = _cfg.outputDir, jobsDir = _cfg.jobsDir, workDir = _cfg.workDir,
                    nxBin = _cfg.nxBin, nxBinAll = nxAll, queueLimit = _cfg.queueLimit, batchLimit = _cfg.batchLimit,
                    ratePerMin = _cfg.ratePerMin, outputTtlHours = _cfg.outputTtlHours
                });
                return;
            }
            if (path == "/admin-save" && ctx.Request.HttpMethod == "POST")
            {
                string body = ReadBody(ctx.Request);
                var o = _ser.Deserialize<Dictionary<string, object>>(body);
                // Numeric fields arrive as strings from the form inputs and Convert.ToInt32 parses
                // them; an empty or non-numeric value throws, becoming a 500 before the file is
                // written, while fields assigned earlier in this block stay changed in memory.
                if (o.ContainsKey("port")) _cfg.port = Convert.ToInt32(o["port"]);
                // apiKey is the only text field that may be cleared, and an empty value switches
                // to anonymous mode; empty values for the other text fields leave them unchanged.
                if (o.ContainsKey("apiKey")) _cfg.apiKey = Str(o, "apiKey");
                if (o.ContainsKey("adminKey") && Str(o, "adminKey").Length > 0) _cfg.adminKey = Str(o, "adminKey");
                if (o.ContainsKey("dataDir") && Str(o, "dataDir").Length > 0) _cfg.dataDir = Str(o, "dataDir");
                if (o.ContainsKey("mastersJson") && Str(o, "mastersJson").Length > 0) _cfg.mastersJson = Str(o, "mastersJson");
                if (o.ContainsKey("mastersDir") && Str(o, "mastersDir").Length > 0) _cfg.mastersDir = Str(o, "mastersDir");
                if (o.ContainsKey("outputDir") && Str(o, "outputDir").Length > 0) _cfg.outputDir = Str(o, "outputDir");
                if (o.ContainsKey("jobsDir") && Str(o, "jobsDir").Length > 0) _cfg.jobsDir = Str(o, "jobsDir");
                if (o.ContainsKey("workDir") && Str(o, "workDir").Length > 0) _cfg.workDir = Str(o, "workDir");
                if (o.ContainsKey("nxBin") && Str(o, "nxBin").Length > 0) _cfg.nxBin = Str(o, "nxBin");
                if (o.ContainsKey("queueLimit")) _cfg.queueLimit = Convert.ToInt32(o["queueLimit"]);
                if (o.ContainsKey("batchLimit")) _cfg.batchLimit = Convert.ToInt32(o["batchLimit"]);
                if (o.ContainsKey("ratePerMin")) _cfg.ratePerMin = Convert.ToInt32(o["ratePerMin"]);
                // Partial bodies are allowed: the model tab posts only outputTtlHours, so every
                // other setting stays as it was.
                if (o.ContainsKey("outputTtlHours")) _cfg.outputTtlHours = Convert.ToInt32(o["outputTtlHours"]);
                // Makes newly entered relative paths absolute, creates missing output, jobs and
                // work folders, and re-detects nxBin only if it is still empty. A changed port is
                // stored, but the running listener keeps its original prefix.
                ResolvePaths();
                WriteWorkerConfig();
                SaveConfigFile();
                TryWriteJson(ctx, 200, new { ok = true, nxBin = _cfg.nxBin });
                return;
            }
            // Any other admin path, including /admin and GET requests to the POST-only paths, gets
            // the admin page.
            TryWriteHtml(ctx, AdminPageHtml());
        }

        // 回环/任意
        static bool IsLoopback(IPAddress a)
        {
            // IPAddress.Any and IPv6Any count as loopback here, so a request whose RemoteEndPoint
            // reports an unspecified address passes the local-only checks.
            return IPAddress.IsLoopback(a) || a.Equals(IPAddress.Any) || a.Equals(IPAddress.IPv6Any);
        }

        // 探测所有已安装的 NX 版本目录 (%ProgramFiles%\Siemens\NX*\NXBIN)
        static List<string> DetectNxBinAll()
        {
            // Unlike AutoDetectNxBin, this collects every match, drops duplicates that arise when
            // two roots are the same folder, and sorts with the default string comparer so the
            // dropdown order is stable.
            var list = new List<string>();
            var roots = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Siemens"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Siemens"),
                @"C:\Program Files\Siemens"
            };
            foreach (var root in roots)
            {
                if (!Directory.Exists(root)) continue;
                foreach (var d in Directory.GetDirectories(root, "NX*"))
                {
                    var bin = Path.Combine(d, "NXBIN");
                    if (File.Exists(Path.Combine(bin, "run_journal.exe")) && !list.Contains(bin)) list.Add(bin);
                }
            }
            list.Sort();
            return list;
        }

        // 生成/覆盖 worker-config.txt (与 GenServer 同目录)
        static void WriteWorkerConfig()
        {
            try
            {
                // Overwrites the previous worker-config.txt beside the config file; a failure is
                // only logged and is not reported to the admin caller.
                var wc = new System.Text.StringBuilder();
                wc.AppendLine("jobsDir=" + _cfg.jobsDir);
                wc.AppendLine("outputDir=" + _cfg.outputDir);
                wc.AppendLine("mastersDir=" + _cfg.mastersDir);
                wc.AppendLine("workDir=" + _cfg.workDir);
                wc.AppendLine("nxBin=" + _cfg.nxBin);
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(_cfgPath) ?? ".", "worker-config.txt"), wc.ToString(), Encoding.UTF8);
            }
            catch (Exception ex) { Console.WriteLine("[GenServer] worker-config.txt 写失败: " + ex.Message); }
        }

        // 写回 genserver-config.json (密钥等保留, 目录/端口更新)
        static void SaveConfigFile()
        {
            // The whole config object is serialized, including apiKey, adminKey and the absolute
            // paths and nxBin filled in by ResolvePaths, so relative entries from the original
            // file are replaced.
            string txt = _ser.Serialize(_cfg);
            File.WriteAllText(_cfgPath, txt, Encoding.UTF8);
            Console.WriteLine("[GenServer] 配置已保存: " + _cfgPath);
        }

        /// <summary>
        /// The ampersand is replaced first so the entities added afterwards are not escaped twice;
        /// single quotes are left alone because the output goes into double-quoted attributes and
        /// element text.
        /// </summary>
        static string HtmlEnc(string s) { return (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;"); }

        static string AdminLoginHtml()
        {
            // The page posts the password as JSON to /admin-login; on success the browser stores
            // the response cookie and the script loads /admin, which then passes the cookie check.
            return @"<!DOCTYPE html><html lang='zh'><head><meta charset='utf-8'>
<title>NX 生成服务 · 登录</title>
<style>body{font-family:'Microsoft YaHei',sans-serif;display:flex;align-items:center;justify-content:center;height:100vh;margin:0;background:#f0f2f5}
.card{background:#fff;padding:40px;border-radius:8px;box-shadow:0 2px 16px rgba(0,0,0,.12);width:320px;text-align:center}
h1{font-size:18px;margin:0 0 24px;color:#1b4f8c}
input{width:100%;padding:10px;font-size:15px;box-sizing:border-box;border:1px solid #ccc;border-radius:4px;margin-bottom:16px}
button{width:100%;padding:10px;font-size:15px;background:#0a6;color:#fff;border:none;border-radius:4px;cursor:pointer}
button:hover{background:#086}#err{color:#c62828;font-size:13px;margin-top:12px;min-height:18px}</style></head><body>
<div class='card'>
<h1>NX 生成服务 · 管理登录</h1>
<input id='pwd' type='password' placeholder='请输入管理密码' autofocus>
<button onclick='login()'>登录</button>
<div id='err'></div>
</div>
<script>
document.getElementById('pwd').addEventListener('keydown',function(e){if(e.key==='Enter')login();});
function login(){
  var p=document.getElementById('pwd').value;
  fetch('/admin-login',{method:'POST',body:JSON.stringify({pwd:p})})
    .then(function(r){return r.json().then(function(j){return {ok:r.ok,j:j};});})
    .then(function(o){
      if(o.ok){ location.href='/admin'; }
      else { document.getElementById('err').textContent='密码错误'; }
    })
    .catch(function(){document.getElementById('err').textContent='登录失败，请重试';});
}
</script></body></html>";
        }

        static string AdminPageHtml()
        {
            var nxAll = DetectNxBinAll();
            var sb = new System.Text.StringBuilder();
            // One option per detected install, with the current nxBin marked selected; value and
            // label are both HTML-encoded because install paths are inserted into markup.
            foreach (var n in nxAll) sb.Append("<option value=\"").Append(HtmlEnc(n)).Append("\"").Append(n == _cfg.nxBin ? " selected" : "").Append(">").Append(HtmlEnc(n)).Append("</option>");
            // The script fills the form from /admin-config and /admin-masters and saves through
            // /admin-save, /admin-masters-save and /admin-clear-output. nxBin comes from the
            // dropdown and falls back to the text box only when the empty option is chosen; the
            // adminKey box starts empty, which leaves the key unchanged on save.
            return @"<!DOCTYPE html><html lang='zh'><head><meta charset='utf-8'>
<title>NX 生成服务配置</title>
<style>body{font-family:'Microsoft YaHei',sans-serif;max-width:760px;margin:0 auto;padding:0 16px;color:#222}
.tabs{display:flex;border-bottom:2px solid #ddd;margin:20px 0 0}
.tabs .tab{padding:12px 24px;font-size:15px;cursor:pointer;color:#666;border-bottom:3px solid transparent;margin-bottom:-2px}
.tabs .tab.active{color:#1b4f8c;border-bottom-color:#1b4f8c;font-weight:bold}
.panel{display:none}.panel.active{display:block;padding-top:16px}
label{display:block;margin:14px 0 4px;font-size:13px;color:#555}
input,select,textarea{width:100%;padding:8px;font-size:14px;box-sizing:border-box;border:1px solid #ccc;border-radius:4px}
button{margin-top:20px;padding:10px 24px;font-size:15px;background:#0a6;color:#fff;border:none;border-radius:4px;cursor:pointer}
button:hover{background:#086}.btn2{background:#4a90d9}.btn3{background:#c62828}
.hint{font-size:12px;color:#999;margin-top:2px}
.msg{margin-top:12px;font-weight:bold}</style></head><body>
<div class='tabs'>
  <div class='tab active' id='tabUg' onclick='switchTab(1)'>UG 配置</div>
  <div class='tab' id='tabParam' onclick='switchTab(2)'>参数配置</div>
  <div class='tab' id='tabModel' onclick='switchTab(3)'>模型管理</div>
</div>

<div class='panel active' id='panelUg'>
<h1 style='font-size:18px'>UG / NX 部署配置</h1>
<p class='hint'>保存后需重启 GenServer 使端口/密钥生效（目录项即时生效）。</p>
<label>NX 版本目录 (NXBIN)</label>
<select id='nxBin'>" + sb.ToString() + @"<option value=''>（未探测到，手动填下方）</option></select>
<input id='nxBinCustom' placeholder='手动填 NXBIN 完整路径，如 C:\Program Files\Siemens\NX2506\NXBIN'>
<label>数据源目录 dataDir</label><input id='dataDir'>
<label>母模目录 mastersDir</label><input id='mastersDir'>
<label>masters.json 路径</label><input id='mastersJson'>
<label>输出目录 outputDir (留存不删)</label><input id='outputDir'>
<label>任务目录 jobsDir</label><input id='jobsDir'>
<label>工作目录 workDir</label><input id='workDir'>
<label>端口 port</label><input id='port' type='number'>
<label>API Key (留空=匿名模式)</label><input id='apiKey'>
<label>管理页密码 adminKey (留空=仅本机可访问)</label><input id='adminKey' type='password'>
<label>队列上限 queueLimit</label><input id='queueLimit' type='number'>
<label>批量上限 batchLimit</label><input id='batchLimit' type='number'>
<label>限流 ratePerMin</label><input id='ratePerMin' type='number'>
<button onclick='save()'>保存配置</button><div class='msg' id='msg'></div>
</div>

<div class='panel' id='panelParam'>
<h1 style='font-size:18px'>参数映射配置</h1>
<p class='hint'>母模 ↔ 目录参数的映射表（expressionMap / switchRules / exports）。保存后即时热重载，无需重启。</p>
<textarea id='mastersTxt' rows='26' style='font-family:Consolas,monospace;font-size:12px'></textarea>
<button onclick='saveMasters()' class='btn2'>保存参数映射</button><div class='msg' id='msgM'></div>
</div>

<div class='panel' id='panelModel'>
<h1 style='font-size:18px'>模型管理</h1>
<p class='hint'>管理已生成的数模（output 目录）：手动清理 或 设置定时清理。</p>
<hr style='margin:20px 0 8px'>
<h2 style='font-size:15px'>定时清理</h2>
<label>生成结果留存时长 outputTtlHours (小时, 0=永不清空)</label><input id='outputTtlHours' type='number'>
<p class='hint'>设 0 = 永不清空；设 N = 生成后 N 小时自动删除。保存后即时生效。</p>
<button onclick='saveTtl()'>保存定时清理</button><div class='msg' id='msgT'></div>
<hr style='margin:24px 0 8px'>
<h2 style='font-size:15px'>手动清理</h2>
<p class='hint'>立即删除 output 目录下所有已生成的数模。清空后重新生成需重新排队。</p>
<button onclick='clearOutput()' class='btn3'>清空全部生成数模</button><div class='msg' id='msgC'></div>
</div>

<script>
function switchTab(n){
  document.getElementById('tabUg').className='tab'+(n===1?' active':'');
  document.getElementById('tabParam').className='tab'+(n===2?' active':'');
  document.getElementById('tabModel').className='tab'+(n===3?' active':'');
  document.getElementById('panelUg').className='panel'+(n===1?' active':'');
  document.getElementById('panelParam').className='panel'+(n===2?' active':'');
  document.getElementById('panelModel').className='panel'+(n===3?' active':'');
}
fetch('/admin-config').then(r=>r.json()).then(c=>{
  document.getElementById('dataDir').value=c.dataDir||'';
  document.getElementById('mastersDir').value=c.mastersDir||'';
  document.getElementById('mastersJson').value=c.mastersJson||'';
  document.getElementById('outputDir').value=c.outputDir||'';
  document.getElementById('jobsDir').value=c.jobsDir||'';
  document.getElementById('workDir').value=c.workDir||'';
  document.getElementById('port').value=c.port;
  document.getElementById('apiKey').value=c.apiKey||'';
  document.getElementById('queueLimit').value=c.queueLimit;
  document.getElementById('batchLimit').value=c.batchLimit;
  document.getElementById('ratePerMin').value=c.ratePerMin;
  document.getElementById('outputTtlHours').value=c.outputTtlHours;
  var nb=document.getElementById('nxBin');
  if(c.nxBin && !nb.value){document.getElementById('nxBinCustom').value=c.nxBin;}
});
fetch('/admin-masters').then(r=>r.json()).then(j=>{ document.getElementById('mastersTxt').value=j.masters||'{}'; });
function save(){
  var body={
    dataDir:document.getElementById('dataDir').value,
    mastersDir:document.getElementById('mastersDir').value,
    mastersJson:document.getElementById('mastersJson').value,
    outputDir:document.getElementById('outputDir').value,
    jobsDir:document.getElementById('jobsDir').value,
    workDir:document.getElementById('workDir').value,
    port:document.getElementById('port').value,
    apiKey:document.getElementById('apiKey').value,
    adminKey:document.getElementById('adminKey').value,
    queueLimit:document.getElementById('queueLimit').value,
    batchLimit:document.getElementById('batchLimit').value,
    ratePerMin:document.getElementById('ratePerMin').value,
    outputTtlHours:document.getElementById('outputTtlHours').value,
    nxBin:(document.getElementById('nxBin').value||document.getElementById('nxBinCustom').value)
  };
  fetch('/admin-save',{method:'POST',body:JSON.stringify(body)}).then(r=>r.json()).then(j=>{
    document.getElementById('msg').textContent=j.ok?('已保存, NX目录='+j.nxBin):('失败: '+JSON.stringify(j));
  });
}
function saveMasters(){
  fetch('/admin-masters-save',{method:'POST',body:JSON.stringify({masters:document.getElementById('mastersTxt').value})})
    .then(r=>r.json()).then(j=>{
      document.getElementById('msgM').textContent=j.ok?'已保存并热重载':('失败: '+JSON.stringify(j));
    });
}
function clearOutput(){
  if(!confirm('确认清空全部已生成的数模？此操作不可撤销。')) return;
  fetch('/admin-clear-output',{method:'POST'})
    .then(r=>r.json()).then(j=>{
      document.getElementById('msgC').textContent=j.ok?('已清空 '+j.cleared+' 个型号'):('失败: '+JSON.stringify(j));
    });
}
function saveTtl(){
  fetch('/admin-save',{method:'POST',body:JSON.stringify({outputTtlHours:document.getElementById('outputTtlHours').value})})
    .then(r=>r.json()).then(j=>{
      document.getElementById('msgT').textContent=j.ok?('已保存定时清理设置'):('失败: '+JSON.stringify(j));
    });
}
</script></body></html>";
        }

        static void TryWriteHtml(HttpListenerContext ctx, string html)
        {
            try
            {
                // Content length is set from the encoded byte count, not the string length, since
                // Chinese text takes several bytes each in UTF-8; write errors are ignored.
                var b = Encoding.UTF8.GetBytes(html);
                ctx.Response.StatusCode = 200; ctx.Response.ContentType = "text/html; charset=utf-8"; ctx.Response.ContentLength64 = b.Length;
                ctx.Response.OutputStream.Write(b, 0, b.Length); ctx.Response.Close();
            }
            catch { }
        }

        // ───────────────────────── 限流 ─────────────────────────

        static readonly object _rateLock = new object();
        static bool RateOk(string key)
        {
            lock (_rateLock)
            {
                // Fixed windows reset at each UTC minute boundary rather than sliding: with
                // ratePerMin 60, a key can make 60 calls in the last second of one minute and 60
                // more in the first second of the next.
                long win = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMinute;
                if (win != _rateWindowStart) { _rate.Clear(); _rateWindowStart = win; }
                int c; _rate.TryGetValue(key, out c);
                // A ratePerMin of 0 or less rejects every request, and the count grows only for
                // accepted calls.
                if (c >= _cfg.ratePerMin) return false;
                _rate[key] = c + 1;
                return true;
            }
        }

        // ───────────────────────── 生成 ─────────────────────────

        static void HandleGen(HttpListenerContext ctx, List<Dictionary<string, object>> items)
        {
            List<string> hits = new List<string>();
            List<JobItem> miss = new List<JobItem>();
            // Items are handled in order, and the first invalid one aborts the whole request with
            // 400 before any job is written, so a batch is all-or-nothing.
            foreach (var d in items)
            {
                string series = Str(d, "series");
                string code = Str(d, "code");
                // params must be a JSON object; a missing key, null or an array gives
                // invalid_params.
                Dictionary<string, object> pars = d.ContainsKey("params") ? d["params"] as Dictionary<string, object> : null;
                if (pars == null) { TryWriteJson(ctx, 400, new { error = "invalid_params" }); return; }
                string err = Validate(series, code, pars);
                if (err != null) { TryWriteJson(ctx, 400, new { error = err }); return; }
                MasterSpec m = _data.Masters.ContainsKey(series) ? _data.Masters[series] : null;
                // Items whose export files all exist already are reported as hits and not queued;
                // only misses go into the job.
                if (OutputHit(series, code, m))
                    hits.Add(code);
                else
                    miss.Add(new JobItem { series = series, code = code, @params = pars });
            }

            // When every item is a hit, no job, id or token is created, and the reply lists only
            // the hit codes.
            if (miss.Count == 0)
            {
                TryWriteJson(ctx, 200, new { ok = true, hit = hits });
                return;
            }
            // 队列满保护 (检查与写入在同一锁内, 并发请求不会越过上限)
            Job job;
            // The lock is shared with RateOk, so rate checks wait while a job is written; with
            // queueLimit 5 and five job_*.json files present, the next request gets queue_busy.
            lock (_rateLock)
            {
                if (CountQueued() >= _cfg.queueLimit) { TryWriteJson(ctx, 429, new { error = "queue_busy" }); return; }
                // id is the first 12 hex characters of a GUID and names every job file; the token
                // is a separate 32-character GUID that /file and /files must present.
                job = new Job
                {
                    id = Guid.NewGuid().ToString("N").Substring(0, 12),
                    token = Guid.NewGuid().ToString("N"),
                    items = miss,
                    created = DateTime.UtcNow.Ticks
                };
                WriteJob(job);
            }
            TryWriteJson(ctx, 200, new { jobId = job.id, token = job.token, hit = hits });
        }

        /// <summary>
        /// Checks run in a fixed order and return the first failure: unknown series, non-parametric
        /// series, bad code format, invalid parameter combination, a code that differs from the
        /// template render, a code in the standard grid CSV, and no master spec; null means valid.
        /// </summary>
        static string Validate(string series, string code, Dictionary<string, object> pars)
        {
            Series s;
            if (!_data.Series.TryGetValue(series, out s)) return "unknown_series";
            if (!ParametricEngine.IsParametric(s)) return "not_parametric";
            // Codes must start with an ASCII letter or digit and continue with letters, digits,
            // '_' or '-', e.g. AB-12_x passes while _AB or A.B fail, which keeps the code usable
            // as a folder and file name.
            if (string.IsNullOrEmpty(code) || !Regex.IsMatch(code, @"^[A-Za-z0-9][A-Za-z0-9_\-]*$")) return "invalid_code";
            if (ParametricEngine.ValidateCombo(s, pars) != null) return "invalid_params";
            string rendered = ParametricEngine.RenderCode(s.modelCodeTemplate, pars);
            // The caller's code must equal, ignoring case, the template rendered from the
            // parameters, so a code cannot be paired with parameters that describe another model.
            if (rendered == null || !string.Equals(rendered, code, StringComparison.OrdinalIgnoreCase)) return "code_mismatch";
            HashSet<string> codes;
            // Codes listed in the series CSV are refused with standard_grid and are not generated.
            if (_data.GridCodes.TryGetValue(series, out codes) && codes.Contains(code)) return "standard_grid";
            if (!_data.Masters.ContainsKey(series)) return "no_master";
            return null;
        }

        static int CountQueued()
        {
            // A read error returns int.MaxValue, so HandleGen treats the queue as full and answers
            // queue_busy instead of writing into an unreadable folder.
            try { return Directory.GetFiles(_cfg.jobsDir, "job_*.json").Length; }
            catch { return int.MaxValue; }
        }

        // 写任务: 母模关键参数内联 (worker 不依赖 masters.json)
        static void WriteJob(Job job)
        {
            // Despite the .json suffix, the job file is line-based text: each item has an ITEM
            // line, SERIES, CODE, one PARAM line per parameter, then MASTER, MAP, SW and EXP lines
            // from the master spec, and END.
            string tmp = Path.Combine(_cfg.jobsDir, "job_" + job.id + ".json");
            var sb = new StringBuilder();
            foreach (var it in job.items)
            {
                sb.AppendLine("ITEM");
                sb.AppendLine("SERIES=" + it.series);
                sb.AppendLine("CODE=" + it.code);
                foreach (var kv in it.@params ?? new Dictionary<string, object>())
                    sb.AppendLine("PARAM " + kv.Key + "=" + Convert.ToString(kv.Value, CultureInfo.InvariantCulture));
                MasterSpec m;
                if (_data.Masters.TryGetValue(it.series, out m) && m != null)
                {
                    sb.AppendLine("MASTER=" + m.masterPart);
                    foreach (var kv in m.expressionMap ?? new Dictionary<string, string>()) sb.AppendLine("MAP " + kv.Key + "=" + kv.Value);
                    // Switch rules need at least four fields: [a,b,c,d] is written as SW a,b=c,d,
                    // extra fields are ignored and shorter rules are skipped.
                    foreach (var sw in m.switchRules ?? new List<List<string>>())
                        if (sw != null && sw.Count >= 4) sb.AppendLine("SW " + sw[0] + "," + sw[1] + "=" + sw[2] + "," + sw[3]);
                    // Exports follow the same rule as ExportsOf, except that a spec with no
                    // exports map writes no EXP line at all.
                    foreach (var kv in m.exports ?? new Dictionary<string, object>())
                        if (kv.Key == "step" || Convert.ToBoolean(kv.Value)) sb.AppendLine("EXP " + kv.Key + "=1");
                }
                sb.AppendLine("END");
            }
            // The job file is written before the token file, so for a short time a status query
            // can see the job as queued while /file still answers bad_token.
            File.WriteAllText(tmp, sb.ToString(), Encoding.UTF8);
            File.WriteAllText(Path.Combine(_cfg.jobsDir, "job_" + job.id + ".tok"), job.token, Encoding.UTF8);
        }

        /// <summary>
        /// Reads the .done format: lines between ITEM and END set one item's SERIES, CODE, OK, HIT,
        /// ERROR and FILE values, while OK= and ERROR= outside a block describe the whole job.
        /// Lines without '=' and unknown keys are ignored, and OK and HIT are true only for the
        /// value 1.
        /// </summary>
        static JobResult ParseDone(string text)
        {
            var r = new JobResult { items = new List<JobItemResult>() };
            JobItemResult cur = null;
            foreach (var line in text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None))
            {
                string s = line.Trim();
                if (s.Length == 0) continue;
                // Example: ITEM, CODE=AB-12, OK=1, FILE=AB-12.stp, END gives one item with ok true
                // and files [AB-12.stp]; a FILE line outside a block is dropped.
                if (s == "ITEM") { cur = new JobItemResult { files = new List<string>() }; r.items.Add(cur); continue; }
                // Without an END, lines keep going to the current item until the next ITEM starts
                // a new one.
                if (s == "END") { cur = null; continue; }
                if (cur != null)
                {
                    int eq = s.IndexOf('=');
                    if (eq < 0) continue;
                    string k = s.Substring(0, eq).Trim(), v = s.Substring(eq + 1).Trim();
                    if (k == "SERIES") cur.series = v;
                    else if (k == "CODE") cur.code = v;
                    else if (k == "OK") cur.ok = v == "1";
                    else if (k == "HIT") cur.hit = v == "1";
                    else if (k == "ERROR") cur.error = v;
                    else if (k == "FILE") cur.files.Add(v);
                }
                else
                {
                    if (s.StartsWith("OK=")) r.ok = s.Substring(3).Trim() == "1";
                    else if (s.StartsWith("ERROR=")) r.error = s.Substring(6).Trim();
                }
            }
            return r;
        }

        static object JobStatus(string id)
        {
            // The id must consist only of characters SafeName keeps, so ids containing dots or
            // slashes are refused before any path is built; an empty id becomes "_" and also fails
            // the comparison.
            if (id == null || !SafeName(id).Equals(id, StringComparison.OrdinalIgnoreCase)) return new { error = "invalid_job" };
            var basePath = Path.Combine(_cfg.jobsDir, "job_" + id);
            // States are tested in the order queued, running, done, failed, archived, so if two
            // state files exist together, the earlier one decides.
            if (File.Exists(basePath + ".json")) return new { state = "queued" };
            if (File.Exists(basePath + ".running"))
            {
                string prog = basePath + ".prog";
                if (File.Exists(prog))
                {
                    try
                    {
                        object done = null, total = null;
                        foreach (var pl in File.ReadAllLines(prog, Encoding.UTF8))
                        {
                            string p = pl.Trim();
                            // The progress file supplies DONE= and TOTAL= values, returned as
                            // strings; a file with neither falls back to a plain running state,
                            // and read errors are ignored.
                            if (p.StartsWith("DONE=")) done = p.Substring(5).Trim();
                            else if (p.StartsWith("TOTAL=")) total = p.Substring(6).Trim();
                        }
                        if (done != null || total != null) return new { state = "running", done = done, total = total };
                    }
                    catch { }
                }
                return new { state = "running" };
            }
            if (File.Exists(basePath + ".done"))
            {
                // done returns the overall ok flag and every item with its files, hit flag and
                // error, parsed from the .done file.
                var r = ParseDone(File.ReadAllText(basePath + ".done", Encoding.UTF8));
                return new { state = "done", ok = r.ok, items = r.items };
            }
            if (File.Exists(basePath + ".failed")) return new { state = "failed", error = File.ReadAllText(basePath + ".failed", Encoding.UTF8) };
            // A job file found under archived is reported as done with ok true and no item
            // details.
            if (File.Exists(Path.Combine(_cfg.jobsDir, "archived", "job_" + id + ".json"))) return new { state = "done", ok = true };
            return new { error = "job_not_found" };
        }

        static void ServeModelZip(HttpListenerContext ctx, string jobId, string token, string code)
        {
            // The token is checked without consuming it, so per-model downloads can repeat until
            // /files archives the job.
            var r = TokenOk(jobId, token, false);
            if (r.ContainsKey("error")) { TryWriteJson(ctx, 401, new { error = r["error"] }); return; }
            if (code == null || !Regex.IsMatch(code, @"^[A-Za-z0-9][A-Za-z0-9_\-]*$")) { TryWriteJson(ctx, 400, new { error = "invalid_code" }); return; }
            var doneF = Path.Combine(_cfg.jobsDir, "job_" + jobId + ".done");
            if (!File.Exists(doneF)) { TryWriteJson(ctx, 404, new { error = "job_not_done" }); return; }
            var res = ParseDone(File.ReadAllText(doneF, Encoding.UTF8));
            JobItemResult item = null;
            // Items are matched by exact, case-sensitive code; the first match wins, and it must
            // carry OK=1.
            foreach (var it in res.items ?? new List<JobItemResult>()) { if (it.code == code) { item = it; break; } }
            if (item == null || !item.ok) { TryWriteJson(ctx, 404, new { error = "item_not_found" }); return; }
            string dir = Path.Combine(_cfg.outputDir, SafeName(item.series), SafeName(code));
            // Only the files listed as FILE lines for that item are zipped from its output folder;
            // listed files that no longer exist are skipped by WriteZipEntries.
            WriteZip(ctx, dir, item.files);
        }

        static void ServeJobZip(HttpListenerContext ctx, string jobId, string token)
        {
            // The done file is checked before the token, so an unknown or unfinished job answers
            // 404 and only finished jobs reach the consuming token check.
            var doneF = Path.Combine(_cfg.jobsDir, "job_" + jobId + ".done");
            JobResult jr = null;
            if (File.Exists(doneF)) { try { jr = ParseDone(File.ReadAllText(doneF, Encoding.UTF8)); } catch { } }
            if (jr == null) { TryWriteJson(ctx, 404, new { error = "job_not_done" }); return; }
            var r = TokenOk(jobId, token, true);   // 消费式
            if (r.ContainsKey("error")) { TryWriteJson(ctx, 401, new { error = r["error"] }); return; }
            // Entries are named code/file so files from several models stay apart in one archive;
            // after this call the token is deleted and .done is archived, so a repeat call answers
            // 404.
            var entries = new List<Tuple<string, string>>();
            foreach (var it in jr.items ?? new List<JobItemResult>())
            {
                if (!it.ok) continue;
                string dir = Path.Combine(_cfg.outputDir, SafeName(it.series), SafeName(it.code));
                foreach (var f in it.files ?? new List<string>())
                    entries.Add(Tuple.Create(Path.Combine(dir, f), SafeName(it.code) + "/" + f));
            }
            WriteZipEntries(ctx, entries);
        }

        // 校验并(可选)归档 job 文件。返回 {error} 或空
        static Dictionary<string, object> TokenOk(string jobId, string token, bool consume)
        {
            // Success is an empty dictionary and failure a dictionary holding an error key; a
            // missing token file and a wrong token both give bad_token.
            if (jobId == null || token == null || !SafeName(jobId).Equals(jobId, StringComparison.OrdinalIgnoreCase))
                return new Dictionary<string, object> { { "error", "invalid_job" } };
            string basePath = Path.Combine(_cfg.jobsDir, "job_" + jobId);
            string tokF = basePath + ".tok";
            if (!File.Exists(tokF)) return new Dictionary<string, object> { { "error", "bad_token" } };
            // The stored text is trimmed before comparison, so a trailing newline in the token
            // file still matches.
            if (File.ReadAllText(tokF, Encoding.UTF8).Trim() != token) return new Dictionary<string, object> { { "error", "bad_token" } };
            if (consume)
            {
                string arch = Path.Combine(_cfg.jobsDir, "archived");
                Directory.CreateDirectory(arch);
                // Consuming moves the .json, .running and .done files into archived, replacing
                // older copies there, then deletes the token, which ends access through both /file
                // and /files.
                foreach (var ext in new[] { ".json", ".running", ".done" })
                {
                    string src = basePath + ext;
                    if (File.Exists(src)) { var dst = Path.Combine(arch, Path.GetFileName(src)); if (File.Exists(dst)) File.Delete(dst); File.Move(src, dst); }
                }
                try { File.Delete(tokF); } catch { }
            }
            return new Dictionary<string, object>();
        }

        // 预览 STEP: /preview/{series}/{code}.stp
        static void ServePreview(HttpListenerContext ctx, string rel)
        {
            // rel is the path after /preview/; the first segment is the series, the last the file
            // name, and middle segments are ignored, so preview/S1/x/AB-12.stp reads
            // outputDir/S1/AB-12/AB-12.stp.
            string[] parts = rel.Split(new[] { '/' });
            if (parts.Length < 2) { TryWriteJson(ctx, 404, new { error = "not_found" }); return; }
            string series = parts[0];
            string file = parts[parts.Length - 1];
            // Only .stp or .step names pass; the folder is the file name without extension, so
            // AB-12.step is looked up as AB-12/AB-12.step.
            if (!Regex.IsMatch(series, @"^[A-Za-z0-9][A-Za-z0-9_\-]*$") || !Regex.IsMatch(file, @"^[A-Za-z0-9][A-Za-z0-9_\-]*\.(stp|step)$"))
            { TryWriteJson(ctx, 400, new { error = "invalid_path" }); return; }
            string path = Path.Combine(_cfg.outputDir, SafeName(series), Path.GetFileNameWithoutExtension(file), file);
            // 直接读 step 文件
            if (!File.Exists(path)) { TryWriteJson(ctx, 404, new { error = "not_generated" }); return; }
            var bytes = File.ReadAllBytes(path);
            ctx.Response.StatusCode = 200; ctx.Response.ContentType = "application/octet-stream";
            // Inline disposition lets a browser viewer open the file in place; the whole file is
            // read into memory before sending.
            ctx.Response.AddHeader("Content-Disposition", "inline; filename=\"" + file + "\"");
            ctx.Response.ContentLength64 = bytes.Length; ctx.Response.OutputStream.Write(bytes, 0, bytes.Length); ctx.Response.Close();
        }

        static void ServeDownloadZip(HttpListenerContext ctx, string series, string code, string fmt)
        {
            // series and code must pass the same pattern as in Validate, so SafeName leaves them
            // unchanged and the folder matches the one OutputHit checks.
            if (series == null || code == null || !Regex.IsMatch(series, @"^[A-Za-z0-9][A-Za-z0-9_\-]*$") || !Regex.IsMatch(code, @"^[A-Za-z0-9][A-Za-z0-9_\-]*$"))
            { TryWriteJson(ctx, 400, new { error = "invalid_code" }); return; }
            string dir = Path.Combine(_cfg.outputDir, SafeName(series), SafeName(code));
            if (!Directory.Exists(dir)) { TryWriteJson(ctx, 404, new { error = "not_generated" }); return; }
            var files = Directory.GetFiles(dir).Select(f => Path.GetFileName(f)).ToList();
            if (files.Count == 0) { TryWriteJson(ctx, 404, new { error = "not_generated" }); return; }
            // fmt 参数 (iges/stl/x_t/prt) → 只回传指定格式单文件
            if (!string.IsNullOrEmpty(fmt))
            {
                string ext;
                // fmt may be an export type or an extension: step maps to .stp through ExtMap, x_t
                // is no ExtMap key but the fallback list accepts it as .x_t, and anything else,
                // such as pdf, gives invalid_fmt.
                if (!ExtMap.TryGetValue(fmt.ToLowerInvariant(), out ext))
                {
                    string anyExt = "." + fmt.TrimStart('.');
                    if (anyExt == ".stp" || anyExt == ".x_t" || anyExt == ".igs" || anyExt == ".stl" || anyExt == ".prt") ext = anyExt;
                    else { TryWriteJson(ctx, 400, new { error = "invalid_fmt" }); return; }
                }
                // The single file is named code plus extension, the same name OutputHit checks.
                string path = Path.Combine(dir, code + ext);
                if (!File.Exists(path)) { TryWriteJson(ctx, 404, new { error = "fmt_not_generated" }); return; }
                var bytes = File.ReadAllBytes(path);
                ctx.Response.StatusCode = 200; ctx.Response.ContentType = "application/octet-stream";
                ctx.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + code + ext + "\"");
                ctx.Response.ContentLength64 = bytes.Length; ctx.Response.OutputStream.Write(bytes, 0, bytes.Length); ctx.Response.Close();
                return;
            }
            // Without fmt, every file currently in the folder is zipped, whatever any job listed.
            WriteZip(ctx, dir, files);
        }

        static void WriteZip(HttpListenerContext ctx, string dir, List<string> files)
        {
            // Entries keep only the file name, so this archive is flat.
            var entries = new List<Tuple<string, string>>();
            foreach (var f in files ?? new List<string>())
                entries.Add(Tuple.Create(Path.Combine(dir, f), Path.GetFileName(f)));
            WriteZipEntries(ctx, entries);
        }

        static void WriteZipEntries(HttpListenerContext ctx, List<Tuple<string, string>> entries)
        {
            // The archive is built fully in memory: leaveOpen true keeps ms usable after the
            // ZipArchive is disposed, and disposal must come first because it writes the central
            // directory that ToArray then captures.
            using (var ms = new MemoryStream())
            {
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    // Source files that do not exist are skipped, so a list with no existing files
                    // still yields a valid empty archive with status 200.
                    foreach (var t in entries)
                        if (File.Exists(t.Item1))
                            using (var es = zip.CreateEntry(t.Item2).Open())
                            { var bytes = File.ReadAllBytes(t.Item1); es.Write(bytes, 0, bytes.Length); }
                }
                var data = ms.ToArray();
                ctx.Response.StatusCode = 200; ctx.Response.ContentType = "application/zip";
                // The download name is the same for every archive, whatever series or codes it
                // holds.
                ctx.Response.AddHeader("Content-Disposition", "attachment; filename=\"beltadex_gen.zip\"");
                ctx.Response.ContentLength64 = data.Length; ctx.Response.OutputStream.Write(data, 0, data.Length); ctx.Response.Close();
            }
        }

        // ───────────────────────── 清理 ─────────────────────────

        static void SweepWork()
        {
            try
            {
                // Work subfolders whose last-write time is older than workTtlHours are deleted,
                // and a folder that cannot be deleted is left for the next sweep.
                var cutoff = DateTime.UtcNow.AddHours(-_cfg.workTtlHours);
                foreach (var d in Directory.GetDirectories(_cfg.workDir))
                    if (Directory.GetLastWriteTimeUtc(d) < cutoff) { try { Directory.Delete(d, true); } catch { } }
                var arch = Path.Combine(_cfg.jobsDir, "archived");
                Directory.CreateDirectory(arch);
                var archCut = DateTime.UtcNow.AddHours(-_cfg.jobArchiveHours);
                // Done files older than jobArchiveHours move into archived and lose their token;
                // job_ab12.done drops job_ab12.tok through ChangeExtension, so old results can no
                // longer be fetched through /file or /files.
                foreach (var f in Directory.GetFiles(_cfg.jobsDir, "job_*.done"))
                    if (File.GetLastWriteTimeUtc(f) < archCut)
                    {
                        var dst = Path.Combine(arch, Path.GetFileName(f));
                        if (File.Exists(dst)) File.Delete(dst);
                        File.Move(f, dst);
                        try { var tok = Path.ChangeExtension(f, ".tok"); if (File.Exists(tok)) File.Delete(tok); } catch { }
                    }
                // output 清理 (outputTtlHours=0 永不清空)
                if (_cfg.outputTtlHours > 0)
                {
                    var outCut = DateTime.UtcNow.AddHours(-_cfg.outputTtlHours);
                    // Only code folders two levels down are aged out, and series folders remain
                    // even when empty. An error in one stage, such as a missing workDir, skips the
                    // remaining stages of this sweep.
                    foreach (var series in Directory.GetDirectories(_cfg.outputDir))
                        foreach (var cd in Directory.GetDirectories(series))
                            if (Directory.GetLastWriteTimeUtc(cd) < outCut) { try { Directory.Delete(cd, true); } catch { } }
                }
            }
            catch (Exception ex) { Console.WriteLine("[GenServer] 清理异常: " + ex.Message); }
        }

        // ───────────────────────── 工具 ─────────────────────────

        static string Str(Dictionary<string, object> d, string key)
        {
            // Missing keys and null values both give an empty string, which callers treat as not
            // provided; other values go through Convert.ToString, so numbers become text.
            return d.ContainsKey(key) && d[key] != null ? Convert.ToString(d[key]) : "";
        }

        static string ReadBody(HttpListenerRequest req)
        {
            // Reads the whole body as UTF-8 with no size limit; disposing the reader also closes
            // the request stream.
            using (var sr = new StreamReader(req.InputStream, Encoding.UTF8)) return sr.ReadToEnd();
        }

        /// <summary>
        /// Writes a JSON reply with the given status and closes the response; any exception, for
        /// example from a client that has disconnected or a response already closed, is swallowed
        /// so error paths do not throw again.
        /// </summary>
        static void TryWriteJson(HttpListenerContext ctx, int code, object obj)
        {
            try
            {
                var bytes = Encoding.UTF8.GetBytes(_ser.Serialize(obj));
                ctx.Response.StatusCode = code;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch { }
        }
    }
}
