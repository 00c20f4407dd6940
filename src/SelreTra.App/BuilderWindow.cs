/*
 * Collects a series code and names, a CSV variant table path, a STEP folder and an output path,
 * plus editable grids of parameters, rules and attachments, in a WPF window built entirely in
 * code. The grids bind to observable collections of string-only rows. Detect Parameters fills the
 * parameter grid from the CSV through OpcBuilder.AutoDetectParameters. Build turns whatever rows
 * the grids hold at that moment into a Series and attachment specs, then calls OpcBuilder.Build.
 * It lists errors, warnings and the outcome in the report box, and hands a successful package to
 * the owning MainWindow through ReplacePackage.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using SelreTra.Core;

namespace SelreTra.App
{
    /// <summary>
    /// Rows hold every value as a string with public get/set properties, because WPF data binding
    /// reads properties, not fields.
    /// </summary>
    public class ParamRow { public string Code { get; set; } public string NameZh { get; set; } public string NameEn { get; set; } public string Unit { get; set; } public string Type { get; set; } public string Values { get; set; } public string Keywords { get; set; } }
    /// <summary>
    /// Each half of a row becomes a RuleCond through Cond; the value text is split into a list only
    /// when its operator is "in" or "between".
    /// </summary>
    public class RuleRow { public string CondParam { get; set; } public string CondOp { get; set; } public string CondValue { get; set; } public string ThenParam { get; set; } public string ThenOp { get; set; } public string ThenValues { get; set; } }
    /// <summary>
    /// Build drops rows whose Source is blank and turns the rest into BuildAttachmentSpec entries
    /// with Source trimmed.
    /// </summary>
    public class AttachmentRow { public string Kind { get; set; } public string Lang { get; set; } public string Source { get; set; } public string Model { get; set; } }

    /// <summary>
    /// 目录制作器: 系列信息 + CSV 变体表 + STEP 目录 + 参数/规则/附件表 → OpcBuilder.Build 打包, 成功后载入主窗口。
    /// </summary>
    public class BuilderWindow : Window
    {
        /// <summary>
        /// Kept so that a successfully built package can be loaded into the viewer.
        /// </summary>
        private readonly MainWindow _owner;
        /// <summary>
        /// These collections are the DataGrids' ItemsSource, so rows added or cleared in code
        /// appear in the grids at once, with columns generated from the row properties.
        /// </summary>
        private readonly ObservableCollection<ParamRow> _params = new ObservableCollection<ParamRow>();
        private readonly ObservableCollection<RuleRow> _rules = new ObservableCollection<RuleRow>();
        private readonly ObservableCollection<AttachmentRow> _attachments = new ObservableCollection<AttachmentRow>();
        /// <summary>
        /// Each field is assigned once in the constructor by AddField, and the order of those calls
        /// sets the order of the form rows.
        /// </summary>
        private TextBox _code, _nameZh, _nameEn, _csv, _stepDir, _output;
        private ListBox _report;

        public BuilderWindow(MainWindow owner)
        {
            _owner = owner;
            Title = "目录制作器 / Catalog Builder";
            Width = 860; Height = 700;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Owner = owner;

            // The form and button bar dock to the top and the report to the bottom, and the tab
            // control, added last, fills the space left over.
            var panel = new DockPanel { Margin = new Thickness(12) };
            var form = new Grid();
            form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            form.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _code = AddField(form, "系列编码 / Series code", null);
            _nameZh = AddField(form, "中文名 / Chinese name", null);
            _nameEn = AddField(form, "英文名 / English name", null);
            // Each browse callback writes the chosen path into the text box; cancelling a dialog
            // leaves the text unchanged.
            _csv = AddField(form, "CSV 变体表 / CSV", tb =>
            {
                var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "CSV (*.csv)|*.csv" };
                if (dlg.ShowDialog() == true) tb.Text = dlg.FileName;
            });
            _stepDir = AddField(form, "STEP 目录 / STEP folder", tb =>
            {
                // The Windows Forms folder dialog is disposable, hence the using, and it opens at
                // the folder already typed.
                using (var dlg = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = tb.Text })
                    if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK) tb.Text = dlg.SelectedPath;
            });
            _output = AddField(form, "输出 .opc / Output", tb =>
            {
                var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "目录数据包 (*.opc)|*.opc", FileName = "catalog.opc" };
                if (dlg.ShowDialog() == true) tb.Text = dlg.FileName;
            });
            DockPanel.SetDock(form, Dock.Top);
            panel.Children.Add(form);

            var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 8) };
            var detect = new Button { Content = "从 CSV 识别参数 / Detect Parameters", Width = 230, Margin = new Thickness(0, 0, 8, 0) };
            detect.Click += (s, e) => DetectParameters();
            var build = new Button { Content = "打包 / Build", Width = 120, Margin = new Thickness(0, 0, 8, 0) };
            build.Click += (s, e) => Build();
            var close = new Button { Content = "关闭 / Close", Width = 90 };
            close.Click += (s, e) => Close();
            bar.Children.Add(detect);
            bar.Children.Add(build);
            bar.Children.Add(close);
            DockPanel.SetDock(bar, Dock.Top);
            panel.Children.Add(bar);

            // The report is docked before the tabs are added so that it keeps its fixed height
            // while the tabs stretch.
            _report = new ListBox { Height = 140 };
            DockPanel.SetDock(_report, Dock.Bottom);
            panel.Children.Add(_report);

            var tabs = new TabControl();
            tabs.Items.Add(new TabItem { Header = "参数 / Parameters", Content = new DataGrid { ItemsSource = _params } });
            tabs.Items.Add(new TabItem { Header = "规则 / Rules", Content = new DataGrid { ItemsSource = _rules } });
            tabs.Items.Add(new TabItem { Header = "附件 / Attachments", Content = new DataGrid { ItemsSource = _attachments } });
            panel.Children.Add(tabs);
            Content = panel;
        }

        /// <summary>
        /// Appends an Auto-height row and places the label in column 0, the box in the star-width
        /// column 1 and, when a browse action is given, a "..." button in column 2. The row index
        /// is the count before adding, so the first call uses row 0.
        /// </summary>
        private static TextBox AddField(Grid form, string label, Action<TextBox> browse)
        {
            int row = form.RowDefinitions.Count;
            form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
            var box = new TextBox { Margin = new Thickness(0, 2, 6, 2) };
            Grid.SetRow(text, row);
            Grid.SetRow(box, row);
            Grid.SetColumn(box, 1);
            form.Children.Add(text);
            form.Children.Add(box);
            if (browse != null)
            {
                var btn = new Button { Content = "...", Width = 32, Margin = new Thickness(0, 2, 0, 2) };
                btn.Click += (s, e) => browse(box);
                Grid.SetRow(btn, row);
                Grid.SetColumn(btn, 2);
                form.Children.Add(btn);
            }
            return box;
        }

        /// <summary>
        /// Clears the grid first, so manual edits are lost. If reading the CSV throws, the message
        /// box shows the error and the grid keeps only the rows added before the failure.
        /// </summary>
        private void DetectParameters()
        {
            try
            {
                _params.Clear();
                // Values are joined with the invariant culture so 1.5 stays "1.5" rather than
                // "1,5", which matters because SplitList later splits the same text on commas.
                foreach (var p in OpcBuilder.AutoDetectParameters(_csv.Text.Trim()))
                    _params.Add(new ParamRow
                    {
                        Code = p.code, NameZh = p.nameZh, NameEn = p.nameEn, Unit = p.unit, Type = p.type,
                        Values = string.Join(",", p.values.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture))), Keywords = ""
                    });
            }
            catch (Exception ex) { MessageBox.Show("识别失败: " + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Null gives an empty list, and blank items are dropped: " a, ,b " yields ["a", "b"].
        /// </summary>
        private static List<string> SplitList(string text)
        {
            return (text ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        }

        /// <summary>An empty parameter leaves the condition null, which Configurator treats as always met.</summary>
        private static RuleCond Cond(string param, string op, string value)
        {
            if (string.IsNullOrWhiteSpace(param)) return null;
            // For "in" and "between", "10, 20" becomes an object array of the strings "10" and
            // "20", not numbers; any other operator keeps the trimmed text as one string.
            object v = op == "in" || op == "between" ? SplitList(value).Cast<object>().ToArray() : (object)(value ?? "").Trim();
            return new RuleCond { Param = param.Trim(), Op = (op ?? "").Trim(), Value = v };
        }

        private void Build()
        {
            // Each build starts with an empty report.
            _report.Items.Clear();
            // Parameters with a blank Code are skipped, while every rule row is kept, even one
            // whose two halves are both blank and so both null.
            var series = new Series
            {
                code = _code.Text.Trim(), nameZh = _nameZh.Text.Trim(), nameEn = _nameEn.Text.Trim(),
                parameters = _params.Where(p => !string.IsNullOrWhiteSpace(p.Code)).Select(p => new ParameterDef
                {
                    code = p.Code.Trim(), nameZh = p.NameZh, nameEn = p.NameEn, unit = p.Unit, type = p.Type,
                    values = SplitList(p.Values).Select(v =>
                    {
                        double d;
                        // Only "number" parameters convert their values: "2.5" becomes the double
                        // 2.5, and text that fails to parse stays a string.
                        return p.Type == "number" && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? (object)d : v;
                    }).ToList(),
                    keywords = SplitList(p.Keywords)
                }).ToList(),
                rules = _rules.Select(r => new Rule { If = Cond(r.CondParam, r.CondOp, r.CondValue), Then = Cond(r.ThenParam, r.ThenOp, r.ThenValues) }).ToList(),
                attachments = new List<Attachment>(),
                naming = new Naming { stepNameTemplate = "{model}.step" },
                variants = new List<Variant>()
            };
            // Built apart from the Series and passed to OpcBuilder.Build as a separate argument.
            var attachments = _attachments.Where(a => !string.IsNullOrWhiteSpace(a.Source))
                .Select(a => new BuildAttachmentSpec { kind = a.Kind, lang = a.Lang, source = a.Source.Trim(), model = a.Model }).ToList();
            // Catalog name, version and category as in Program's --build.
            var res = OpcBuilder.Build(_output.Text.Trim(), "恒越气动目录", "0.1", "ACT", "产品", "Products",
                series, _csv.Text.Trim(), _stepDir.Text.Trim(), attachments);
            // Errors come first, then warnings, then a single status line.
            foreach (var e in res.Errors) _report.Items.Add("[错误] " + e);
            foreach (var w in res.Warnings) _report.Items.Add("[警告] " + w);
            _report.Items.Add(res.Ok ? "BUILD OK: " + res.OutputPath : "BUILD FAILED");
            // ReplacePackage is called only after a successful build, and its result decides
            // whether the loaded message is added.
            if (res.Ok && _owner.ReplacePackage(res.OutputPath))
                _report.Items.Add("已载入主窗口 / Loaded into the viewer");
        }
    }
}
