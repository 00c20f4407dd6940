/*
 * Holds the plain data classes for the catalog and for build results. A Catalog holds categories
 * that list series codes, and the series themselves. Each series holds parameter definitions,
 * concrete variants with a STEP path, attachments, naming and pruning rules. Only RuleCond and
 * BuildResult carry logic: RuleCond normalizes array values, and BuildResult starts with empty
 * error and warning lists.
 */
using System.Collections;
using System.Collections.Generic;

namespace SelreTra.Core
{
    /// <summary>catalog.json 的根对象。成员名即 JSON 字段名, 由 JavaScriptSerializer 读写。</summary>
    public class Catalog
    {
        public string schemaVersion { get; set; }
        public string catalogName { get; set; }
        public string catalogNameEn { get; set; }
        public string catalogVersion { get; set; }
        public string defaultLang { get; set; }
        public List<string> langs { get; set; }
        public List<Category> categories { get; set; }
        public List<Series> series { get; set; }
    }

    /// <summary>
    /// Category.series holds codes, not Series objects; PackageValidator reports a code with no
    /// matching series as an ERROR.
    /// </summary>
    public class Category
    {
        public string code { get; set; }
        public string nameZh { get; set; }
        public string nameEn { get; set; }
        /// <summary>本分类下的系列编码。</summary>
        public List<string> series { get; set; }
    }

    public class Series
    {
        public string code { get; set; }
        public string nameZh { get; set; }
        public string nameEn { get; set; }
        public List<ParameterDef> parameters { get; set; }
        public List<Variant> variants { get; set; }
        public List<Attachment> attachments { get; set; }
        public Naming naming { get; set; }
        public List<Rule> rules { get; set; }
        /// <summary>参数化型号模板, 如 "SC{bore}-{stroke}"; 有模板的系列可按需生成。</summary>
        public string modelCodeTemplate { get; set; }
    }

    public class ParameterDef
    {
        public string code { get; set; }
        public string nameZh { get; set; }
        public string nameEn { get; set; }
        public string unit { get; set; }
        /// <summary>"number" 或 "enum"。</summary>
        public string type { get; set; }
        /// <summary>
        /// These are the candidate values. For enum parameters, PackageValidator requires each
        /// variant's value to equal one of them. ParametricEngine compares number parameters by
        /// their numeric value, so 32 and 32.0 match.
        /// </summary>
        public List<object> values { get; set; }
        /// <summary>取值文本 → 显示标签。</summary>
        public Dictionary<string, string> display { get; set; }
        /// <summary>搜索关键词(如拼音)。</summary>
        public List<string> keywords { get; set; }
    }

    public class Variant
    {
        public string modelCode { get; set; }
        /// <summary>
        /// Keyed by ParameterDef.code; PackageValidator expects one entry for each parameter of the
        /// series. The @ prefix is needed because params is a C# keyword.
        /// </summary>
        public Dictionary<string, object> @params { get; set; }
        /// <summary>包内 STEP 条目路径, 如 "step/A.step"。</summary>
        public string step { get; set; }
    }

    /// <summary>
    /// An attachment whose path is absent from the package gives only a WARNING in
    /// PackageValidator, while a missing variant STEP entry is an ERROR.
    /// </summary>
    public class Attachment
    {
        public string kind { get; set; }
        public string lang { get; set; }
        public string path { get; set; }
        public string model { get; set; }
    }

    /// <summary>打包时的附件来源: source 为磁盘文件。</summary>
    public class BuildAttachmentSpec
    {
        public string kind { get; set; }
        public string lang { get; set; }
        public string source { get; set; }
        public string model { get; set; }
    }

    public class Naming
    {
        public string stepNameTemplate { get; set; }
    }

    /// <summary>规则: 满足 If 的变体必须满足 Then, 否则被裁剪。</summary>
    public class Rule
    {
        public RuleCond If { get; set; }
        public RuleCond Then { get; set; }
    }

    public class RuleCond
    {
        private object _value;
        public string Param { get; set; }
        public string Op { get; set; }
        /// <summary>
        /// Mono's JavaScriptSerializer reads a JSON array into an object property as an ArrayList,
        /// where .NET Framework gives object[]; it is stored as object[], which "in" and "between"
        /// expect.
        /// </summary>
        public object Value
        {
            get { return _value; }
            // Example: JSON [16, 32] read under Mono arrives as an ArrayList and is stored as
            // object[] {16, 32}. Any other value, including a scalar or null, is stored as given.
            set { var list = value as ArrayList; _value = list != null ? list.ToArray() : value; }
        }
    }

    public class BuildResult
    {
        public bool Ok { get; set; }
        public List<string> Errors { get; private set; }
        public List<string> Warnings { get; private set; }
        public string OutputPath { get; set; }

        public BuildResult() { Errors = new List<string>(); Warnings = new List<string>(); }
    }
}
