/*
 * Opens an .opc zip read-only, either from a file path or from a caller's stream, and loads and
 * checks catalog.json at open time. Open and OpenStream dispose the package if loading fails, so
 * the caller gets either a loaded package or an exception. Entries are then looked up by path,
 * read whole into memory and, for STEP files, written to disk under the variant's model code.
 * Dispose releases the archive and any stream handed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Web.Script.Serialization;

namespace SelreTra.Core
{
    /// <summary>OPC ZIP 包读端:只读打开 .opc(内部为 ZIP),校验并反序列化 catalog.json,按路径读取 step/docs 等资源。</summary>
    public class OpcPackage : IDisposable
    {
        /// <summary>当前程序支持的数据包格式版本(升级 schema 时改这里,读新包弹"请升级软件")。</summary>
        public const string SupportedSchemaVersion = "1.0";

        public Catalog Catalog { get; private set; }
        public string Path { get; private set; }
        private ZipArchive _zip;
        private Stream _stream;

        public static OpcPackage Open(string path)
        {
            // ZipFile.OpenRead keeps the file open until Dispose.
            var pkg = new OpcPackage { Path = path, _zip = ZipFile.OpenRead(path) };
            try { pkg.LoadCatalog(); }
            catch { pkg.Dispose(); throw; }
            return pkg;
        }

        /// <summary>从现成 Stream 打开 OPC;sourceName 仅用于 Path 显示。流由本类持有, Dispose 一并释放。</summary>
        public static OpcPackage OpenStream(Stream stream, string sourceName)
        {
            var pkg = new OpcPackage { Path = sourceName, _stream = stream, _zip = new ZipArchive(stream, ZipArchiveMode.Read) };
            try { pkg.LoadCatalog(); }
            catch { pkg.Dispose(); throw; }
            return pkg;
        }

        private void LoadCatalog()
        {
            var e = _zip.GetEntry("catalog.json");
            if (e == null) throw new InvalidDataException("数据包缺少 catalog.json: " + Path);
            string json;
            using (var sr = new StreamReader(e.Open(), Encoding.UTF8)) json = sr.ReadToEnd();
            var ser = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
            Catalog = ser.Deserialize<Catalog>(json);
            // A catalog with no series list is rejected here, so later code can iterate
            // Catalog.series directly.
            if (Catalog == null || Catalog.series == null) throw new InvalidDataException("catalog.json 解析失败: " + Path);
            // schema 版本校验(纯字符串比较)。
            var sv = Catalog.schemaVersion ?? "";
            // The version check uses ordinal string comparison. For example, "1.0" passes, "2.0"
            // sorts higher and asks for an upgrade, and "0.9" or an empty version is reported as
            // incompatible.
            if (sv != SupportedSchemaVersion)
            {
                if (String.Compare(sv, SupportedSchemaVersion, StringComparison.Ordinal) > 0)
                    throw new InvalidDataException("数据包格式版本 " + sv + " 高于软件支持的 " + SupportedSchemaVersion + ", 请升级软件");
                throw new InvalidDataException("数据包格式版本不兼容或数据包损坏: " + (sv.Length == 0 ? "(无版本号)" : sv));
            }
        }

        public byte[] ReadAsset(string path)
        {
            var e = FindEntry(path);
            // A missing entry throws instead of returning null; HasAsset checks for an entry
            // without throwing.
            if (e == null) throw new FileNotFoundException("数据包内资源缺失: " + path);
            using (var ms = new MemoryStream())
            {
                using (var s = e.Open()) s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        public string ReadAssetText(string path)
        {
            return Encoding.UTF8.GetString(ReadAsset(path));
        }

        public bool HasAsset(string path) { return FindEntry(path) != null; }

        /// <summary>按路径定位 ZIP 条目: 先精确匹配, 失败再做分隔符交叉匹配(/ ↔ \)兜底。</summary>
        private ZipArchiveEntry FindEntry(string path)
        {
            var e = _zip.GetEntry(path);
            // Trying the other separator finds entries whether the archive stored them with "/" or
            // "\".
            if (e == null && path != null && path.Contains("/")) e = _zip.GetEntry(path.Replace('/', '\\'));
            if (e == null && path != null && path.Contains("\\")) e = _zip.GetEntry(path.Replace('\\', '/'));
            return e;
        }

        public IEnumerable<string> EntryNames { get { return _zip.Entries.Select(e => e.FullName); } }

        public string ExtractStepTo(Variant v, string fullPath)
        {
            var data = ReadAsset(v.step);
            // An existing file at fullPath is overwritten.
            File.WriteAllBytes(fullPath, data);
            return fullPath;
        }

        public string ExtractStep(Variant v, string destDir)
        {
            Directory.CreateDirectory(destDir);
            // The output file is named after the model code, whatever the in-package name of the
            // STEP file.
            var fn = v.modelCode + ".step";
            var target = System.IO.Path.Combine(destDir, fn);
            var baseDir = System.IO.Path.GetFullPath(destDir);
            if (!baseDir.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                baseDir += System.IO.Path.DirectorySeparatorChar;
            // The combined path must stay under destDir. A model code such as "..\x" resolves
            // outside it and is refused before anything is written.
            if (!System.IO.Path.GetFullPath(target).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("型号编码不能用作文件名: " + v.modelCode);
            return ExtractStepTo(v, target);
        }

        public void Dispose()
        {
            // The archive is released before the underlying stream, and both fields are nulled so
            // a second Dispose does nothing.
            if (_zip != null) { _zip.Dispose(); _zip = null; }
            if (_stream != null) { _stream.Dispose(); _stream = null; }
        }
    }
}
