/*
 * Packs one series into a zip-format .opc. The package holds catalog.json, the STEP files under
 * step/ and attachments under docs/. The input is a CSV whose first column is the model code and
 * which has a step_file column naming each row's STEP file. AutoDetectParameters derives parameter
 * definitions from that CSV layout. Build checks each row against series.parameters, stages files
 * in a temporary folder, writes the catalog and zips the folder into outPath. A faulty row is
 * reported in BuildResult.Errors and skipped. Only missing inputs, no usable rows or an exception
 * set Ok to false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Globalization;

namespace SelreTra.Core
{
    /// <summary>
    /// 设计器打包: catalog 对象 + CSV 变体表 + 3D STEP 目录 + 文档附件 → .opc(OPC ZIP)。
    /// </summary>
    public static class OpcBuilder
    {
        /// <summary>读 CSV,自动推断参数定义(首列固定为 型号编码;step_file 列忽略)。
        /// 含非数字值的列推断为 enum(候选值即各取值),否则为 number。</summary>
        public static List<ParameterDef> AutoDetectParameters(string csvPath)
        {
            var defs = new List<ParameterDef>();
            // Blank lines are dropped, and cells are later split on every comma.
            var lines = File.ReadAllLines(csvPath, Encoding.UTF8)
                            .Where(l => !string.IsNullOrWhiteSpace(l)).ToArray();
            // A header with no data rows yields no definitions.
            if (lines.Length < 2) return defs;
            var header = lines[0].Split(',').Select(x => x.Trim()).ToArray();
            // Rows shorter than the header or with an empty model code are left out of value
            // gathering.
            var rows = lines.Skip(1).Select(l => l.Split(',')).Where(c => c.Length >= header.Length && !string.IsNullOrWhiteSpace(c[0])).ToList();
            for (int i = 1; i < header.Length; i++)
            {
                var code = header[i];
                if (code == "step_file") continue;
                var vals = rows.Select(r => r[i].Trim()).Distinct().ToList();
                var nonEmpty = vals.Where(v => v.Length > 0).ToList();
                // Example: cells "10", "2.5" and "" make the column numeric, with values [2.5, 10]
                // sorted and the empty cell dropped. Cells "A" and "3" make it enum with ["A",
                // "3"] in first-seen order, keeping any empty value.
                bool numeric = nonEmpty.Count > 0 && nonEmpty.All(v => { double d; return double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d); });
                List<object> values = numeric
                    ? nonEmpty.Select(v => double.Parse(v, CultureInfo.InvariantCulture)).OrderBy(d => d).Cast<object>().ToList()
                    : vals.Cast<object>().ToList();
                // Both names default to the column header, and numeric columns are given the unit
                // "mm".
                defs.Add(new ParameterDef
                {
                    code = code, nameZh = code, nameEn = code, unit = numeric ? "mm" : "",
                    type = numeric ? "number" : "enum", values = values
                });
            }
            return defs;
        }
        public static BuildResult Build(string outPath, string catalogName, string catalogVersion,
            string catCode, string catNameZh, string catNameEn,
            Series series, string csvPath, string stepDir, List<BuildAttachmentSpec> attachments)
        {
            // Ok starts true, and only the fatal cases below set it to false. Row-level errors
            // leave it true.
            var r = new BuildResult { Ok = true };
            try
            {
                if (!File.Exists(csvPath)) { r.Errors.Add("CSV 不存在: " + csvPath); r.Ok = false; return r; }
                if (!Directory.Exists(stepDir)) { r.Errors.Add("STEP 目录不存在: " + stepDir); r.Ok = false; return r; }

                // 解析 CSV
                var lines = File.ReadAllLines(csvPath, Encoding.UTF8).Where(l => !string.IsNullOrWhiteSpace(l)).ToArray();
                if (lines.Length < 2) { r.Errors.Add("CSV 无数据行"); r.Ok = false; return r; }
                var header = lines[0].Split(',').Select(x => x.Trim()).ToArray();
                if (!header.Contains("step_file")) { r.Errors.Add("CSV 缺少 step_file 列"); r.Ok = false; return r; }
                var variants = new List<Variant>();
                var codes = new HashSet<string>();
                foreach (var ln in lines.Skip(1))
                {
                    var cells = ln.Split(',');
                    if (cells.Length < header.Length) { r.Errors.Add("CSV 行字段不足: " + ln); continue; }
                    var modelCode = cells[0].Trim();
                    if (string.IsNullOrEmpty(modelCode)) { r.Errors.Add("CSV 行缺型号编码: " + ln); continue; }
                    // When a model code repeats, its first row is kept and later rows are skipped.
                    if (!codes.Add(modelCode)) { r.Errors.Add("型号编码重复: " + modelCode); continue; }
                    var prms = new Dictionary<string, object>();
                    for (int c = 1; c < header.Length; c++)
                    {
                        var code = header[c];
                        if (code == "step_file") continue;
                        // Columns with no matching parameter definition are ignored.
                        var pdef = (series.parameters ?? new List<ParameterDef>()).FirstOrDefault(x => x.code == code);
                        if (pdef == null) continue;
                        var cell = c < cells.Length ? cells[c].Trim() : "";
                        if (pdef.type == "number")
                        {
                            double d;
                            // Numbers are stored as double, and Configurator compares them through
                            // their invariant text.
                            if (double.TryParse(cell, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) prms[code] = d;
                            else r.Errors.Add("参数值非数字: " + modelCode + " / " + code + "=" + cell);
                        }
                        else prms[code] = cell;
                    }
                    // A cell that failed to parse as a number leaves prms short, so the row is
                    // also dropped here. For example, three definitions with one bad number give 2
                    // < 3, and the row is skipped. Definitions with no CSV column drop every row
                    // the same way.
                    if (prms.Count < (series.parameters ?? new List<ParameterDef>()).Count)
                    {
                        r.Errors.Add("参数不全: " + modelCode); continue;
                    }
                    // The header was checked to contain step_file, so the index is never -1.
                    int sfIdx = Array.IndexOf(header, "step_file");
                    var sf = sfIdx < cells.Length ? cells[sfIdx].Trim() : "";
                    // An empty step_file cell combines to the directory itself, which File.Exists
                    // rejects, so the row is skipped.
                    if (!File.Exists(Path.Combine(stepDir, sf))) { r.Errors.Add("STEP 文件缺失: " + sf); continue; }
                    // The step path is stored with the in-package "step/" prefix, and
                    // OpcPackage.ReadAsset later looks it up by this path.
                    variants.Add(new Variant { modelCode = modelCode, @params = prms, step = "step/" + sf });
                }
                if (variants.Count == 0) { r.Errors.Add("无有效变体"); r.Ok = false; return r; }

                // 组装 catalog 骨架
                var cat = new Catalog
                {
                    schemaVersion = OpcPackage.SupportedSchemaVersion, catalogName = catalogName, catalogNameEn = catalogName,
                    catalogVersion = catalogVersion, defaultLang = "zh", langs = new List<string> { "zh", "en" },
                    categories = new List<Category> { new Category
                    {
                        code = catCode, nameZh = catNameZh, nameEn = catNameEn,
                        series = new List<string> { series.code }
                    } },
                    series = new List<Series> { series }
                };
                // The caller's Series is modified: its variants are replaced here and attachments
                // are appended below, each only once, so building twice from one Series lists
                // them once.
                series.variants = variants;

                // A unique temporary folder holds the staged files. The finally block deletes it
                // whether or not zipping succeeds.
                string tmpDir = Path.Combine(Path.GetTempPath(), "opcbuild_" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tmpDir);
                try
                {
                    foreach (var v in variants)
                    {
                        // The source is the step_file cell as checked above, subfolder included.
                        var src = Path.Combine(stepDir, v.step.Substring("step/".Length));
                        // Slashes become backslashes so a step_file value with subfolders maps to
                        // nested folders under the temporary folder.
                        var dst = Path.Combine(tmpDir, v.step.Replace('/', '\\'));
                        Directory.CreateDirectory(Path.GetDirectoryName(dst));
                        // Rows may share one STEP file; its later copies overwrite the first.
                        File.Copy(src, dst, true);
                    }
                    foreach (var a in attachments ?? new List<BuildAttachmentSpec>())
                    {
                        if (!File.Exists(a.source)) { r.Warnings.Add("附件源文件缺失, 跳过: " + a.source); continue; }
                        // The kind "dimDrawing" is stored in a "dim-drawing" folder, and any other
                        // kind is used as the folder name directly.
                        var kindDir = a.kind == "dimDrawing" ? "dim-drawing" : a.kind;
                        // Only the source file name is kept, so two attachments of one kind with
                        // the same file name share a path and the later copy overwrites the
                        // earlier one.
                        var rel = "docs/" + kindDir + "/" + Path.GetFileName(a.source);
                        Directory.CreateDirectory(Path.Combine(tmpDir, "docs", kindDir));
                        File.Copy(a.source, Path.Combine(tmpDir, rel.Replace('/', '\\')), true);
                        series.attachments = series.attachments ?? new List<Attachment>();
                        if (!series.attachments.Any(x => x.kind == a.kind && x.lang == a.lang && x.path == rel && x.model == a.model))
                            series.attachments.Add(new Attachment { kind = a.kind, lang = a.lang, path = rel, model = a.model });
                    }
                    // As in OpcPackage, the default length limit would reject a large catalog.
                    var ser = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
                    var json = ser.Serialize(cat);
                    // The UTF-8 encoder here writes a byte order mark, which the UTF-8
                    // StreamReader in OpcPackage.LoadCatalog accepts.
                    File.WriteAllText(Path.Combine(tmpDir, "catalog.json"), json, new UTF8Encoding(true));

                    // A bare file name has an empty directory name, so the full path is used.
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outPath)));
                    // ZipFile.CreateFromDirectory throws if the target file exists, so an old
                    // package is deleted first.
                    if (File.Exists(outPath)) File.Delete(outPath);
                    // With includeBaseDirectory false, entries sit at the archive root, so
                    // catalog.json is found by its bare name when the package is opened.
                    ZipFile.CreateFromDirectory(tmpDir, outPath, CompressionLevel.Optimal, false);
                    r.OutputPath = outPath;
                }
                finally { Directory.Delete(tmpDir, true); }
            }
            catch (Exception ex) { r.Errors.Add("打包异常: " + ex.Message); r.Ok = false; }
            return r;
        }
    }
}
