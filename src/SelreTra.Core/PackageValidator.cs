/*
 * Checks a loaded package's catalog for broken references and returns a flat list of issues
 * instead of throwing. It first checks that every series code listed by a category exists. It then
 * walks each series and variant: duplicate model codes, missing or out-of-range parameter values
 * and absent STEP entries are ERRORs, while missing attachments are WARNINGs. Null lists are
 * treated as empty, so a sparse catalog yields issues rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelreTra.Core
{
    /// <summary>数据包自检: 用包内 catalog.json 核对分类、系列、变体参数与包内资源。</summary>
    public static class PackageValidator
    {
        public class Issue
        {
            /// <summary>"ERROR" 或 "WARNING"。</summary>
            public string Severity { get; set; }
            /// <summary>系列或型号编码, 可为空。</summary>
            public string Target { get; set; }
            public string Message { get; set; }
        }

        public static List<Issue> Validate(OpcPackage pkg)
        {
            var issues = new List<Issue>();
            Action<string, string, string> add = (sev, target, msg) => issues.Add(new Issue { Severity = sev, Target = target ?? "", Message = msg });
            var cat = pkg.Catalog;
            var seriesList = cat.series ?? new List<Series>();
            var seriesCodes = new HashSet<string>(seriesList.Select(s => s.code));
            foreach (var c in cat.categories ?? new List<Category>())
                foreach (var sc in c.series ?? new List<string>())
                    if (!seriesCodes.Contains(sc)) add("ERROR", sc, "分类 " + c.code + " 引用的系列不存在");

            // Case-insensitive, so SC16 and sc16 count as duplicates. A null code is registered as
            // an empty string, so two variants with null codes also collide.
            var modelCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in seriesList)
            {
                var variants = s.variants ?? new List<Variant>();
                if (variants.Count == 0) add("ERROR", s.code, "系列无变体");
                foreach (var v in variants)
                {
                    if (!modelCodes.Add(v.modelCode ?? "")) add("ERROR", v.modelCode, "型号编码重复");
                    var prms = v.@params ?? new Dictionary<string, object>();
                    foreach (var p in s.parameters ?? new List<ParameterDef>())
                    {
                        object val;
                        // A missing value skips the enum check, so each parameter yields at most
                        // one error. Number parameters are checked only for presence, not against
                        // their values.
                        if (!prms.TryGetValue(p.code, out val)) { add("ERROR", v.modelCode, "缺少参数值: " + p.code); continue; }
                        if (p.type == "enum" && !(p.values ?? new List<object>()).Any(x => Configurator.Eq(x, val)))
                            add("ERROR", v.modelCode, "参数值不在候选值内: " + p.code + "=" + Configurator.AsText(val));
                    }
                    if (string.IsNullOrEmpty(v.step) || !pkg.HasAsset(v.step)) add("ERROR", v.modelCode, "STEP 条目缺失: " + v.step);
                }
                foreach (var a in s.attachments ?? new List<Attachment>())
                    if (string.IsNullOrEmpty(a.path) || !pkg.HasAsset(a.path)) add("WARNING", s.code, "附件缺失: " + a.path);
            }
            return issues;
        }
    }
}
