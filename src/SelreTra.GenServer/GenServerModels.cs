/*
 * Holds the configuration and data shapes for the generation server and the job records it works
 * with. GenServerConfig sets its defaults in its constructor, so any field the config file omits
 * keeps that value. ServerData indexes series, standard grid codes and master specs by series
 * code. MasterSpec maps catalog parameters onto master expressions and adds switch rules. Job and
 * JobItem describe a batch request; JobResult and JobItemResult describe its outcome.
 */
using System.Collections.Generic;
using SelreTra.Core;

namespace SelreTra.GenServer
{
    /// <summary>genserver-config.json。缺省值可直接运行; 相对路径按 exe 目录解析 (ResolvePaths)。</summary>
    public class GenServerConfig
    {
        public int port { get; set; }
        /// <summary>留空 = 匿名模式。</summary>
        public string apiKey { get; set; }
        /// <summary>留空 = 管理页仅本机可访问。</summary>
        public string adminKey { get; set; }
        public string dataDir { get; set; }
        public string mastersJson { get; set; }
        public string mastersDir { get; set; }
        public string outputDir { get; set; }
        public string jobsDir { get; set; }
        public string workDir { get; set; }
        /// <summary>留空则自动探测。</summary>
        public string nxBin { get; set; }
        public int queueLimit { get; set; }
        public int batchLimit { get; set; }
        public int ratePerMin { get; set; }
        /// <summary>0 = 永不清空。</summary>
        public int outputTtlHours { get; set; }
        public int sweepIntervalMin { get; set; }
        public int workTtlHours { get; set; }
        public int jobArchiveHours { get; set; }

        /// <summary>
        /// apiKey, adminKey, nxBin and outputTtlHours are not set here, so they stay null or 0
        /// unless the config file supplies them, which selects the blank or zero behaviour their
        /// comments describe.
        /// </summary>
        public GenServerConfig()
        {
            port = 8090;
            dataDir = "data";
            mastersJson = "data/masters.json";
            mastersDir = "masters";
            outputDir = "output";
            jobsDir = "jobs";
            workDir = "work";
            queueLimit = 50;
            batchLimit = 20;
            ratePerMin = 60;
            sweepIntervalMin = 10;
            workTtlHours = 24;
            jobArchiveHours = 72;
        }
    }

    public class ServerData
    {
        /// <summary>系列编码 → 系列 (data/series/*.meta.json)。</summary>
        public Dictionary<string, Series> Series { get; set; }
        /// <summary>系列编码 → 标准网格型号 (data/csv/*.csv 首列)。</summary>
        public Dictionary<string, HashSet<string>> GridCodes { get; set; }
        /// <summary>系列编码 → 母模配置 (masters.json)。</summary>
        public Dictionary<string, MasterSpec> Masters { get; set; }
    }

    /// <summary>data/series/&lt;code&gt;.meta.json 的内容。</summary>
    public class SeriesMeta
    {
        public Series series { get; set; }
    }

    public class MasterSpec
    {
        public string masterPart { get; set; }
        /// <summary>目录参数 → 母模表达式。</summary>
        public Dictionary<string, string> expressionMap { get; set; }
        /// <summary>每条 [参数, 取值, 表达式, 表达式值]: 参数取该值时表达式取该值。</summary>
        public List<List<string>> switchRules { get; set; }
        /// <summary>导出类型 → 是否导出 (step 总是导出)。</summary>
        public Dictionary<string, object> exports { get; set; }
    }

    public class Job
    {
        public string id { get; set; }
        public string token { get; set; }
        public List<JobItem> items { get; set; }
        public long created { get; set; }
    }

    public class JobItem
    {
        public string series { get; set; }
        public string code { get; set; }
        public Dictionary<string, object> @params { get; set; }
    }

    /// <summary>
    /// ok and error describe the whole job, while each JobItemResult carries its own ok, error and
    /// files.
    /// </summary>
    public class JobResult
    {
        public bool ok { get; set; }
        public string error { get; set; }
        public List<JobItemResult> items { get; set; }
    }

    public class JobItemResult
    {
        public string series { get; set; }
        public string code { get; set; }
        public bool ok { get; set; }
        public bool hit { get; set; }
        public string error { get; set; }
        public List<string> files { get; set; }
    }
}
