/*
 * Tests the viewer-side code. PackageValidator runs over a hand-written package, SearchEngine runs
 * over an in-memory catalog, and StepMesh parses TestUtil.Tetra. SelreTra.exe is run as a child
 * process with --build and --selftest. WritePackage writes the zip directly instead of through the
 * builder, so faults can be planted in catalog.json.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using SelreTra.Core;
using SelreTra.Viewer3D;
using Xunit;

namespace SelreTra.Tests
{
    public class ViewerTests
    {
        static ParameterDef Param(string code, string type, params object[] values)
        {
            return new ParameterDef { code = code, type = type, values = values.ToList() };
        }

        /// <summary>
        /// Takes alternating name and value pairs; a trailing unpaired element is dropped because
        /// the loop needs i + 1 &lt; kv.Length.
        /// </summary>
        static Variant V(string code, string step, params object[] kv)
        {
            var p = new Dictionary<string, object>();
            for (int i = 0; i + 1 < kv.Length; i += 2) p[(string)kv[i]] = kv[i + 1];
            return new Variant { modelCode = code, step = step, @params = p };
        }

        /// <summary>
        /// Writes catalog.json from the Catalog object, plus one entry with the Tetra text for each
        /// name given.
        /// </summary>
        static string WritePackage(Catalog cat, params string[] entries)
        {
            var path = Path.Combine(TestUtil.TempDir(), "p.opc");
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                using (var w = new StreamWriter(zip.CreateEntry("catalog.json").Open(), Encoding.UTF8))
                    w.Write(new JavaScriptSerializer().Serialize(cat));
                foreach (var e in entries)
                    using (var w = new StreamWriter(zip.CreateEntry(e).Open())) w.Write(TestUtil.Tetra);
            }
            return path;
        }

        [Fact]
        public void ValidatorReportsEachFault()
        {
            // Faults are planted here. The two variants coded OK share a code (the first has
            // lowercase "fa"), NOMOUNT lacks mount, and BADMOUNT uses FX, which is not listed.
            // NOSTEP points at an absent entry, and the attachment file is absent.
            var s = new Series
            {
                code = "S", nameZh = "气缸", nameEn = "Cylinder",
                parameters = new List<ParameterDef> { Param("bore", "number", 10, 20), Param("mount", "enum", "FA") },
                variants = new List<Variant>
                {
                    V("OK", "step/ok.step", "bore", 10, "mount", "fa"),
                    V("OK", "step/ok.step", "bore", 10, "mount", "FA"),
                    V("NOMOUNT", "step/ok.step", "bore", 20),
                    V("BADMOUNT", "step/ok.step", "bore", 20, "mount", "FX"),
                    V("NOSTEP", "step/gone.step", "bore", 20, "mount", "FA")
                },
                attachments = new List<Attachment> { new Attachment { kind = "datasheet", path = "docs/datasheet/gone.pdf" } }
            };
            // The category lists GHOST, which matches no series, and EMPTY, a series with no
            // variants.
            var cat = new Catalog
            {
                schemaVersion = "1.0",
                categories = new List<Category> { new Category { code = "ACT", series = new List<string> { "S", "GHOST", "EMPTY" } } },
                series = new List<Series> { s, new Series { code = "EMPTY", variants = new List<Variant>() } }
            };
            using (var pkg = OpcPackage.Open(WritePackage(cat, "step/ok.step")))
            {
                // The expected order is category reference first, then variant faults in variant
                // order, then the series-level warning for the missing attachment, then the empty
                // series. The two OK variants produce only one ERROR OK between them.
                var found = PackageValidator.Validate(pkg).Select(i => i.Severity + " " + i.Target).ToList();
                Assert.Equal(new[]
                {
                    "ERROR GHOST", "ERROR OK", "ERROR NOMOUNT", "ERROR BADMOUNT", "ERROR NOSTEP", "WARNING S", "ERROR EMPTY"
                }, found);
            }
        }

        [Fact]
        public void SearchMatchesCodeNamesAndKeywordsIgnoringCase()
        {
            // A keyword on a parameter makes every variant of its series findable by that word.
            var bore = Param("bore", "number", 32);
            bore.keywords = new List<string> { "gangjing" };
            var cat = new Catalog
            {
                series = new List<Series>
                {
                    new Series { code = "SC", nameZh = "标准气缸", nameEn = "Standard Cylinder", parameters = new List<ParameterDef> { bore },
                        variants = new List<Variant> { V("SC32-25", "step/a.step"), V("SC32-50", "step/b.step") } },
                    new Series { code = "MV", nameZh = "电磁阀", nameEn = "Valve", parameters = new List<ParameterDef>(),
                        variants = new List<Variant> { V("MV-1", "step/c.step") } }
                }
            };
            var search = new SearchEngine(cat);
            // "sc32-5" is found inside SC32-50 regardless of case, but not inside SC32-25, so
            // there is exactly one hit.
            var one = search.Query("sc32-5", "zh").Single();
            Assert.Equal("SC32-50", one.ModelCode);
            Assert.Equal("step/b.step", one.Step);
            Assert.Equal("Standard Cylinder", one.SeriesNameEn);
            // The hit refers to the catalog's own Series object, not a copy.
            Assert.Same(cat.series[0], one.Series);
            // A Chinese name is matched for "zh"; an English name is matched for "en" regardless
            // of case.
            Assert.Equal(new[] { "MV-1" }, search.Query("电磁", "zh").Select(h => h.ModelCode));
            Assert.Equal(new[] { "MV-1" }, search.Query("VALVE", "en").Select(h => h.ModelCode));
            // The keyword matches both SC variants, found through the series' bore parameter.
            Assert.Equal(2, search.Query("GangJing", "zh").Count);
            Assert.Empty(search.Query("nothing", "zh"));
        }

        [Fact]
        public void StepMeshTriangulatesPolyAndEdgeLoops()
        {
            var mesh = StepMesh.Parse(TestUtil.Tetra);
            Assert.Equal(4, mesh.Positions.Count);
            // Index 1 holds point #2, and index 2 holds #3, which is written as 1.E1; exponent
            // notation must parse to 10.
            Assert.Equal(new[] { 10.0, 0, 0 }, mesh.Positions[1]);
            Assert.Equal(new[] { 0.0, 10, 0 }, mesh.Positions[2]);
            // Twelve indices make four triangles: three from the POLY_LOOPs and one from the
            // EDGE_LOOP.
            Assert.Equal(12, mesh.Indices.Count);
            // The EDGE_LOOP's reversed first edge starts at its curve's end point, #2.
            Assert.Equal(new[] { 1, 2, 3 }, mesh.Indices.Skip(9));
        }

        [Fact]
        public void CommandLineBuildsThenSelfTestPassesAndFails()
        {
            var dir = TestUtil.TempDir();
            // Row A3 names c.step, which is not written, so the build skips it and keeps two
            // variants.
            TestUtil.WriteCsvAndSteps(dir, new[] { "model,bore,mount,step_file", "A1,10,FA,a.step", "A2,20,FA,b.step", "A3,20,FB,c.step" }, "a.step", "b.step");
            File.WriteAllText(Path.Combine(dir, "sheet.pdf"), "pdf");
            // meta.json supplies the series names, a rule (when bore is 10, mount must be FA) and
            // a datasheet attachment. Backslashes in its source path are doubled to stay valid
            // JSON.
            File.WriteAllText(Path.Combine(dir, "meta.json"),
                "{\"series\":{\"code\":\"SC\",\"nameZh\":\"气缸\",\"nameEn\":\"Cylinder\",\"rules\":[{\"If\":{\"Param\":\"bore\",\"Op\":\"eq\",\"Value\":10},"
                + "\"Then\":{\"Param\":\"mount\",\"Op\":\"in\",\"Value\":[\"FA\"]}}]},"
                + "\"attachments\":[{\"kind\":\"datasheet\",\"lang\":\"zh\",\"source\":\"" + Path.Combine(dir, "sheet.pdf").Replace("\\", "\\\\") + "\"}]}");
            var opc = Path.Combine(dir, "out", "c.opc");
            // Exit code 0 means the build succeeded.
            Assert.Equal(0, TestUtil.Run("SelreTra.exe", "--build \"" + Path.Combine(dir, "items.csv") + "\" \"" + Path.Combine(dir, "step")
                + "\" \"" + opc + "\" --meta \"" + Path.Combine(dir, "meta.json") + "\""));
            // The log is written beside the output. It must name the absent c.step, report two
            // variants, and show a clean validation, since the bad row was dropped.
            var log = File.ReadAllText(Path.Combine(dir, "out", "build.log"));
            Assert.Contains("BUILD OK", log);
            Assert.Contains("c.step", log);
            Assert.Contains("变体数: 2", log);
            Assert.Contains("校验: 0 错误, 0 警告", log);
            Assert.Equal(0, TestUtil.Run("SelreTra.exe", "--selftest \"" + opc + "\""));

            // A bare output name builds in the working folder, and a failed build still writes its log.
            Assert.Equal(0, TestUtil.Run("SelreTra.exe", "--build items.csv step c.opc", dir));
            // With a bare output name, build.log also lands in the working folder.
            Assert.Contains("BUILD OK", File.ReadAllText(Path.Combine(dir, "build.log")));
            // Step folder "none" does not exist, so the build exits with 1, yet the new output
            // folder is created to hold its log.
            Assert.Equal(1, TestUtil.Run("SelreTra.exe", "--build items.csv none new/c.opc", dir));
            Assert.Contains("BUILD FAILED", File.ReadAllText(Path.Combine(dir, "new", "build.log")));

            // Removing one STEP entry from the built package makes --selftest exit with 1.
            using (var zip = ZipFile.Open(opc, ZipArchiveMode.Update)) zip.GetEntry("step/b.step").Delete();
            Assert.Equal(1, TestUtil.Run("SelreTra.exe", "--selftest \"" + opc + "\""));
            // A file that is not a package also makes --selftest exit with 1.
            Assert.Equal(1, TestUtil.Run("SelreTra.exe", "--selftest \"" + Path.Combine(dir, "items.csv") + "\""));
        }
    }
}
