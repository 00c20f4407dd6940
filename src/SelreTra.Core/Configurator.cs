/*
 * Filters a series' variant list by its if/then rules and answers selection queries against the
 * variants that remain. CondMatches tests one condition against a parameter dictionary,
 * RuleViolated applies it to each rule, and ValidVariants keeps the variants that break no rule.
 * AllowedOptions and Resolve both start from that rule-filtered list and narrow it by the current
 * selection. AllowedOptions then collects the parameter values still present, and Resolve returns
 * the first full match. All equality checks compare values as invariant-culture text, ignoring
 * case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace SelreTra.Core
{
    /// <summary>选型引擎:规则裁剪 + 参数匹配。</summary>
    public class Configurator
    {
        private readonly List<Variant> _all;
        public Series Series { get; private set; }

        public Configurator(Series s)
        {
            Series = s;
            // A null variant list becomes an empty one, so every query returns an empty result or
            // null instead of throwing.
            _all = s.variants ?? new List<Variant>();
        }

        internal static string AsText(object o) { return o == null ? "" : Convert.ToString(o, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Comparing text lets a double 5 read from a package equal the string "5", and a null
        /// equal an empty string.
        /// </summary>
        internal static bool Eq(object a, object b) { return string.Equals(AsText(a), AsText(b), StringComparison.OrdinalIgnoreCase); }
        private static double AsNumber(object o) { return Convert.ToDouble(o, CultureInfo.InvariantCulture); }

        public bool CondMatches(RuleCond c, Dictionary<string, object> p)
        {
            if (c == null) return true;
            // A parameter missing from the dictionary fails every operator, "ne" included.
            object val; if (!p.TryGetValue(c.Param, out val)) return false;
            switch (c.Op)
            {
                case "eq": return Eq(val, c.Value);
                case "ne": return !Eq(val, c.Value);
                case "in":
                    {
                        var arr = c.Value as object[]; return arr != null && arr.Any(x => Eq(val, x));
                    }
                // AsNumber throws on non-numeric text, and the exception propagates out of
                // ValidVariants.
                case "gt": return AsNumber(val) > AsNumber(c.Value);
                case "ge": return AsNumber(val) >= AsNumber(c.Value);
                case "lt": return AsNumber(val) < AsNumber(c.Value);
                case "le": return AsNumber(val) <= AsNumber(c.Value);
                case "between":
                    {
                        var arr = c.Value as object[]; return arr != null && arr.Length == 2 && AsNumber(val) >= AsNumber(arr[0]) && AsNumber(val) <= AsNumber(arr[1]);
                    }
                default: return false;
            }
        }

        public bool RuleViolated(Variant v)
        {
            foreach (var r in Series.rules ?? Enumerable.Empty<Rule>())
                if (CondMatches(r.If, v.@params) && !CondMatches(r.Then, v.@params)) return true;
            return false;
        }

        /// <summary>规则裁剪后的有效清单。</summary>
        public List<Variant> ValidVariants()
        {
            return _all.Where(v => !RuleViolated(v)).ToList();
        }

        public bool Matches(Variant v, Dictionary<string, object> sel)
        {
            foreach (var kv in sel)
            {
                object val; if (!v.@params.TryGetValue(kv.Key, out val) || !Eq(val, kv.Value)) return false;
            }
            return true;
        }

        /// <summary>当前选择下,仍合法的其余参数候选集(来自清单真实组合)。</summary>
        public Dictionary<string, List<object>> AllowedOptions(Dictionary<string, object> sel)
        {
            var res = new Dictionary<string, List<object>>();
            var valid = ValidVariants().Where(v => Matches(v, sel)).ToList();
            foreach (var p in Series.parameters ?? new List<ParameterDef>())
            {
                var list = new List<object>();
                foreach (var val in p.values ?? new List<object>())
                {
                    // Candidates come only from the parameter definition's own value list, in that
                    // order. A value is kept only if at least one remaining variant carries it, so
                    // values absent from every variant are never offered.
                    if (valid.Any(x => { object xv; return x.@params.TryGetValue(p.code, out xv) && Eq(xv, val); }))
                        list.Add(val);
                }
                res[p.code] = list;
            }
            return res;
        }

        public Variant Resolve(Dictionary<string, object> sel)
        {
            // A selection with fewer keys than the series has parameters returns null before any
            // matching.
            if (sel.Count < (Series.parameters?.Count ?? 0)) return null;
            return ValidVariants().FirstOrDefault(v => Matches(v, sel));
        }
    }
}
