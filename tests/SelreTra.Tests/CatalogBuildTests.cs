/*
 * Tests the catalog package builder end to end. Each test uses the Build helper to write a CSV and
 * STEP files into a new temp folder and run OpcBuilder.Build, then reopens the output with
 * OpcPackage.Open to check series, variants, detected parameters, assets and rules. A bad row is
 * expected to be listed in BuildResult.Errors and dropped, while the build as a whole still
 * reports Ok. One test writes a zip by hand to check that a catalog.json with another
 * schemaVersion is refused.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using SelreTra.Core;
using Xunit;

namespace SelreTra.Tests
{
    public class CatalogBuildTests
    {
        /// <summary>
        /// Writes items.csv and the step folder under dir and builds to dir/out/c.opc. The other
        /// string arguments are fixed catalog and category labels, and the last argument is null.
        /// </summary>
        static BuildResult Build(string dir, Series series, string[] csv, params string[] steps)
        {
            TestUtil.WriteCsvAndSteps(dir, csv, steps);
            var csvPath = Path.Combine(dir, "items.csv");
            // Parameters are auto-detected only when the series brings none, so a test that
            // supplies its own ParameterDef list keeps it.
            if (series.parameters == null) series.parameters = OpcBuilder.AutoDetectParameters(csvPath);
            return OpcBuilder.Build(Path.Combine(dir, "out", "c.opc"), "目录", "0.1", "ACT", "产品", "Products",
                series, csvPath, Path.Combine(dir, "step"), null);
        }

        [Fact]
        public void BuiltPackageReopensWithVariantsAndDetectedParameters()
        {
            var dir = TestUtil.TempDir();
            // This CSV names its model column 型号编码, while the other tests use "model", so both
            // header names must be accepted.
            var res = Build(dir, new Series { code = "S1", nameZh = "气缸", nameEn = "Cylinder" },
                new[] { "型号编码,bore,mount,step_file", "A-10,10,FA,a.step", "A-2.5,2.5,FB,b.step" }, "a.step", "b.step");
            Assert.True(res.Ok, string.Join(";", res.Errors));
            using (var pkg = OpcPackage.Open(res.OutputPath))
            {
                var s = pkg.Catalog.series.Single();
                // Variants keep CSV row order rather than being sorted by code.
                Assert.Equal(new[] { "A-10", "A-2.5" }, s.variants.Select(v => v.modelCode));
                var bore = s.parameters.Single(p => p.code == "bore");
                Assert.Equal("number", bore.type);
                // Detected numeric values are expected in ascending order (2.5 before 10, although
                // the CSV lists 10 first), and they must compare equal to a decimal 2.5 and an int
                // 10.
                Assert.Equal(new object[] { 2.5m, 10 }, bore.values.ToArray());
                var mount = s.parameters.Single(p => p.code == "mount");
                Assert.Equal("enum", mount.type);
                // A column with non-numeric text is detected as an enum, and its distinct values
                // are kept.
                Assert.Equal(new object[] { "FA", "FB" }, mount.values.ToArray());
                Assert.True(pkg.HasAsset(s.variants[0].step));
                // The build creates one category whose only series is S1.
                Assert.Equal("S1", pkg.Catalog.categories.Single().series.Single());
            }
        }

        [Fact]
        public void BadRowsAreReportedAndSkipped()
        {
            var dir = TestUtil.TempDir();
            // Only row A is good. Row B names an absent STEP file, the second A repeats a model
            // code, and C gives "ten" for the numeric bore.
            var res = Build(dir, new Series { code = "S1", parameters = new List<ParameterDef>
                {
                    new ParameterDef { code = "bore", type = "number", values = new List<object> { 10.0 } }
                } },
                new[] { "model,bore,step_file", "A,10,a.step", "B,10,missing.step", "A,10,a.step", "C,ten,a.step" }, "a.step");
            // Row faults are not fatal: Ok stays true and the faults are only listed.
            Assert.True(res.Ok);
            Assert.Contains(res.Errors, e => e.Contains("missing.step"));
            Assert.Contains(res.Errors, e => e.Contains("型号编码重复: A"));
            // A value fault is reported as "model / param=value".
            Assert.Contains(res.Errors, e => e.Contains("C / bore=ten"));
            using (var pkg = OpcPackage.Open(res.OutputPath))
                Assert.Equal(new[] { "A" }, pkg.Catalog.series.Single().variants.Select(v => v.modelCode));
        }

        [Fact]
        public void RowsMayShareAStepFileOrNameOneInASubfolder()
        {
            var dir = TestUtil.TempDir();
            // Two rows share a.step, and one row names its file with a subfolder path relative to
            // the step folder.
            var res = Build(dir, new Series { code = "S1" },
                new[] { "model,bore,step_file", "A,10,a.step", "B,20,a.step", "C,30,sub/c.step" }, "a.step", "sub/c.step");
            Assert.True(res.Ok, string.Join(";", res.Errors));
            using (var pkg = OpcPackage.Open(res.OutputPath))
            {
                var variants = pkg.Catalog.series.Single().variants;
                Assert.Equal(new[] { "A", "B", "C" }, variants.Select(v => v.modelCode));
                // The shared file and the subfolder file must both resolve to assets inside the
                // package.
                Assert.True(variants.All(v => pkg.HasAsset(v.step)));
            }
        }

        [Fact]
        public void PackageOfAnotherSchemaVersionIsRefused()
        {
            var dir = TestUtil.TempDir();
            var path = Path.Combine(dir, "new.opc");
            // A bare zip holding only catalog.json, so that the schema check is the only thing
            // under test.
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            using (var w = new StreamWriter(zip.CreateEntry("catalog.json").Open()))
                w.Write("{\"schemaVersion\":\"2.0\",\"series\":[]}");
            var ex = Assert.Throws<InvalidDataException>(() => OpcPackage.Open(path));
            // The exception message must name the unsupported version.
            Assert.Contains("2.0", ex.Message);
        }

        [Fact]
        public void InRuleReadBackFromPackagePrunesVariants()
        {
            var dir = TestUtil.TempDir();
            var series = new Series
            {
                code = "S1",
                rules = new List<Rule> { new Rule
                {
                    // The rule reads: if mount is FA or FB, then bore must lie between 10 and 20.
                    // Both conditions carry array values that must survive the JSON round trip.
                    If = new RuleCond { Param = "mount", Op = "in", Value = new object[] { "FA", "FB" } },
                    Then = new RuleCond { Param = "bore", Op = "between", Value = new object[] { 10, 20 } }
                } }
            };
            var res = Build(dir, series, new[] { "model,bore,mount,step_file", "A,10,FA,a.step", "B,32,FB,b.step", "C,32,CB,c.step" }, "a.step", "b.step", "c.step");
            Assert.True(res.Ok, string.Join(";", res.Errors));
            using (var pkg = OpcPackage.Open(res.OutputPath))
            {
                var cfg = new Configurator(pkg.Catalog.series.Single());
                // A passes (FA, 10). B fails because it is FB with bore 32, outside 10–20. C
                // passes because its mount CB is not in the If set, so the rule does not apply to
                // it.
                Assert.Equal(new[] { "A", "C" }, cfg.ValidVariants().Select(v => v.modelCode));
            }
        }
    }
}
