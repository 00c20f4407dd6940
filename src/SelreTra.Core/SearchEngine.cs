/*
 * Finds variants with a trimmed, case-insensitive substring query. When the query matches a
 * series' Chinese or English name, or any keyword of its parameters, every variant of that series
 * is returned. Otherwise only the variants whose model code contains the query are returned.
 * Results keep catalog order and hold references to the matching series and variant.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelreTra.Core
{
    /// <summary>型号搜索: 型号编码 / 系列中文名 / 英文名 / 参数关键词(拼音), 忽略大小写的包含匹配。</summary>
    public class SearchEngine
    {
        public class SearchItem
        {
            public string ModelCode { get; set; }
            public string SeriesNameZh { get; set; }
            public string SeriesNameEn { get; set; }
            public string Step { get; set; }
            public Series Series { get; set; }
            public Variant Variant { get; set; }
        }

        private readonly Catalog _catalog;

        public SearchEngine(Catalog catalog) { _catalog = catalog; }

        /// <summary>Both languages' names are matched whatever langCode the caller shows.</summary>
        public List<SearchItem> Query(string text, string langCode)
        {
            var res = new List<SearchItem>();
            var q = (text ?? "").Trim();
            // A query that is empty or only whitespace returns no results rather than the whole
            // catalog.
            if (q.Length == 0) return res;
            Func<string, bool> hit = s => s != null && s.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
            foreach (var s in _catalog.series ?? new List<Series>())
            {
                bool seriesHit = hit(s.nameZh) || hit(s.nameEn)
                    || (s.parameters ?? new List<ParameterDef>()).Any(p => (p.keywords ?? new List<string>()).Any(hit));
                foreach (var v in s.variants ?? new List<Variant>())
                    if (seriesHit || hit(v.modelCode))
                        res.Add(new SearchItem { ModelCode = v.modelCode, SeriesNameZh = s.nameZh, SeriesNameEn = s.nameEn, Step = v.step, Series = s, Variant = v });
            }
            return res;
        }
    }
}
