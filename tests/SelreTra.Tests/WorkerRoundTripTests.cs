/*
 * Runs the full job path with NxWorkerStub.exe started in the server's folder. A queued job is
 * polled until done, then its files are fetched through the token routes and the public download
 * and preview routes. A second identical /gen is then answered as a cache hit. ZipNames reads a
 * zip response and lists its entry names in sorted order.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Xunit;

namespace SelreTra.Tests
{
    public class WorkerRoundTripTests
    {
        static List<string> ZipNames(GenServer s, string path)
        {
            using (var r = s.Raw("GET", path))
            using (var ms = new MemoryStream())
            {
                // Every zip route must answer with the application/zip content type.
                Assert.Equal("application/zip", r.ContentType);
                r.GetResponseStream().CopyTo(ms);
                using (var zip = new ZipArchive(ms)) return zip.Entries.Select(e => e.FullName).OrderBy(n => n).ToList();
            }
        }

        [Fact]
        public void QueuedJobIsGeneratedAndServed()
        {
            using (var s = new GenServer())
            {
                s.StartBeside("NxWorkerStub.exe");
                var job = GenServer.Json(s.Post("/gen", "{\"series\":\"SC\",\"code\":\"SC32-75\",\"params\":{\"bore\":32,\"stroke\":75}}").Value);
                string q = "?job=" + job["jobId"] + "&token=" + job["token"];
                Dictionary<string, object> status = null;
                // Polls up to 100 times, 200 ms apart.
                for (int i = 0; i < 100; i++)
                {
                    status = GenServer.Json(s.Get("/status" + q).Value);
                    if ((string)status["state"] == "done") break;
                    Thread.Sleep(200);
                }
                Assert.Equal("done", status["state"]);
                // The job has exactly one item, and it lists a .stp and an .x_t file.
                var item = (Dictionary<string, object>)((IEnumerable)status["items"]).Cast<object>().Single();
                Assert.Equal(true, item["ok"]);
                Assert.Equal(new[] { "SC32-75.stp", "SC32-75.x_t" }, ((IEnumerable)item["files"]).Cast<string>());

                Assert.Equal(new[] { "SC32-75.stp", "SC32-75.x_t" }, ZipNames(s, "/file" + q + "&code=SC32-75"));
                Assert.Equal(new[] { "SC32-75.stp", "SC32-75.x_t" }, ZipNames(s, "/download?series=SC&code=SC32-75"));
                var step = s.Get("/download?series=SC&code=SC32-75&fmt=step").Value;
                // The STEP text is expected to name the master part under the server's own masters
                // folder and to carry L_stroke=75 and D_rod=12.
                Assert.Contains("MASTER=" + Path.Combine(s.Dir, "masters", "SC_master.prt"), step);
                Assert.Contains("L_stroke=75", step);
                Assert.Contains("D_rod=12", step);
                // Preview serves the same STEP text as the step-format download.
                Assert.Equal(step, s.Get("/preview/SC/SC32-75.stp").Value);

                // The /files zip places each file under a folder named by its model code.
                Assert.Equal(new[] { "SC32-75/SC32-75.stp", "SC32-75/SC32-75.x_t" }, ZipNames(s, "/files" + q));
                // A second /files for the same job gets 404, yet the job state stays "done".
                Assert.Equal(404, s.Get("/files" + q).Key);
                Assert.Equal("done", GenServer.Json(s.Get("/status" + q).Value)["state"]);

                var again = GenServer.Json(s.Post("/gen", "{\"series\":\"SC\",\"code\":\"SC32-75\",\"params\":{\"bore\":32,\"stroke\":75}}").Value);
                // The identical request is answered with a "hit" list naming the code already
                // generated.
                Assert.Equal(new[] { "SC32-75" }, ((IEnumerable)again["hit"]).Cast<string>());
                // Once the stub worker runs, /health reports the worker as "ready" instead of
                // "idle".
                Assert.Equal("ready", GenServer.Json(s.Get("/health").Value)["worker"]);
            }
        }
    }
}
