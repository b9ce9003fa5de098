// Stand-in for the ReportViewer control's local report renderer (Microsoft.Reporting.WinForms),
// which is not served for this platform. It reads the RDLC layout at ReportPath, refuses a
// parameter that the layout does not declare, and renders the layout's tables: "Image" as one JPEG
// a page at the deviceInfo's page size, "Excel" as a SpreadsheetML sheet. Each table's first row
// gives the headers and its second row, evaluated for each data row, the values
// (=Fields!Name.Value expressions or plain text); a column whose Hidden expression holds is left out.
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Microsoft.Reporting.WinForms
{
    public delegate Stream CreateStreamCallback(string name, string extension, Encoding encoding, string mimeType, bool willSeek);

    public class ReportViewer
    {
        public LocalReport LocalReport { get; } = new LocalReport();
    }

    public class ReportParameter
    {
        public ReportParameter(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public string Value { get; }
    }

    public class ReportDataSource
    {
        public ReportDataSource(string name, DataTable value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public DataTable Value { get; }
    }

    public class Warning
    {
    }

    public class RenderingExtension
    {
        internal RenderingExtension(string name) { Name = name; }

        public string Name { get; }
    }

    public abstract class Report
    {
        public string ReportPath { get; set; }
        /// <summary>
        /// This stub draws no images and never reads this setting; in the library it decides
        /// whether a layout may load external images.
        /// </summary>
        public bool EnableExternalImages { get; set; }

        public RenderingExtension[] ListRenderingExtensions()
        {
            return new[] { new RenderingExtension("PDF"), new RenderingExtension("Excel"), new RenderingExtension("IMAGE") };
        }
    }

    public class LocalReport : Report
    {
        private static readonly XNamespace rdl = "http://schemas.microsoft.com/sqlserver/reporting/2008/01/reportdefinition";
        private readonly Dictionary<string, string> parameters = new Dictionary<string, string>();

        public IList<ReportDataSource> DataSources { get; } = new List<ReportDataSource>();

        public void SetParameters(IEnumerable<ReportParameter> reportParameters)
        {
            List<string> declared = layout().Descendants(rdl + "ReportParameter").Select(p => (string)p.Attribute("Name")).ToList();
            foreach (ReportParameter parameter in reportParameters)
            {
                if (!declared.Contains(parameter.Name))
                {
                    throw new ArgumentException("An attempt was made to set a report parameter '" + parameter.Name + "' that is not defined in this report.");
                }
                parameters[parameter.Name] = parameter.Value;
            }
        }

        public void Refresh()
        {
        }

        /// <summary>
        /// This stub ignores the format argument and always draws JPEG pages, while the library
        /// renders in the format asked for.
        /// </summary>
        public void Render(string format, string deviceInfo, CreateStreamCallback createStream, out Warning[] warnings)
        {
            warnings = new Warning[0];
            XElement device = XElement.Parse(deviceInfo);
            int width = pixels((string)device.Element("PageWidth")), height = pixels((string)device.Element("PageHeight"));
            int margin = pixels((string)device.Element("MarginLeft")), lineHeight = 16;
            List<string[]> lines = new List<string[]>();
            foreach (List<string[]> table in tables())
            {
                lines.AddRange(table);
                lines.Add(new string[0]);
            }
            int linesPerPage = (height - 2 * lineHeight) / lineHeight, page = 0;
            do
            {
                using (Bitmap bitmap = new Bitmap(width, height))
                using (Graphics graphics = Graphics.FromImage(bitmap))
                using (Font font = new Font(FontFamily.GenericSansSerif, 8))
                {
                    graphics.Clear(Color.White);
                    List<string[]> pageLines = lines.Skip(page * linesPerPage).Take(linesPerPage).ToList();
                    for (int i = 0; i < pageLines.Count; i++)
                    {
                        float cellWidth = (width - 2f * margin) / Math.Max(1, pageLines[i].Length);
                        for (int j = 0; j < pageLines[i].Length; j++)
                        {
                            graphics.DrawString(pageLines[i][j], font, Brushes.Black, new RectangleF(margin + j * cellWidth, lineHeight * (i + 1), cellWidth, lineHeight));
                        }
                    }
                    bitmap.Save(createStream("page" + page, "jpeg", null, "image/jpeg", true), ImageFormat.Jpeg);
                }
                page++;
            }
            while (page * linesPerPage < lines.Count);
        }

        /// <summary>
        /// This stub ignores the format and always returns a SpreadsheetML workbook typed
        /// application/vnd.ms-excel, while the library returns bytes in the named format, such as
        /// PDF.
        /// </summary>
        public byte[] Render(string format, string deviceInfo, out string mimeType, out string encoding, out string fileNameExtension, out string[] streams, out Warning[] warnings)
        {
            mimeType = "application/vnd.ms-excel";
            encoding = "utf-8";
            fileNameExtension = "xls";
            streams = new string[0];
            warnings = new Warning[0];
            StringBuilder sheet = new StringBuilder("<?xml version=\"1.0\"?><Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\" xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\"><Worksheet ss:Name=\"Report\"><Table>");
            foreach (string[] row in tables().SelectMany(t => t))
            {
                sheet.Append("<Row>").Append(string.Concat(row.Select(v => "<Cell><Data ss:Type=\"String\">" + SecurityElement.Escape(v) + "</Data></Cell>"))).Append("</Row>");
            }
            return Encoding.UTF8.GetBytes(sheet.Append("</Table></Worksheet></Workbook>").ToString());
        }

        private XDocument layout()
        {
            return XDocument.Load(ReportPath.Replace('\\', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Each table of the layout as its header row followed by one row per data row.
        /// </summary>
        private IEnumerable<List<string[]>> tables()
        {
            foreach (XElement tablix in layout().Descendants(rdl + "Tablix"))
            {
                List<bool> shown = tablix.Element(rdl + "TablixColumnHierarchy").Descendants(rdl + "TablixMember")
                    .Select(m => !isHidden((string)m.Descendants(rdl + "Hidden").FirstOrDefault())).ToList();
                List<XElement[]> rows = tablix.Descendants(rdl + "TablixRow").Select(r => r.Descendants(rdl + "Value").Where((v, i) => shown[i]).ToArray()).ToList();
                List<string[]> table = new List<string[]> { rows[0].Select(v => v.Value).ToArray() };
                DataTable data = DataSources.First(d => d.Name == (string)tablix.Element(rdl + "DataSetName")).Value;
                foreach (DataRow dataRow in data.Rows)
                {
                    table.Add(rows[1].Select(v => evaluate(v.Value, dataRow)).ToArray());
                }
                yield return table;
            }
        }

        /// <summary>
        /// A column's Hidden expression, in the one form the layouts use: =Parameters!Name.Value = "Value".
        /// </summary>
        private bool isHidden(string expression)
        {
            Match test = Regex.Match(expression ?? "", @"^=Parameters!(\w+)\.Value\s*=\s*""(\w*)""$");
            return test.Success && parameters.ContainsKey(test.Groups[1].Value) && parameters[test.Groups[1].Value] == test.Groups[2].Value;
        }

        private string evaluate(string expression, DataRow row)
        {
            Match field = Regex.Match(expression, @"^=Fields!(\w+)\.Value$");
            return field.Success ? Convert.ToString(row[field.Groups[1].Value]) : expression;
        }

        /// <summary>
        /// Pages are drawn at 72 dpi, the resolution PDFsharp takes these JPEGs at.
        /// </summary>
        private static int pixels(string centimeters)
        {
            return (int)(double.Parse(centimeters.Replace("cm", ""), System.Globalization.CultureInfo.InvariantCulture) / 2.54 * 72);
        }
    }
}
