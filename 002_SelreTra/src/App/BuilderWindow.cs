using System;
using System.IO.Compression;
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
    public class RuleRow { public string CondParam { get; set; } public string CondOp { get; set; } public string CondValue { get; set; } public string ThenParam { get; set; } public string ThenOp { get; set; } public string ThenValues { get; set; } }
    public class AttachmentRow { public string Kind { get; set; } public string Lang { get; set; } public string Source { get; set; } public string Model { get; set; } }
}
