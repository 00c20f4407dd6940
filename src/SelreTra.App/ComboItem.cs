/*
 * Pairs a raw parameter value with its label; ToString returns the label, so any control that
 * shows items through ToString displays the text.
 */
namespace SelreTra.App
{
    /// <summary>下拉框选项: 以 Text 显示, Value 为参数原值。</summary>
    public class ComboItem
    {
        public object Value { get; private set; }
        public string Text { get; private set; }

        public ComboItem(object value, string text) { Value = value; Text = text; }

        public override string ToString() { return Text; }
    }
}
