/*
 * Runs a real generation server process through GenServer (see TestUtil.cs) and checks the HTTP
 * status and the JSON "error" code of the job, download and admin routes. No worker process is
 * started here, so accepted jobs stay queued and nothing is ever generated. The last test calls
 * ParametricEngine directly on an in-memory series to check value matching, rules and model-code
 * rendering.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SelreTra.Core;
using Xunit;

namespace SelreTra.Tests
{
    public class GenServerTests
    {
        /// <summary>
        /// A request whose code SC32-75 agrees with bore 32 and stroke 75, so several tests use it
        /// as an accepted job.
        /// </summary>
        const string Gen3275 = "{\"series\":\"SC\",\"code\":\"SC32-75\",\"params\":{\"bore\":32,\"stroke\":75}}";

        /// <summary>
        /// Returns only the "error" field of the body; the status code in r.Key is ignored.
        /// </summary>
        static string Error(KeyValuePair<int, string> r) { return (string)GenServer.Json(r.Value)["error"]; }

        [Fact]
        public void GenQueuesJobsAndRejectsBadRequests()
        {
            using (var s = new GenServer())
            {
                // Before any worker runs, /health reports the worker as "idle".
                Assert.Equal("idle", GenServer.Json(s.Get("/health").Value)["worker"]);
                var r = s.Post("/gen", Gen3275);
                Assert.Equal(200, r.Key);
                var job = GenServer.Json(r.Value);
                // /gen answers with a jobId and a non-empty token; the token is needed later by
                // the /file and /files routes.
                Assert.False(string.IsNullOrEmpty((string)job["token"]));
                // /status is asked here without a token, and the job stays "queued" because
                // nothing drains the queue.
                Assert.Equal("queued", GenServer.Json(s.Get("/status?job=" + job["jobId"]).Value)["state"]);

                // Each bad request maps to its own code. Stroke 25 gives standard_grid, a code
                // that disagrees with the params gives code_mismatch, an unknown series gives
                // unknown_series, and missing params or a missing stroke gives invalid_params.
                Assert.Equal("standard_grid", Error(s.Post("/gen", "{\"series\":\"SC\",\"code\":\"SC32-25\",\"params\":{\"bore\":32,\"stroke\":25}}")));
                Assert.Equal("code_mismatch", Error(s.Post("/gen", "{\"series\":\"SC\",\"code\":\"SC32-76\",\"params\":{\"bore\":32,\"stroke\":75}}")));
                Assert.Equal("unknown_series", Error(s.Post("/gen", "{\"series\":\"XX\",\"code\":\"SC32-75\",\"params\":{\"bore\":32,\"stroke\":75}}")));
                Assert.Equal("invalid_params", Error(s.Post("/gen", "{\"series\":\"SC\",\"code\":\"SC32-75\"}")));
                Assert.Equal("invalid_params", Error(s.Post("/gen", "{\"series\":\"SC\",\"code\":\"SC32-75\",\"params\":{\"bore\":32}}")));

                // The second item passes stroke as the string "125", which must still be accepted.
                r = s.Post("/gen-batch", "{\"items\":[{\"series\":\"SC\",\"code\":\"SC40-75\",\"params\":{\"bore\":40,\"stroke\":75}},"
                    + "{\"series\":\"SC\",\"code\":\"SC40-125\",\"params\":{\"bore\":40,\"stroke\":\"125\"}}]}");
                Assert.Equal(200, r.Key);
                // The job is read straight from the jobs folder as plain lines, with one CODE=
                // line per item in request order.
                var lines = File.ReadAllLines(Path.Combine(s.Dir, "jobs", "job_" + GenServer.Json(r.Value)["jobId"] + ".json"));
                Assert.Equal(new[] { "CODE=SC40-75", "CODE=SC40-125" }, lines.Where(l => l.StartsWith("CODE=")));
                // Besides the CODE= lines, the job file carries SW lines; this one is expected for
                // bore 40.
                Assert.Contains("SW bore,40=D_rod,16", lines);
                // A batch with no items is refused with 400 invalid_batch.
                var empty = s.Post("/gen-batch", "{\"items\":[]}");
                Assert.Equal(400, empty.Key);
                Assert.Equal("invalid_batch", Error(empty));
            }
        }

        [Fact]
        public void ApiKeyRateAndQueueLimits()
        {
            // Allows five requests per minute and one queued job, and requires the key k1.
            using (var s = new GenServer(apiKey: "k1", ratePerMin: 5, queueLimit: 1))
            {
                // This job takes the only queue slot and is never drained, so the next /gen gets
                // 429 queue_busy.
                Assert.Equal(200, s.Post("/gen", Gen3275, "k1").Key);
                var busy = s.Post("/gen", "{\"series\":\"SC\",\"code\":\"SC40-75\",\"params\":{\"bore\":40,\"stroke\":75}}", "k1");
                Assert.Equal(429, busy.Key);
                Assert.Equal("queue_busy", Error(busy));

                var codes = new List<int>();
                // Each request carries a wrong key and is expected to get 401, yet the
                // five-per-minute limit must still be reached within 15 tries. The loop stops at
                // the first 429.
                for (int i = 0; i < 15 && !codes.Contains(429); i++) codes.Add(s.Get("/status?job=x", "wrong").Key);
                Assert.Equal(401, codes[0]);
                Assert.Equal(429, codes.Last());
            }
        }

        [Fact]
        public void DownloadRoutesAnswerBeforeGeneration()
        {
            using (var s = new GenServer())
            {
                var job = GenServer.Json(s.Post("/gen", Gen3275).Value);
                // A wrong token gets 401 bad_token before the job state is looked at.
                var r = s.Get("/file?job=" + job["jobId"] + "&token=bad&code=SC32-75");
                Assert.Equal(401, r.Key);
                Assert.Equal("bad_token", Error(r));
                // With the right token, /file and /files both answer job_not_done while the job is
                // still queued.
                Assert.Equal("job_not_done", Error(s.Get("/file?job=" + job["jobId"] + "&token=" + job["token"] + "&code=SC32-75")));
                Assert.Equal("job_not_done", Error(s.Get("/files?job=" + job["jobId"] + "&token=" + job["token"])));
                // The public download and preview routes need no job; they report not_generated
                // when no output exists for the model.
                Assert.Equal("not_generated", Error(s.Get("/download?series=SC&code=SC32-75")));
                Assert.Equal("not_generated", Error(s.Get("/preview/SC/SC32-75.stp")));
            }
        }

        [Fact]
        public void AdminSavesReloadsClearsAndLogsIn()
        {
            using (var s = new GenServer())
            {
                // With no adminKey configured, /admin is served without login, and its page
                // mentions masters.json.
                Assert.Contains("masters.json", s.Get("/admin").Value);
                // A page of another site, open in a browser on this host, can neither read nor change the config.
                using (var cross = s.Raw("POST", "/admin-save", "{\"ratePerMin\":9}", origin: "http://other.example"))
                {
                    Assert.Equal(403, (int)cross.StatusCode);
                    Assert.Null(cross.Headers["Access-Control-Allow-Origin"]);
                }
                // ratePerMin is still the default 1000, so the cross-origin save above changed
                // nothing.
                Assert.Equal(1000, GenServer.Json(s.Get("/admin-config").Value)["ratePerMin"]);
                // The masters file is returned as a single JSON string field.
                Assert.Contains("SC_master.prt", (string)GenServer.Json(s.Get("/admin-masters").Value)["masters"]);

                // The saved masters text must itself parse as JSON; otherwise the server answers
                // 400 and stores nothing.
                Assert.Equal(400, s.Post("/admin-masters-save", "{\"masters\":\"{not json\"}").Key);
                Assert.Equal(200, s.Post("/admin-masters-save", "{\"masters\":\"{}\"}").Key);
                // With an empty masters object, the valid request now fails with no_master.
                Assert.Equal("no_master", Error(s.Post("/gen", Gen3275)));

                Directory.CreateDirectory(Path.Combine(s.Dir, "output", "SC", "SC32-75"));
                // With one model folder under output/SC, the clear route reports a count of 1.
                Assert.Equal(1, GenServer.Json(s.Post("/admin-clear-output", "").Value)["cleared"]);

                // An Origin that matches the server's own localhost port is accepted. This save
                // also sets an admin password.
                using (var own = s.Raw("POST", "/admin-save", "{\"ratePerMin\":7,\"adminKey\":\"pw\"}", origin: "http://localhost:" + s.Port))
                    Assert.Equal(200, (int)own.StatusCode);
                // The save is written to the config file on disk, not just held in memory.
                Assert.Equal(7, GenServer.Json(File.ReadAllText(s.ConfigPath))["ratePerMin"]);

                var denied = s.Get("/admin-config");
                // Once an adminKey is set, admin routes answer 401, and /admin serves the login
                // page instead.
                Assert.Equal(401, denied.Key);
                Assert.Contains("admin-login", s.Get("/admin").Value);
                Assert.Equal(401, s.Post("/admin-login", "{\"pwd\":\"nope\"}").Key);
                string cookie;
                using (var login = s.Raw("POST", "/admin-login", "{\"pwd\":\"pw\"}"))
                    cookie = login.Headers["Set-Cookie"].Split(';')[0];
                Assert.Equal(200, s.Get("/admin-config", cookie: cookie).Key);
            }
        }

        static Series Cylinder()
        {
            // Template SC{bore}-{mount}, with bore 32 or 40.5 and mount FA or CB. One rule: when
            // mount is CB, bore must be below 40.
            return new Series
            {
                modelCodeTemplate = "SC{bore}-{mount}",
                parameters = new List<ParameterDef>
                {
                    new ParameterDef { code = "bore", type = "number", values = new List<object> { 32, 40.5 } },
                    new ParameterDef { code = "mount", type = "enum", values = new List<object> { "FA", "CB" } }
                },
                rules = new List<Rule> { new Rule
                {
                    If = new RuleCond { Param = "mount", Op = "eq", Value = "CB" },
                    Then = new RuleCond { Param = "bore", Op = "lt", Value = 40 }
                } }
            };
        }

        [Fact]
        public void ParametricEngineChecksValuesRulesAndRendersCodes()
        {
            var s = Cylinder();
            // A Series with no template or parameters is not parametric.
            Assert.True(ParametricEngine.IsParametric(s));
            Assert.False(ParametricEngine.IsParametric(new Series()));
            // A null result means valid. Here 32.0m matches the listed 32, and "fa" matches FA
            // regardless of case.
            Assert.Null(ParametricEngine.ValidateCombo(s, new Dictionary<string, object> { { "bore", 32.0m }, { "mount", "fa" } }));
            // The string "40.50" matches the listed 40.5 by numeric value.
            Assert.Null(ParametricEngine.ValidateCombo(s, new Dictionary<string, object> { { "bore", "40.50" }, { "mount", "FA" } }));
            // Bore 33 is not listed, mount XX is not listed, mount is missing in one case, and CB
            // with 40.5 breaks the rule; each gets a message.
            Assert.NotNull(ParametricEngine.ValidateCombo(s, new Dictionary<string, object> { { "bore", 33 }, { "mount", "FA" } }));
            Assert.NotNull(ParametricEngine.ValidateCombo(s, new Dictionary<string, object> { { "bore", 32 }, { "mount", "XX" } }));
            Assert.NotNull(ParametricEngine.ValidateCombo(s, new Dictionary<string, object> { { "bore", 32 } }));
            Assert.NotNull(ParametricEngine.ValidateCombo(s, new Dictionary<string, object> { { "bore", 40.5 }, { "mount", "CB" } }));

            // 32.0m renders as "32" with no trailing ".0", while 40.5 keeps its fraction.
            Assert.Equal("SC32-FA", ParametricEngine.RenderCode(s.modelCodeTemplate, new Dictionary<string, object> { { "bore", 32.0m }, { "mount", "FA" } }));
            Assert.Equal("SC40.5-FA", ParametricEngine.RenderCode(s.modelCodeTemplate, new Dictionary<string, object> { { "bore", 40.5 }, { "mount", "FA" } }));
            // A placeholder with no value makes RenderCode return null rather than a partial code.
            Assert.Null(ParametricEngine.RenderCode(s.modelCodeTemplate, new Dictionary<string, object> { { "bore", 32 } }));
        }
    }
}
