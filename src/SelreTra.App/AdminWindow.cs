/*
 * Gives a maintainer a small window over the package currently held by the main window. It shows a
 * summary header, buttons to load a new .opc package, validate, or open the builder, and a list of
 * validation messages. Each action reads the package from the owning MainWindow at click time, so
 * the header and report follow whatever that window holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using SelreTra.Core;

namespace SelreTra.App
{
    public class AdminWindow : Window
    {
        private TextBlock _info;
        private ListBox _report;
        /// <summary>
        /// Each package read and replacement goes through this window, and it is also handed to the
        /// builder window.
        /// </summary>
        private MainWindow _owner;

        public AdminWindow(MainWindow owner)
        {
            _owner = owner;
            Title = "维护入口 - 数据包管理 / Admin - Package";
            Width = 640; Height = 520;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Setting Owner is what lets CenterOwner place this window over the main window.
            Owner = owner;

            var panel = new DockPanel { Margin = new Thickness(12) };
            _info = new TextBlock();
            DockPanel.SetDock(_info, Dock.Top);
            panel.Children.Add(_info);

            var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 8) };
            var load = new Button { Content = "加载新数据包 / Load Package", Width = 170, Margin = new Thickness(0, 0, 8, 0) };
            load.Click += (s, e) => LoadPackage();
            var val = new Button { Content = "校验 / Validate", Width = 120, Margin = new Thickness(0, 0, 8, 0) };
            val.Click += (s, e) => Validate();
            var builder = new Button { Content = "目录制作器 / Builder", Width = 150, Margin = new Thickness(0, 0, 8, 0) };
            builder.Click += (s, e) => { var w = new BuilderWindow(_owner); w.ShowDialog(); };
            var close = new Button { Content = "关闭 / Close", Width = 90 };
            close.Click += (s, e) => Close();
            bar.Children.Add(load);
            bar.Children.Add(val);
            bar.Children.Add(builder);
            bar.Children.Add(close);
            DockPanel.SetDock(bar, Dock.Top);
            panel.Children.Add(bar);

            _report = new ListBox();
            panel.Children.Add(_report);
            Content = panel;
            RefreshInfo();
        }

        private void RefreshInfo()
        {
            var p = _owner.Package;
            // With no package loaded, only a notice is shown and no catalog fields are read.
            if (p == null) { _info.Text = "未加载数据包"; return; }
            var c = p.Catalog;
            // A null language list shows as an empty string, and a series with null variants
            // counts as zero, so series with 3, null and 2 variants give 5.
            _info.Text = string.Format("数据包: {0}\n文件: {1}\n目录版本: {2} | 格式版本: {3}\n语言: {4}\n系列数: {5} | 变体数: {6}",
                c.catalogName, Path.GetFileName(p.Path), c.catalogVersion, c.schemaVersion,
                string.Join(",", c.langs ?? new List<string>()), c.series.Count,
                c.series.Sum(s => s.variants == null ? 0 : s.variants.Count));
        }

        private void Validate()
        {
            var p = _owner.Package;
            _report.Items.Clear();
            if (p == null) { _report.Items.Add("未加载数据包"); return; }
            var issues = PackageValidator.Validate(p);
            foreach (var iss in issues)
                _report.Items.Add("[" + iss.Severity + "] " + (string.IsNullOrEmpty(iss.Target) ? "" : iss.Target + " ") + iss.Message);
            // Only the exact strings ERROR and WARNING are tallied, so issues with any other
            // severity are listed but counted in neither total.
            int errors = issues.Count(x => x.Severity == "ERROR");
            int warnings = issues.Count(x => x.Severity == "WARNING");
            _report.Items.Add(string.Format("校验完成: {0} 个错误, {1} 个警告, 共 {2} 个变体",
                errors, warnings, p.Catalog.series.Sum(s => s.variants == null ? 0 : s.variants.Count)));
        }

        private void LoadPackage()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "目录数据包 (*.opc)|*.opc", Title = "选择 .opc 数据包" };
            // ShowDialog returns a nullable bool, so both false and null exit here.
            if (dlg.ShowDialog() != true) return;
            // The header is refreshed and old report lines are dropped only when the replacement
            // returns true.
            if (_owner.ReplacePackage(dlg.FileName))
            {
                MessageBox.Show("数据包已替换", "维护入口", MessageBoxButton.OK, MessageBoxImage.Information);
                RefreshInfo();
                _report.Items.Clear();
            }
        }
    }
}
