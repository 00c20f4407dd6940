namespace SelreTra.App
{
    /// <summary>界面语言: 启动为中文, Toggle 在 zh / en 间切换。</summary>
    public class Lang
    {
        public string Code { get; private set; }

        public Lang() { Code = "zh"; }

        public void Toggle() { Code = Code == "zh" ? "en" : "zh"; }

        public string T(string zh, string en) { return Code == "en" ? en : zh; }
    }
}
