/*
 * Checks a data package without a UI and returns a process exit code: 0 when nothing failed, 1
 * otherwise. It opens the package and prints every validator issue. Then, for each series, it runs
 * three checks on each of the configurator's valid variants: resolving the variant's own
 * parameters gives back the same model code, a search for that code finds it, and its STEP asset
 * parses into at least one triangle. Failures are counted and printed per variant, and the run
 * carries on after each one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelreTra.Core;
using SelreTra.Viewer3D;

namespace SelreTra.App
{
    /// <summary>--selftest: 校验数据包, 并逐个有效变体核对选型、搜索与 STEP 网格。不触及 WPF。</summary>
    public static class SelfTest
    {
        public static int Run(string path)
        {
            OpcPackage pkg;
            // A package that cannot be opened returns 1 at once, before any validation.
            try { pkg = OpcPackage.Open(path); }
            catch (Exception ex) { Console.WriteLine("FAIL 数据包打开失败: " + ex.Message); return 1; }
            using (pkg)
            {
                var issues = PackageValidator.Validate(pkg);
                foreach (var i in issues) Console.WriteLine("[" + i.Severity + "] " + i.Target + " " + i.Message);
                int errors = issues.Count(i => i.Severity == "ERROR");
                var search = new SearchEngine(pkg.Catalog);
                int checkedCount = 0, failures = 0;
                Action<Variant, string> fail = (v, msg) => { failures++; Console.WriteLine("FAIL " + v.modelCode + ": " + msg); };
                foreach (var s in pkg.Catalog.series)
                {
                    var cfg = new Configurator(s);
                    foreach (var v in cfg.ValidVariants())
                    {
                        checkedCount++;
                        // The parameters are copied into a new dictionary, so Resolve cannot
                        // change the variant's own @params.
                        var resolved = cfg.Resolve(new Dictionary<string, object>(v.@params));
                        if (resolved == null || resolved.modelCode != v.modelCode)
                            fail(v, "选型解析为 " + (resolved == null ? "(无)" : resolved.modelCode));
                        if (!search.Query(v.modelCode, "zh").Any(h => h.ModelCode == v.modelCode))
                            fail(v, "搜索不到型号");
                        try
                        {
                            if (StepMesh.Parse(pkg.ReadAssetText(v.step)).Indices.Count == 0) fail(v, "STEP 无三角面");
                        }
                        catch (Exception ex) { fail(v, "STEP 读取失败: " + ex.Message); }
                    }
                }
                // PASS needs both zero variant failures and zero ERROR issues; WARNING issues do
                // not affect the result.
                Console.WriteLine("SELFTEST " + (failures == 0 && errors == 0 ? "PASS" : "FAIL") + ": " + checkedCount
                    + " 个变体, " + failures + " 项失败, 校验 " + errors + " 错误");
                return failures == 0 && errors == 0 ? 0 : 1;
            }
        }
    }
}
