/*
 * Supports series that build model codes from a template instead of listing every variant.
 * IsParametric identifies such series. ValidateCombo checks a requested parameter set against each
 * parameter definition and then against the series rules. RenderCode turns the template and the
 * parameters into a model code. RenderCode checks only that each placeholder has a value, so it
 * accepts combinations that ValidateCombo rejects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace SelreTra.Core
{
    /// <summary>参数化系列: 按型号模板校验参数组合并渲染型号编码 (生成服务用)。</summary>
    public static class ParametricEngine
    {
        public static bool IsParametric(Series s)
        {
            return s != null && !string.IsNullOrEmpty(s.modelCodeTemplate);
        }

        /// <summary>组合合法返回 null, 否则返回简短原因。</summary>
        public static string ValidateCombo(Series s, Dictionary<string, object> prms)
        {
            foreach (var p in s.parameters ?? new List<ParameterDef>())
            {
                object val;
                // Parameters are checked in definition order and the first failure is returned;
                // keys in prms that match no parameter are ignored.
                if (!prms.TryGetValue(p.code, out val) || val == null) return "missing: " + p.code;
                var values = p.values ?? new List<object>();
                bool ok;
                if (p.type == "number")
                {
                    double d;
                    ok = TryNum(val, out d) && values.Any(x => { double e; return TryNum(x, out e) && e == d; });
                }
                else ok = values.Any(x => Configurator.Eq(x, val));
                if (!ok) return "value: " + p.code + "=" + Configurator.AsText(val);
            }
            // The rules are checked through a temporary Variant that wraps prms, and only after
            // every value has passed.
            if (new Configurator(s).RuleViolated(new Variant { @params = prms })) return "rule";
            return null;
        }

        /// <summary>把模板中的 {code} 换成参数值 (数值按不变文化, 32 而非 32.0); 缺值返回 null。</summary>
        public static string RenderCode(string template, Dictionary<string, object> prms)
        {
            bool missing = false;
            var code = Regex.Replace(template ?? "", @"\{([^{}]+)\}", m =>
            {
                object val;
                if (!prms.TryGetValue(m.Groups[1].Value, out val) || val == null) { missing = true; return ""; }
                double d;
                // Example: template SC{bore}-{stroke} with bore 32.0 and stroke 100 renders
                // SC32-100. A string value goes through AsText instead of number formatting.
                return !(val is string) && TryNum(val, out d) ? d.ToString(CultureInfo.InvariantCulture) : Configurator.AsText(val);
            });
            return missing ? null : code;
        }

        private static bool TryNum(object o, out double d)
        {
            return double.TryParse(Configurator.AsText(o), NumberStyles.Float, CultureInfo.InvariantCulture, out d);
        }
    }
}
