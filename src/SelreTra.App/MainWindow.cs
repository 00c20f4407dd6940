/*
 * Builds and runs a WPF window for browsing a catalog package. The window has a toolbar, a
 * category and series tree, a panel of parameter combo boxes, and tabs for a 3D viewer, a
 * dimension image, a variant grid, a datasheet button and search results. Opening a package fills
 * the tree. Picking a series creates a Configurator and rebuilds the combos, range boxes and grid.
 * Each combo change stores the value in _sel and calls RefreshOptions, which narrows every combo
 * to the allowed options; TryUpdateSelection then resolves a variant and loads its STEP mesh and
 * drawing. Search, range filters, ZIP export and language switching share _series, _cfg and _sel,
 * and the tab order set in BuildUi is used by index elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SelreTra.Core;
using SelreTra.Viewer3D;

namespace SelreTra.App
{
    public class MainWindow : Window
    {
        /// <summary>
        /// ReplacePackage replaces this field and disposes the previous instance; Package exposes
        /// the current one to callers outside the window.
        /// </summary>
        private OpcPackage _pkg;
        public OpcPackage Package { get { return _pkg; } }

        private Lang _lang = new Lang();
        private Configurator _cfg;
        private SearchEngine _search;
        private Series _series;

        /// <summary>
        /// Maps a parameter code to its chosen raw value. A code is absent when nothing is chosen,
        /// and RefreshOptions removes values that are no longer allowed.
        /// </summary>
        private readonly Dictionary<string, object> _sel = new Dictionary<string, object>();
        /// <summary>
        /// Maps a parameter code to its combo box; each combo's Tag holds the ParameterDef it was
        /// built for.
        /// </summary>
        private readonly Dictionary<string, ComboBox> _boxes = new Dictionary<string, ComboBox>();
        /// <summary>
        /// Maps a numeric parameter code to a [min, max] pair in which either bound may be null,
        /// meaning open. For example, min 10 with no max keeps values of 10 and above.
        /// </summary>
        private readonly Dictionary<string, double?[]> _ranges = new Dictionary<string, double?[]>();
        /// <summary>
        /// Holds the min and max text boxes of each numeric parameter, in that order; they are read
        /// only when Apply is pressed.
        /// </summary>
        private readonly Dictionary<string, TextBox[]> _rangeBoxes = new Dictionary<string, TextBox[]>();
        /// <summary>
        /// Hits are kept in the same order as the rows of the search grid's table, so a row index
        /// picks the matching hit.
        /// </summary>
        private List<SearchEngine.SearchItem> _searchResult;

        private TreeView _tree;
        private StackPanel _paramPanel;
        private StackPanel _rangePanel;
        private ViewerControl _viewer;
        private Image _dimImage;
        private DataGrid _grid, _searchGrid;
        private TabControl _tabs;
        private TextBlock _modelTitle, _status, _pkgInfo;
        private Button _btnDownload, _btnOpen, _btnLang, _btnPdf, _btnSearch, _btnExport, _btnRangeApply, _btnRangeReset, _btnAdmin;
        private TextBox _searchBox;
        /// <summary>
        /// Set while code refills combos, so ParamChanged ignores the selection events those
        /// refills raise.
        /// </summary>
        private bool _refreshing;
        /// <summary>
        /// Decides whether the admin button is shown.
        /// </summary>
        private bool _admin;

        public MainWindow(OpcPackage pkg, bool admin)
        {
            _pkg = pkg;
            _admin = admin;
            // BuildUi must come first because ApplyLang sets text on the buttons and tabs it
            // creates, and those fields are null before it runs.
            Width = 1280; Height = 840;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            BuildUi();
            ApplyLang();
            if (_pkg != null) LoadPackageIntoUi();
        }

        private void BuildUi()
        {
            var dock = new DockPanel();

            var top = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 6, 8, 4) };
            _btnOpen = new Button { Width = 110, Margin = new Thickness(0, 0, 6, 0) };
            _btnOpen.Click += (s, e) => OpenPackage();
            _btnDownload = new Button { Width = 100, Margin = new Thickness(0, 0, 6, 0), IsEnabled = false };
            _btnDownload.Click += (s, e) => DownloadStep();
            _searchBox = new TextBox { Width = 200, Margin = new Thickness(10, 0, 4, 0) };
            // Pressing Return in the search box runs the same search as the button.
            _searchBox.KeyDown += (s, e) => { if (e.Key == Key.Return) DoSearch(); };
            _btnSearch = new Button { Width = 60, Margin = new Thickness(0, 0, 6, 0) };
            _btnSearch.Click += (s, e) => DoSearch();
            _btnLang = new Button { Width = 60, Margin = new Thickness(0, 0, 6, 0) };
            // Switching language relabels controls in place through ApplyLang; the loaded package,
            // series and selection stay as they are.
            _btnLang.Click += (s, e) => { _lang.Toggle(); ApplyLang(); };
            // The admin button is always created but is visible only when the window was opened
            // with admin set; its dialog is modal and receives this window.
            _btnAdmin = new Button { Width = 100, Margin = new Thickness(0, 0, 6, 0), Visibility = _admin ? Visibility.Visible : Visibility.Collapsed };
            _btnAdmin.Click += (s, e) => { var aw = new AdminWindow(this); aw.ShowDialog(); };
            _pkgInfo = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            top.Children.Add(_btnOpen);
            top.Children.Add(_btnDownload);
            top.Children.Add(_searchBox);
            top.Children.Add(_btnSearch);
            top.Children.Add(_btnLang);
            top.Children.Add(_btnAdmin);
            top.Children.Add(_pkgInfo);
            DockPanel.SetDock(top, Dock.Top);
            dock.Children.Add(top);

            _status = new TextBlock { Margin = new Thickness(8, 4, 8, 6) };
            DockPanel.SetDock(_status, Dock.Bottom);
            dock.Children.Add(_status);

            _tree = new TreeView { Width = 250 };
            DockPanel.SetDock(_tree, Dock.Left);
            dock.Children.Add(_tree);

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var leftPanel = new StackPanel { Margin = new Thickness(8) };
            _modelTitle = new TextBlock { FontSize = 16, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap };
            leftPanel.Children.Add(_modelTitle);
            _paramPanel = new StackPanel();
            leftPanel.Children.Add(_paramPanel);
            Grid.SetColumn(leftPanel, 0);
            grid.Children.Add(leftPanel);

            _tabs = new TabControl();
            // The viewer and image are assigned inside the initializers, so the tabs hold the same
            // instances the fields refer to.
            var tab3d = new TabItem { Content = _viewer = new ViewerControl() };
            var tabDim = new TabItem { Content = _dimImage = new Image { Stretch = System.Windows.Media.Stretch.Uniform, Margin = new Thickness(8) } };
            var tabParam = new TabItem { Content = BuildGridTab() };

            var tabPdf = new TabItem();
            var pdfPanel = new StackPanel { Margin = new Thickness(12) };
            _btnPdf = new Button { Width = 200, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            _btnPdf.Click += (s, e) => OpenDatasheet();
            pdfPanel.Children.Add(_btnPdf);
            var pdfHint = new TextBlock { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
            pdfPanel.Children.Add(pdfHint);
            tabPdf.Content = pdfPanel;

            var tabSearch = new TabItem { Content = BuildSearchTab() };

            // This tab order is fixed: ApplyLang, DoSearch and JumpToSelected address the tabs by
            // index 0 to 4.
            _tabs.Items.Add(tab3d);
            _tabs.Items.Add(tabDim);
            _tabs.Items.Add(tabParam);
            _tabs.Items.Add(tabPdf);
            _tabs.Items.Add(tabSearch);
            Grid.SetColumn(_tabs, 1);
            grid.Children.Add(_tabs);

            // The grid is added last so that, as the DockPanel's last child, it fills the space
            // left by the docked toolbar, status line and tree.
            dock.Children.Add(grid);
            Content = dock;
        }

        /// <summary>
        /// Builds the Parameters tab: a toolbar holding the range boxes that LoadSeries fills for
        /// each series, plus Apply, Reset and Export, above a read-only grid that allows multi-row
        /// selection for export. BuildGrid adds the columns because they depend on the series.
        /// </summary>
        private DockPanel BuildGridTab()
        {
            var dock = new DockPanel();
            var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4) };
            _rangePanel = new StackPanel { Orientation = Orientation.Horizontal };
            toolbar.Children.Add(_rangePanel);
            _btnRangeApply = new Button { Width = 60, Margin = new Thickness(6, 0, 4, 0) };
            _btnRangeApply.Click += (s, e) => ApplyRange();
            _btnRangeReset = new Button { Width = 60, Margin = new Thickness(0, 0, 10, 0) };
            _btnRangeReset.Click += (s, e) => ResetRange();
            _btnExport = new Button { Width = 110 };
            _btnExport.Click += (s, e) => ExportSelected();
            toolbar.Children.Add(_btnRangeApply);
            toolbar.Children.Add(_btnRangeReset);
            toolbar.Children.Add(_btnExport);
            DockPanel.SetDock(toolbar, Dock.Top);
            dock.Children.Add(toolbar);
            _grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Extended, SelectionUnit = DataGridSelectionUnit.FullRow, Margin = new Thickness(4) };
            dock.Children.Add(_grid);
            return dock;
        }

        /// <summary>
        /// Builds the Search tab with columns bound by name to the ModelCode, SeriesName and Step
        /// columns of the table DoSearch creates, so those names must match.
        /// </summary>
        private DockPanel BuildSearchTab()
        {
            var dock = new DockPanel { Margin = new Thickness(4) };
            var hint = new TextBlock { Text = "双击结果定位到该型号。支持: 型号编码 / 中文名 / 英文名 / 关键词(拼音)。", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) };
            DockPanel.SetDock(hint, Dock.Top);
            dock.Children.Add(hint);
            _searchGrid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single };
            _searchGrid.Columns.Add(new DataGridTextColumn { Header = "型号 Model", Binding = new Binding("ModelCode"), Width = 180 });
            _searchGrid.Columns.Add(new DataGridTextColumn { Header = "系列 Series", Binding = new Binding("SeriesName") });
            _searchGrid.Columns.Add(new DataGridTextColumn { Header = "STEP", Binding = new Binding("Step") });
            _searchGrid.MouseDoubleClick += (s, e) => JumpToSelected();
            dock.Children.Add(_searchGrid);
            return dock;
        }

        private void OpenPackage()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "目录数据包 (*.opc)|*.opc", Title = "打开 .opc 数据包" };
            // Cancelling the dialog leaves the current package in place.
            if (dlg.ShowDialog() == true) ReplacePackage(dlg.FileName);
        }

        /// <summary>
        /// Opens the new package before disposing the old one, so if Open throws, _pkg and the UI
        /// stay on the previous package and the method returns false after showing the error.
        /// </summary>
        public bool ReplacePackage(string path)
        {
            try
            {
                var old = _pkg;
                _pkg = OpcPackage.Open(path);
                if (old != null) old.Dispose();
                LoadPackageIntoUi();
                return true;
            }
            catch (Exception ex) { MessageBox.Show("数据包打开失败: " + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error); }
            return false;
        }

        /// <summary>
        /// Rebuilds the search engine and the tree from the current package and clears the series
        /// state, so the user must pick a series again.
        /// </summary>
        private void LoadPackageIntoUi()
        {
            _search = new SearchEngine(_pkg.Catalog);
            _tree.Items.Clear();
            foreach (var cat in _pkg.Catalog.categories)
            {
                var catItem = new TreeViewItem { Header = cat.nameZh, Tag = cat };
                foreach (var sc in cat.series)
                {
                    // Series codes listed in a category that match no catalog series get no tree
                    // node.
                    var s = _pkg.Catalog.series.FirstOrDefault(x => x.code == sc);
                    if (s != null)
                    {
                        var ti = new TreeViewItem { Header = s.nameZh, Tag = s };
                        catItem.Items.Add(ti);
                    }
                }
                catItem.IsExpanded = true;
                _tree.Items.Add(catItem);
            }
            // Removing the handler before adding it keeps exactly one attached when packages are
            // loaded more than once.
            _tree.SelectedItemChanged -= TreeSelected;
            _tree.SelectedItemChanged += TreeSelected;
            _pkgInfo.Text = string.Format("{0} v{1}", _pkg.Catalog.catalogName, _pkg.Catalog.catalogVersion);
            _status.Text = _lang.T("请选择产品系列", "Select a series");
            // With _cfg null, ParamChanged, RefreshOptions and the status refresh in ApplyLang do
            // nothing until a series is picked.
            _series = null;
            _cfg = null;
            _paramPanel.Children.Clear();
            _boxes.Clear();
            _sel.Clear();
        }

        /// <summary>
        /// Category nodes carry a Category in Tag and are ignored here; only series nodes load
        /// anything.
        /// </summary>
        private void TreeSelected(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var ti = _tree.SelectedItem as TreeViewItem;
            if (ti == null || !(ti.Tag is Series)) return;
            LoadSeries((Series)ti.Tag);
        }

        /// <summary>
        /// Resets all per-series state, then builds one labelled combo per parameter, plus a min
        /// and max box pair in the grid toolbar for parameters of type "number". Range filters are
        /// dropped along with the series, so the grid built at the end shows every valid variant.
        /// RefreshOptions then fills the combos starting from an empty selection.
        /// </summary>
        private void LoadSeries(Series s)
        {
            _series = s;
            _cfg = new Configurator(s);
            _sel.Clear();
            _boxes.Clear();
            _paramPanel.Children.Clear();
            _ranges.Clear();
            _rangeBoxes.Clear();
            _rangePanel.Children.Clear();

            foreach (var p in s.parameters)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
                row.Children.Add(new TextBlock { Text = ParamLabel(p), Width = 120, VerticalAlignment = VerticalAlignment.Center });
                var cb = new ComboBox { Width = 150, Tag = p };
                // The handler is attached before the combo has items; RefreshOptions sets
                // _refreshing so its fills are not taken as user choices.
                cb.SelectionChanged += ParamChanged;
                row.Children.Add(cb);
                _paramPanel.Children.Add(row);
                _boxes[p.code] = cb;

                // Only parameters typed "number" get range boxes, matching the type check in
                // InRange.
                if (p.type == "number")
                {
                    _rangePanel.Children.Add(new TextBlock { Text = ParamLabel(p) + " ", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
                    var tMin = new TextBox { Width = 50, Margin = new Thickness(0, 0, 4, 0) };
                    var tMax = new TextBox { Width = 50, Margin = new Thickness(0, 0, 4, 0) };
                    _rangePanel.Children.Add(tMin);
                    _rangePanel.Children.Add(new TextBlock { Text = " ~ ", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
                    _rangePanel.Children.Add(tMax);
                    _rangeBoxes[p.code] = new[] { tMin, tMax };
                }
            }
            _viewer.Clear();
            _dimImage.Source = null;
            BuildGrid();
            RefreshOptions();
        }

        /// <summary>
        /// Appends the unit in parentheses only when one is set; for example, a name "Bore" with
        /// unit "mm" gives "Bore (mm)".
        /// </summary>
        private string ParamLabel(ParameterDef p)
        {
            string name = _lang.T(p.nameZh, p.nameEn);
            return string.IsNullOrEmpty(p.unit) ? name : name + " (" + p.unit + ")";
        }

        /// <summary>
        /// Looks up the value's invariant-culture string in the parameter's display map and falls
        /// back to that string; null becomes the empty key. For example, 2.5 is looked up as "2.5"
        /// whatever the system's decimal separator is.
        /// </summary>
        private string DisplayText(ParameterDef p, object v)
        {
            var key = v == null ? "" : Convert.ToString(v, CultureInfo.InvariantCulture);
            return p.display != null && p.display.ContainsKey(key) ? p.display[key] : key;
        }

        /// <summary>
        /// Stores the picked raw value under the parameter code, or removes it when the combo is
        /// cleared, then recomputes every combo because one choice can restrict the others.
        /// </summary>
        private void ParamChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_refreshing || _cfg == null) return;
            var cb = (ComboBox)sender;
            var p = (ParameterDef)cb.Tag;
            var item = cb.SelectedItem as ComboItem;
            if (item != null) _sel[p.code] = item.Value; else _sel.Remove(p.code);
            RefreshOptions();
        }

        /// <summary>
        /// Asks the configurator which values each parameter may still take given _sel, refills
        /// every combo and restores its selection. A stored value that is no longer in its list is
        /// dropped from _sel first, so that combo ends up empty rather than holding a stale pick.
        /// </summary>
        private void RefreshOptions()
        {
            if (_cfg == null) return;
            _refreshing = true;
            try
            {
                var allowed = _cfg.AllowedOptions(_sel);
                foreach (var kv in _boxes)
                {
                    var cb = kv.Value;
                    var p = (ParameterDef)cb.Tag;
                    List<object> opts;
                    // A parameter missing from the allowed map gets an empty list, which also
                    // drops its stored value on the next line.
                    if (!allowed.TryGetValue(p.code, out opts)) opts = new List<object>();
                    if (_sel.ContainsKey(p.code) && !opts.Any(x => EqStr(x, _sel[p.code]))) _sel.Remove(p.code);
                    // Replacing ItemsSource clears the selection and raises SelectionChanged;
                    // _refreshing makes ParamChanged skip it, so _sel keeps the value that is
                    // reselected below.
                    cb.ItemsSource = opts.Select(v => new ComboItem(v, DisplayText(p, v))).ToList();
                    if (_sel.ContainsKey(p.code))
                        cb.SelectedItem = cb.Items.OfType<ComboItem>().FirstOrDefault(x => EqStr(x.Value, _sel[p.code]));
                }
                // Resolves only after every combo and _sel agree; the finally block clears
                // _refreshing even if this throws.
                TryUpdateSelection();
            }
            finally { _refreshing = false; }
        }

        /// <summary>
        /// Compares values as invariant-culture strings without regard to case, treating null as
        /// empty, so a boxed 10 matches "10" and "a" matches "A".
        /// </summary>
        private static bool EqStr(object a, object b)
        {
            return string.Equals(a == null ? "" : Convert.ToString(a, CultureInfo.InvariantCulture),
                                 b == null ? "" : Convert.ToString(b, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Without a resolved variant, disables download and reports either which parameters are
        /// still unchosen or, when all are chosen, that the combination has no model. With a
        /// variant, loads its STEP text into the 3D viewer and shows a dimension drawing.
        /// </summary>
        private void TryUpdateSelection()
        {
            var v = _cfg == null ? null : _cfg.Resolve(_sel);
            _btnDownload.IsEnabled = v != null;
            if (v == null)
            {
                // For example, with 4 parameters and 3 chosen, the status reads 3/4 followed by
                // the label of the one still missing.
                var missing = _series.parameters.Where(p => !_sel.ContainsKey(p.code)).Select(p => ParamLabel(p)).ToList();
                _modelTitle.Text = _lang.T("请选择完整参数", "Complete the selection");
                _status.Text = missing.Count > 0 ? _lang.T("已选 " + _sel.Count + "/" + _series.parameters.Count + " 项, 还缺: " + string.Join("、", missing), _sel.Count + "/" + _series.parameters.Count + " selected, missing: " + string.Join(", ", missing))
                                                  : _lang.T("该组合无对应型号", "No matching model");
                return;
            }
            _modelTitle.Text = _lang.T("已选型号: ", "Model: ") + v.modelCode;
            _status.Text = _lang.T("选型完成，可下载 STEP 或查看数据表", "Ready - download STEP or view datasheet");
            try
            {
                // A failed STEP read or parse only changes the status; the title and the drawing
                // are still updated.
                var step = _pkg.ReadAssetText(v.step);
                _viewer.Load(StepMesh.Parse(step));
            }
            catch (Exception ex) { _status.Text = _lang.T("3D 加载失败: ", "3D load failed: ") + ex.Message; }
            // Prefers a drawing tagged with this model code, otherwise the first drawing of the
            // series.
            var dr = _series.attachments.FirstOrDefault(a => a.kind == "dimDrawing" && a.model == v.modelCode)
                  ?? _series.attachments.FirstOrDefault(a => a.kind == "dimDrawing");
            // With no drawing in the series the image is left as it was; LoadSeries clears it when
            // the series changes.
            if (dr != null)
            {
                // An unreadable image leaves the tab blank instead of raising an error.
                try { _dimImage.Source = BitmapFromBytes(_pkg.ReadAsset(dr.path)); } catch { _dimImage.Source = null; }
            }
        }

        /// <summary>
        /// OnLoad makes the bitmap decode the whole stream during EndInit, so the image no longer
        /// depends on the MemoryStream afterwards.
        /// </summary>
        private BitmapImage BitmapFromBytes(byte[] bytes)
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.StreamSource = new MemoryStream(bytes);
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            return bmp;
        }

        /// <summary>
        /// Checks a variant against every active range with inclusive bounds, where a null bound is
        /// open. Ranges on codes that are not numeric parameters of this series, or that the
        /// variant lacks, are skipped. For example, range [10, 40] rejects a value of 50 on the max
        /// and accepts 40.
        /// </summary>
        private bool InRange(Variant v)
        {
            foreach (var r in _ranges)
            {
                var p = _series.parameters.FirstOrDefault(q => q.code == r.Key);
                object pv;
                if (p == null || p.type != "number") continue;
                if (!v.@params.TryGetValue(r.Key, out pv)) continue;
                // Parameter values are converted with the invariant culture, matching how
                // ApplyRange parses the bounds.
                double x = Convert.ToDouble(pv, CultureInfo.InvariantCulture);
                if (r.Value[0].HasValue && x < r.Value[0].Value) return false;
                if (r.Value[1].HasValue && x > r.Value[1].Value) return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a DataTable with modelCode, one column per parameter code and step, filled with
        /// the valid variants that pass InRange, and binds the grid columns to those column names.
        /// Cells hold invariant-culture strings, so grid sorting compares text.
        /// </summary>
        private void BuildGrid()
        {
            // No series is chosen before the first tree pick or after a package is opened.
            if (_series == null) return;
            var dt = new System.Data.DataTable();
            dt.Columns.Add("modelCode");
            foreach (var p in _series.parameters) dt.Columns.Add(p.code);
            dt.Columns.Add("step");

            var validRows = _cfg.ValidVariants().Where(v => InRange(v));
            foreach (var v in validRows)
            {
                var row = dt.NewRow();
                row["modelCode"] = v.modelCode;
                foreach (var p in _series.parameters)
                {
                    object pv;
                    // A variant lacking a parameter gets an empty cell.
                    row[p.code] = v.@params.TryGetValue(p.code, out pv) ? Convert.ToString(pv, CultureInfo.InvariantCulture) : "";
                }
                row["step"] = v.step;
                dt.Rows.Add(row);
            }

            // Columns are rebuilt each time, so headers and bindings follow the current series and
            // language.
            _grid.Columns.Clear();
            _grid.Columns.Add(new DataGridTextColumn { Header = _lang.T("型号 Model", "Model"), Binding = new Binding("modelCode") });
            foreach (var p in _series.parameters)
                _grid.Columns.Add(new DataGridTextColumn { Header = _lang.T(p.nameZh, p.nameEn) + (string.IsNullOrEmpty(p.unit) ? "" : " (" + p.unit + ")"), Binding = new Binding(p.code) });
            _grid.Columns.Add(new DataGridTextColumn { Header = "STEP", Binding = new Binding("step") });
            _grid.ItemsSource = dt.DefaultView;
        }

        /// <summary>
        /// Reads every min and max box pair. Text that does not parse as an invariant-culture
        /// number counts as empty, and a pair with both ends empty adds no filter. For example, min
        /// "10" and max "1,5" gives [10, null], because thousands separators are not allowed.
        /// </summary>
        private void ApplyRange()
        {
            _ranges.Clear();
            foreach (var kv in _rangeBoxes)
            {
                double? a = null, b = null;
                double d;
                // Trimming lets surrounding spaces still parse; NumberStyles.Float also accepts a
                // sign and an exponent, such as "1e2".
                if (double.TryParse(kv.Value[0].Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) a = d;
                if (double.TryParse(kv.Value[1].Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) b = d;
                if (a.HasValue || b.HasValue) _ranges[kv.Key] = new[] { a, b };
            }
            BuildGrid();
            _status.Text = _lang.T("范围筛选: " + _ranges.Count + " 项生效", "Range filters: " + _ranges.Count + " active");
        }

        /// <summary>
        /// Clears both the active filters and the box texts, so a later Apply does not bring back
        /// the old bounds.
        /// </summary>
        private void ResetRange()
        {
            _ranges.Clear();
            foreach (var kv in _rangeBoxes) { kv.Value[0].Text = ""; kv.Value[1].Text = ""; }
            BuildGrid();
            _status.Text = _lang.T("范围筛选已重置", "Range filters reset");
        }

        /// <summary>
        /// Writes a ZIP with one STEP entry per selected grid row, placed under a folder named
        /// after the series code, plus a BOM.csv with a line per exported model. Models that are
        /// not found among the valid variants are skipped and get no CSV line.
        /// </summary>
        private void ExportSelected()
        {
            // Model codes come from the selected DataRowViews; several rows are selected with Ctrl
            // or Shift.
            var picked = _grid.SelectedItems.OfType<DataRowView>().Select(dr => dr["modelCode"].ToString()).ToList();
            if (picked.Count == 0)
            {
                MessageBox.Show(_lang.T("请先在参数表勾选型号 (Ctrl/Shift 多选)", "Select models in the parameter grid first (Ctrl/Shift)"), Title);
                return;
            }
            var sfd = new Microsoft.Win32.SaveFileDialog { FileName = "Tortebex_" + picked.Count + "models.zip", Filter = "ZIP 压缩包 (*.zip)|*.zip", Title = _lang.T("批量导出 STEP (zip)", "Export STEPs (zip)") };
            if (sfd.ShowDialog() != true) return;
            try
            {
                // The dialog has confirmed overwriting, and Create mode refuses an existing file.
                if (File.Exists(sfd.FileName)) File.Delete(sfd.FileName);
                var sb = new System.Text.StringBuilder();
                // The header mirrors each model line: model_code, the parameter codes in series
                // order, then step_file.
                sb.AppendLine("model_code," + string.Join(",", _series.parameters.Select(p => p.code)) + ",step_file");
                using (var zip = ZipFile.Open(sfd.FileName, ZipArchiveMode.Create))
                {
                    foreach (var model in picked)
                    {
                        // Looks the model up again among the valid variants to get its STEP path
                        // and typed parameter values, since the grid holds only strings.
                        var v = _cfg.ValidVariants().FirstOrDefault(x => x.modelCode == model);
                        if (v == null) continue;
                        // For example, series code "A" and model "B" give the entry "A/B.step".
                        using (var os = zip.CreateEntry(_series.code + "/" + model + ".step").Open())
                        {
                            var bytes = _pkg.ReadAsset(v.step);
                            os.Write(bytes, 0, bytes.Length);
                        }
                        // The step_file column holds the file name of the package asset, which can
                        // differ from the entry name built from the model code.
                        sb.AppendLine(model + "," + string.Join(",", _series.parameters.Select(p => { object pv; return v.@params.TryGetValue(p.code, out pv) ? Convert.ToString(pv, CultureInfo.InvariantCulture) : ""; })) + "," + Path.GetFileName(v.step));
                    }
                    // BOM.csv is written after all STEP entries because its lines are gathered in
                    // the loop above.
                    using (var os = zip.CreateEntry("BOM.csv").Open())
                    {
                        var data = System.Text.Encoding.UTF8.GetBytes(sb.ToString());
                        os.Write(data, 0, data.Length);
                    }
                }
                MessageBox.Show(_lang.T("已导出: ", "Exported: ") + sfd.FileName, Title, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { MessageBox.Show(_lang.T("导出失败: ", "Export failed: ") + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Does nothing without a package or with blank input. Otherwise it queries with the
        /// current language code, shows the hits in a new table with series names in that language,
        /// and switches to the Search tab.
        /// </summary>
        private void DoSearch()
        {
            if (_search == null) return;
            var text = _searchBox.Text.Trim();
            if (text.Length == 0) return;
            var hits = _search.Query(text, _lang.Code);
            // The hits are kept so that JumpToSelected can map a grid row back to its series and
            // variant.
            _searchResult = hits;
            var dt = new System.Data.DataTable();
            dt.Columns.Add("ModelCode"); dt.Columns.Add("SeriesName"); dt.Columns.Add("Step");
            foreach (var h in hits)
            {
                var row = dt.NewRow();
                row["ModelCode"] = h.ModelCode;
                row["SeriesName"] = _lang.Code == "en" ? h.SeriesNameEn : h.SeriesNameZh;
                row["Step"] = h.Step;
                dt.Rows.Add(row);
            }
            // Tab 4 is the Search tab in the order set by BuildUi.
            _searchGrid.ItemsSource = dt.DefaultView;
            ((TabItem)_tabs.Items[4]).IsSelected = true;
            _status.Text = _lang.T("搜索 \"" + text + "\": " + hits.Count + " 条结果", "Search \"" + text + "\": " + hits.Count + " result(s)");
        }

        /// <summary>
        /// Selects the hit's series node, loads that series, copies every parameter value of the
        /// variant into _sel and refreshes, so the combos and viewer show that exact model, then
        /// switches to the 3D tab.
        /// </summary>
        private void JumpToSelected()
        {
            var selRow = _searchGrid.SelectedItem as DataRowView;
            if (selRow == null || _searchResult == null) return;
            // The table row keeps its place in the result list when the grid is sorted.
            int idx = selRow.Row.Table.Rows.IndexOf(selRow.Row);
            // An index past the current hit list means the row does not belong to the latest
            // search.
            if (idx < 0 || idx >= _searchResult.Count) return;
            var hit = _searchResult[idx];
            // Selecting the node raises TreeSelected, which loads the series; LoadSeries is still
            // called below because no event fires when the node was already selected.
            foreach (TreeViewItem catItem in _tree.Items)
                foreach (TreeViewItem ti in catItem.Items)
                    if (ti.Tag == hit.Series) { ti.IsSelected = true; break; }
            LoadSeries(hit.Series);
            // Values are copied only after LoadSeries, because LoadSeries clears _sel.
            foreach (var kv in hit.Variant.@params) _sel[kv.Key] = kv.Value;
            RefreshOptions();
            ((TabItem)_tabs.Items[0]).IsSelected = true;
        }

        /// <summary>
        /// Resolves the variant again from _sel instead of relying on the button's enabled state,
        /// and offers the model code as the file name.
        /// </summary>
        private void DownloadStep()
        {
            var v = _cfg == null ? null : _cfg.Resolve(_sel);
            if (v == null) { MessageBox.Show(_lang.T("请先完成选型", "Complete the selection first"), Title); return; }
            var sfd = new Microsoft.Win32.SaveFileDialog { FileName = v.modelCode + ".step", Filter = "STEP 文件 (*.step)|*.step", Title = _lang.T("保存 STEP 文件", "Save STEP file") };
            if (sfd.ShowDialog() == true)
            {
                try { _pkg.ExtractStepTo(v, sfd.FileName); MessageBox.Show(_lang.T("已保存: ", "Saved: ") + sfd.FileName, Title, MessageBoxButton.OK, MessageBoxImage.Information); }
                catch (Exception ex) { MessageBox.Show(_lang.T("保存失败: ", "Save failed: ") + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error); }
            }
        }

        /// <summary>
        /// Picks a datasheet in the current language, otherwise any datasheet of the series, writes
        /// it under a folder in the temp directory and starts that file.
        /// </summary>
        private void OpenDatasheet()
        {
            if (_series == null) return;
            var ds = _series.attachments.FirstOrDefault(a => a.kind == "datasheet" && a.lang == _lang.Code)
                  ?? _series.attachments.FirstOrDefault(a => a.kind == "datasheet");
            if (ds == null) { MessageBox.Show(_lang.T("该系列无数据表", "No datasheet for this series"), Title); return; }
            try
            {
                // The attachment path is resolved against the temp folder and must stay inside it.
                // For example, "docs/a.pdf" maps under the folder, while "../x.pdf" or a rooted
                // path ends up outside and is reported like any other failure.
                var baseDir = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "tortebex"));
                var path = Path.GetFullPath(Path.Combine(baseDir, ds.path.Replace('/', '\\')));
                // The trailing separator stops a sibling folder whose name only begins with the
                // base name from passing the prefix check.
                var basePrefix = baseDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!path.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException(_lang.T("附件路径无效: ", "Invalid attachment path: ") + ds.path);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, _pkg.ReadAsset(ds.path));
                // The file is rewritten on every call before it is started.
                System.Diagnostics.Process.Start(path);
            }
            catch (Exception ex) { MessageBox.Show(_lang.T("打开失败: ", "Open failed: ") + ex.Message, Title); }
        }

        /// <summary>
        /// Relabels every visible text for the current language without rebuilding state: toolbar,
        /// tabs, tree nodes, parameter labels and combo texts, grid headers, package info and
        /// status. Each part checks for the state it needs, so the method also works before a
        /// package or series is loaded.
        /// </summary>
        private void ApplyLang()
        {
            Title = _lang.T("华远气动目录 SelreTra", "TORTEBEX Pneumatic Catalog");
            _btnOpen.Content = _lang.T("打开数据包", "Open Catalog");
            _btnDownload.Content = _lang.T("下载 STEP", "Download STEP");
            // The language button shows the language it switches to.
            _btnLang.Content = _lang.Code == "zh" ? "EN" : "中";
            _btnAdmin.Content = _lang.T("维护入口", "Admin");
            _btnPdf.Content = _lang.T("打开数据表 (PDF)", "Open Datasheet (PDF)");
            _btnSearch.Content = _lang.T("搜索", "Search");
            _btnExport.Content = _lang.T("批量导出所选", "Export selected");
            _btnRangeApply.Content = _lang.T("应用", "Apply");
            _btnRangeReset.Content = _lang.T("重置", "Reset");
            if (_tabs != null && _tabs.Items.Count >= 5)
            {
                ((TabItem)_tabs.Items[0]).Header = _lang.T("3D 预览", "3D Preview");
                ((TabItem)_tabs.Items[1]).Header = _lang.T("尺寸图", "Dimension");
                ((TabItem)_tabs.Items[2]).Header = _lang.T("参数表", "Parameters");
                ((TabItem)_tabs.Items[3]).Header = _lang.T("数据表", "Datasheet");
                ((TabItem)_tabs.Items[4]).Header = _lang.T("搜索", "Search");
            }
            // tree node labels
            if (_pkg != null)
            {
                foreach (TreeViewItem catItem in _tree.Items)
                {
                    // The tags are the Category and Series objects set in LoadPackageIntoUi.
                    var cat = (Category)catItem.Tag;
                    catItem.Header = _lang.T(cat.nameZh, cat.nameEn);
                    foreach (TreeViewItem ti in catItem.Items)
                    {
                        var s = (Series)ti.Tag;
                        ti.Header = _lang.T(s.nameZh, s.nameEn);
                    }
                }
            }
            // param panel labels
            foreach (var row in _paramPanel.Children.OfType<StackPanel>())
            {
                var tb = row.Children.OfType<TextBlock>().FirstOrDefault();
                var cb = row.Children.OfType<ComboBox>().FirstOrDefault();
                if (tb != null && cb != null)
                {
                    tb.Text = ParamLabel((ParameterDef)cb.Tag);
                    if (cb.ItemsSource != null)
                    {
                        var p = (ParameterDef)cb.Tag;
                        // The items are copied first because replacing ItemsSource changes Items.
                        var items = cb.Items.OfType<ComboItem>().ToList();
                        // New items clear the selection; the guard keeps ParamChanged from dropping
                        // the chosen value, which is then selected again.
                        _refreshing = true;
                        try
                        {
                            cb.ItemsSource = items.Select(x => new ComboItem(x.Value, DisplayText(p, x.Value))).ToList();
                            if (_sel.ContainsKey(p.code))
                                cb.SelectedItem = cb.Items.OfType<ComboItem>().FirstOrDefault(x => EqStr(x.Value, _sel[p.code]));
                        }
                        finally { _refreshing = false; }
                    }
                }
            }
            // grid headers
            if (_grid != null && _grid.Columns.Count > 0 && _series != null)
            {
                _grid.Columns[0].Header = _lang.T("型号 Model", "Model");
                // Column i+1 belongs to parameter i because BuildGrid puts modelCode first; the
                // STEP column keeps its fixed header.
                for (int i = 0; i < _series.parameters.Count && i + 1 < _grid.Columns.Count; i++)
                {
                    var p = _series.parameters[i];
                    _grid.Columns[i + 1].Header = _lang.T(p.nameZh, p.nameEn) + (string.IsNullOrEmpty(p.unit) ? "" : " (" + p.unit + ")");
                }
            }
            if (_pkgInfo != null && _pkg != null)
                _pkgInfo.Text = string.Format("{0} v{1}", _lang.T(_pkg.Catalog.catalogName, _pkg.Catalog.catalogNameEn), _pkg.Catalog.catalogVersion);
            // TryUpdateSelection rewrites the title and status in the new language, and it also
            // reloads the 3D model and drawing.
            if (_status != null && _cfg != null)
                TryUpdateSelection();
        }
    }
}
