/*
 * Starts the program in one of three modes chosen from the command-line arguments. "--selftest"
 * with one argument runs SelfTest and returns its result as the process exit code. "--build" with
 * a CSV path, a STEP folder and an output path assembles a Series from an optional meta JSON plus
 * the CSV, calls OpcBuilder.Build, reopens and validates the produced package, and writes a
 * build.log beside the output. Otherwise it picks a package to open, optionally asks for the admin
 * password, and runs MainWindow with that package, which may be null.
 */
using System;
using System.Reflection;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Windows;
using SelreTra.Core;

namespace SelreTra.App
{
    /// <summary>--build --meta meta.json 的内容(支持编辑元数据)</summary>
    public class BuildMeta
    {
        /// <summary>
        /// Deserialized by JavaScriptSerializer by property name; a missing key leaves it null, and
        /// Main then substitutes a new Series.
        /// </summary>
        public Series series { get; set; }
        /// <summary>
        /// Passed to OpcBuilder.Build as a separate argument, apart from series.attachments, which
        /// holds attachments already in the series.
        /// </summary>
        public List<BuildAttachmentSpec> attachments { get; set; }
    }

    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // Mode flags are only recognised as the first argument; anything else falls through to
            // the GUI path.
            if (args.Length >= 2 && args[0] == "--selftest")
            {
                Environment.ExitCode = SelfTest.Run(args[1]);
                return;
            }
            if (args.Length >= 4 && args[0] == "--build")
            {
                var csvPath = args[1];
                var stepDir = args[2];
                var output = args[3];
                string seriesCode = "S1";
                string metaPath = null;
                // Scans pairs after the three positional arguments; a flag in the last position
                // has no value and is ignored, and a repeated flag keeps its last value.
                for (int i = 4; i + 1 < args.Length; i++)
                {
                    if (args[i] == "--series") seriesCode = args[i + 1];
                    if (args[i] == "--meta") metaPath = args[i + 1];
                }
                var attachments = new List<BuildAttachmentSpec>();
                Series series;
                if (metaPath != null)
                {
                    var ser = new JavaScriptSerializer();
                    var meta = ser.Deserialize<BuildMeta>(File.ReadAllText(metaPath, System.Text.Encoding.UTF8));
                    series = meta.series ?? new Series();
                    // Parameters are auto-detected from the CSV only when the meta file
                    // supplies none.
                    if (series.parameters == null || series.parameters.Count == 0)
                        series.parameters = OpcBuilder.AutoDetectParameters(csvPath);
                    attachments = meta.attachments ?? new List<BuildAttachmentSpec>();
                }
                else
                {
                    series = new Series { parameters = OpcBuilder.AutoDetectParameters(csvPath) };
                }
                // Empty fields fall back to the --series value, so with no meta and no --series
                // the code and both names all become "S1".
                series.code = string.IsNullOrEmpty(series.code) ? seriesCode : series.code;
                series.nameZh = string.IsNullOrEmpty(series.nameZh) ? seriesCode : series.nameZh;
                series.nameEn = string.IsNullOrEmpty(series.nameEn) ? seriesCode : series.nameEn;
                series.naming = series.naming ?? new Naming { stepNameTemplate = "{model}.step" };
                // 编辑模式:保留已有附件
                series.attachments = series.attachments ?? new List<Attachment>();
                // Any variants supplied in the meta file are discarded before Build is called.
                series.variants = new List<Variant>();
                var res = OpcBuilder.Build(output, "恒越气动目录", "0.1", "ACT", "产品", "Products",
                    series, csvPath, stepDir, attachments);
                var msg = new System.Text.StringBuilder();
                msg.AppendLine(res.Ok ? "BUILD OK: " + output : "BUILD FAILED");
                foreach (var e in res.Errors) msg.AppendLine("  [错误] " + e);
                foreach (var w in res.Warnings) msg.AppendLine("  [警告] " + w);
                // Reopening the written package checks that it can be read back; an exception here
                // marks the run as failed even though Build reported success.
                if (res.Ok)
                {
                    try
                    {
                        using (var built = OpcPackage.Open(output))
                        {
                            var issues = PackageValidator.Validate(built);
                            msg.AppendLine("变体数: " + built.Catalog.series.Sum(s2 => s2.variants.Count));
                            // Validator issues are only logged; their count does not change the
                            // exit code.
                            msg.AppendLine("校验: " + issues.Count(i => i.Severity == "ERROR") + " 错误, "
                                + issues.Count(i => i.Severity == "WARNING") + " 警告");
                            foreach (var i in issues)
                                msg.AppendLine("  [" + i.Severity + "] " + i.Target + " " + i.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        msg.AppendLine("产物校验失败: " + ex.Message);
                        Environment.ExitCode = 1;
                    }
                }
                else
                {
                    // Exit code 1 on a failed build; a successful build leaves the default exit
                    // code in place.
                    Environment.ExitCode = 1;
                }
                // GetDirectoryName returns null for a root path. The "." fallback then puts
                // build.log in the current directory. A failed build has not made the output
                // folder yet.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output)) ?? ".");
                // The log is written on success and failure alike, so errors from Build are always
                // recorded next to the intended output.
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(output) ?? ".", "build.log"), msg.ToString(), System.Text.Encoding.UTF8);
                return;
            }
            string openPath = null;
            // If several .opc arguments are given, the last one wins.
            foreach (var a in args)
                if (a.EndsWith(".opc", StringComparison.OrdinalIgnoreCase)) openPath = a;
            var admin = false;
            foreach (var a in args) if (a == "--admin") admin = true;
            // A wrong or cancelled password ends the program before any package is opened.
            if (admin && !PromptPassword()) return;
            if (openPath == null) openPath = FindDefaultPackage();

            OpcPackage pkg = null;
            if (openPath != null)
            {
                // An explicit or discovered package that fails to open is fatal, with no fallback
                // to the embedded one.
                try { pkg = OpcPackage.Open(openPath); }
                catch (Exception ex) { ShowFatal(ex.Message); return; }
            }
            else
            {
                // 没有 .opc 文件时尝试内置数据包(单文件分发)
                pkg = TryOpenEmbedded();
            }
            // pkg can still be null here when no package was found anywhere, and MainWindow
            // receives it as is.
            Run(pkg, admin);
        }

        static void Run(OpcPackage pkg, bool admin)
        {
            // The application exits when MainWindow closes, even if other windows remain open.
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crash.log");
            app.DispatcherUnhandledException += (s, e) =>
            {
                try { File.AppendAllText(logPath, DateTime.Now + " UI异常: " + e.Exception + "\r\n", System.Text.Encoding.UTF8); } catch { }
                // Marking the exception handled keeps the UI running after logging; a failure to
                // write the log is swallowed so the handler itself cannot throw.
                e.Handled = true;
            };
            // This handler only logs; it cannot stop the runtime from ending the process.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                try { File.AppendAllText(logPath, DateTime.Now + " 未处理异常: " + e.ExceptionObject + "\r\n", System.Text.Encoding.UTF8); } catch { }
            };
            app.Run(new MainWindow(pkg, admin));
        }

        static void ShowFatal(string msg)
        {
            MessageBox.Show("数据包打开失败: " + msg, "恒越气动目录 SelreTra", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>优先打开 exe 同目录的 catalog.opc,否则打开内置资源</summary>
        static OpcPackage TryOpenEmbedded()
        {
            var external = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog.opc");
            // An external catalog.opc that fails to open is skipped silently and the embedded
            // resource is tried next.
            if (File.Exists(external)) { try { return OpcPackage.Open(external); } catch { } }
            try
            {
                // The resource is looked up by the exact manifest name "catalog.opc"; a null
                // stream means the assembly does not carry one.
                var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("catalog.opc");
                if (stream != null) return OpcPackage.OpenStream(stream, "内置数据包 (catalog.opc)");
            }
            catch { }
            // Null when neither source yields a package.
            return null;
        }

        static string FindDefaultPackage()
        {
            // Directories are searched in this order and the first one containing any .opc file
            // decides the result.
            string[] dirs = { AppDomain.CurrentDomain.BaseDirectory,
                              Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample"),
                              Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "sample") };
            foreach (var d in dirs)
            {
                try
                {
                    // Errors reading a directory are swallowed so the search moves on to the next
                    // candidate.
                    if (!Directory.Exists(d)) continue;
                    var f = Directory.GetFiles(d, "*.opc");
                    if (f.Length > 0) return f[0];
                }
                catch { }
            }
            return null;
        }

        /// <summary>维护入口 Admin 密码框</summary>
        static bool PromptPassword()
        {
            var win = new Window
            {
                Title = "维护入口 Admin",
                Width = 360,
                Height = 180,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize
            };
            var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "请输入维护密码 / Enter admin password:", Margin = new Thickness(0, 0, 0, 8) });
            var box = new System.Windows.Controls.PasswordBox { Margin = new Thickness(0, 0, 0, 12) };
            panel.Children.Add(box);
            var btns = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // IsDefault makes Enter press OK, and IsCancel makes Escape close the window, leaving
            // granted false.
            var ok = new System.Windows.Controls.Button { Content = "确定 OK", Width = 90, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
            var cancel = new System.Windows.Controls.Button { Content = "取消 Cancel", Width = 90, IsCancel = true };
            btns.Children.Add(ok);
            btns.Children.Add(cancel);
            panel.Children.Add(btns);
            win.Content = panel;
            bool granted = false;
            ok.Click += (s, e) =>
            {
                // A wrong password keeps the dialog open so the user can retry.
                if (box.Password == "ADMIN_PASSWORD_PLACEHOLDER") { granted = true; win.Close(); }
                else { MessageBox.Show("密码错误 / Wrong password", "维护入口", MessageBoxButton.OK, MessageBoxImage.Warning); }
            };
            // ShowDialog blocks until the window closes by a correct password, Cancel, Escape or
            // the title bar button.
            win.ShowDialog();
            return granted;
        }
    }
}
