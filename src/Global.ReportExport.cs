/*
 * Turns a list of payment records into report files and emails them. generateRdlcReport copies
 * each record into a typed dataset table, picks RDLC layouts from the first record's report type,
 * the last record's transaction type and the first record's merchant ID, and sets visibility
 * parameters. It then passes Export two dictionaries that share extension keys: one maps each key
 * to a LocalReport, the other to a base file name. Export renders each entry to a PDF built from
 * page images or to an Excel file under a dated folder, using CreateStream to collect page streams
 * in the shared renderedReportStreams list, and returns the written paths joined by commas or
 * "error". SendNewMailReport reads SMTP settings from the database and splits recipients into a
 * group matched against CSCEmail and everyone else, sending each group its own message with
 * attachments taken from a comma-separated path list. getMerchantBranchByBranchCode looks up a
 * custom branch name and falls back to the code itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using elriDor.Model;
using System.Windows.Forms;
using System.Data;
using System.Text.RegularExpressions;
using Microsoft.Reporting.WinForms;
using System.IO;
using PdfSharp.Pdf;
using PdfSharp.Drawing;
using PdfSharp;
using System.Net;
using System.Net.Mail;

namespace elriDor
{
    partial class Global
    {
        #region Generate Report 
        /// <summary>
        /// Returns Export's comma-separated file paths, or the literal "error" when any record's
        /// TranDateTime fails the pattern or any step throws. The list must hold at least one
        /// record: an empty list skips the loop, then reading element 0 throws and ends in "error".
        /// withFee reaches every standard layout as the FeeColumnVisibility parameter, as "True" or
        /// "False".
        /// </summary>
        public string generateRdlcReport(List<SOPaymentDetail> SOPaymentDetails, bool withFee)
        {
            // Declared outside the try so that all four viewers exist before any report path is
            // set. The CalreRix pair is only configured and used for the GARVANEX merchant.
            ReportViewer XlsReportViewer = null, PdfReportViewer = null, PdfReportViewerCalreRix = null, XlsReportViewerCalreRix = null;
            try
            {
                string TransactionType = "";
                string filePaths = "";
                XlsReportViewer = new ReportViewer();
                PdfReportViewer = new ReportViewer();
                PdfReportViewerCalreRix = new ReportViewer();
                XlsReportViewerCalreRix = new ReportViewer();
                dsSOPaymentReport DS = new dsSOPaymentReport();
                DataRow newPaymentRow;
                // If serialization throws, the fallback logs only the record count. A null list
                // makes the fallback throw too, and the outer catch then returns "error".
                try { Log("generateRdlcReport", "START", "Payments : " + serializeToJSON(SOPaymentDetails), DateTime.Now); } catch (Exception) { Log("generateRdlcReport", "START", "Couldnt Parse, Payments : " + SOPaymentDetails.Count(), DateTime.Now); }


                // Once one record fails the date pattern, shallBreak stops all later records, and
                // the whole report is abandoned, including rows already added. Each of the three
                // column flags is an OR over the rows: one non-empty value is enough to show the
                // column.
                bool shallBreak = false, merchantUsersColumnVisibility = false, merchantUserTypeColumnVisibility = false, authCodeColumnVisibility = false;
                for (int i = 0; i < SOPaymentDetails.Count; i++)
                {
                    if (!shallBreak)
                    {
                        // Overwritten on every matched row, so after the loop it holds the last
                        // row's type. The layout choice further down uses this value, while
                        // ReportType and MerchantID come from row 0.
                        TransactionType = SOPaymentDetails[i].type;
                        newPaymentRow = DS.Tables["SOPaymentDetails"].NewRow();
                        // Match is not anchored, so the slash-separated date and hh:mm time may
                        // appear anywhere in the string. TranDate and TranTime are then the first
                        // two space-separated tokens of the trimmed value, which are the date and
                        // time only when the string starts with them.
                        Regex r = new Regex(@"[0-9]{4}[/][0-9][0-9][/][0-9][0-9] [0-2][0-9]:[0-5][0-9]", RegexOptions.IgnoreCase);
                        Match m = r.Match(SOPaymentDetails[i].TranDateTime);
                        string[] TransactionDate = m.Success ? SOPaymentDetails[i].TranDateTime.Trim().Split(' ') : null;
                        if (m.Success)
                        {
                            newPaymentRow["TranDate"] = TransactionDate[0];
                            newPaymentRow["TranTime"] = TransactionDate[1];

                            newPaymentRow["DateTime"] = SOPaymentDetails[i].DateTime;
                            newPaymentRow["SOReference"] = SOPaymentDetails[i].SOReference;
                            // Formatting with "#0.00##" and parsing back rounds to at most four
                            // decimals and keeps at least two. For example, 12.345678 becomes
                            // 12.3457 and 5 becomes 5.00. Both steps use the current culture, so
                            // the round trip stays consistent.
                            newPaymentRow["GrossAmount"] = decimal.Parse(SOPaymentDetails[i].GrossAmount.ToString("#0.00##"));
                            // Stored as text with a percent sign, so a value of 2.5 shows as
                            // "2.50%".
                            newPaymentRow["CommissionValue"] = SOPaymentDetails[i].CommissionValue.ToString("#0.00##") + "%";
                            newPaymentRow["NetAmount"] = decimal.Parse(SOPaymentDetails[i].NetAmount.ToString("#0.00##"));
                            newPaymentRow["MerchantName"] = SOPaymentDetails[i].MerchantName;
                            newPaymentRow["MerchantID"] = SOPaymentDetails[i].MerchantID;
                            newPaymentRow["TranID"] = SOPaymentDetails[i].TranID;
                            newPaymentRow["TranSimID"] = SOPaymentDetails[i].TranSimID;
                            // Tips, Amount, Fee and Rate arrive as strings. A null or non-numeric
                            // value makes decimal.Parse throw, and the outer catch turns the whole
                            // report into "error".
                            newPaymentRow["Tips"] = decimal.Parse(SOPaymentDetails[i].Tips).ToString("#0.00##");
                            newPaymentRow["Amount"] = decimal.Parse(SOPaymentDetails[i].Amount).ToString("#0.00##");
                            // The file URI form, with backslashes, only loads in the layout
                            // because EnableExternalImages is switched on before rendering.
                            newPaymentRow["ImageURL"] = "file:///" + SOPaymentDetails[i].ImageURL.Replace("/", "\\");
                            newPaymentRow["PaymentMode"] = SOPaymentDetails[i].PaymentMode;
                            newPaymentRow["BeneficiaryIBAN"] = SOPaymentDetails[i].BeneficiaryIBAN;
                            newPaymentRow["BankName"] = SOPaymentDetails[i].BankName;
                            newPaymentRow["BeneficiaryName"] = SOPaymentDetails[i].BeneficiaryName;
                            newPaymentRow["MerchantEmail"] = SOPaymentDetails[i].MerchantEmail;
                            newPaymentRow["NbrOfTransactions"] = SOPaymentDetails[i].NbrOfTransactions;
                            newPaymentRow["Currency"] = SOPaymentDetails[i].Currency;
                            newPaymentRow["Branch"] = SOPaymentDetails[i].Branch;
                            newPaymentRow["MerchantUser"] = SOPaymentDetails[i].MerchantUser;
                            if (!string.IsNullOrEmpty(SOPaymentDetails[i].MerchantUser))
                            {
                                merchantUsersColumnVisibility = true;
                            }
                            newPaymentRow["senderName"] = SOPaymentDetails[i].SenderName;
                            newPaymentRow["senderPhone"] = SOPaymentDetails[i].SenderPhone;
                            newPaymentRow["MerchantUserType"] = SOPaymentDetails[i].MerchantUserType;
                            if (!string.IsNullOrEmpty(SOPaymentDetails[i].MerchantUserType))
                            {
                                merchantUserTypeColumnVisibility = true;
                            }
                            newPaymentRow["AuthenticationCode"] = SOPaymentDetails[i].AuthenticationCode;
                            // Compared after trimming and upper-casing, so " true " also counts. A
                            // null value throws.
                            if (SOPaymentDetails[i].AuthCodeColumnVisibility.Trim().ToUpper().Equals("TRUE"))
                            {
                                authCodeColumnVisibility = true;
                            }
                            // An empty or null commission shows as "0.00" instead of failing in
                            // decimal.Parse.
                            newPaymentRow["commission"] = string.IsNullOrEmpty(SOPaymentDetails[i].commission) ? "0.00" : decimal.Parse(SOPaymentDetails[i].commission).ToString("#0.00##");
                            // Only for Cytenex reports of type WALLETTOUTILITIES, the student's
                            // full name replaces the transfer reason.
                            newPaymentRow["ReasonForTransfer"] = SOPaymentDetails[i].ReportType.ToUpper().Equals("CYTENEXREPORT") && SOPaymentDetails[i].type.ToUpper().Equals("WALLETTOUTILITIES") ? SOPaymentDetails[i].CytenexStudentFullName : SOPaymentDetails[i].ReasonForTransfer;
                            newPaymentRow["ReferenceNo"] = SOPaymentDetails[i].ReferenceNo;
                            newPaymentRow["ReceiverName"] = SOPaymentDetails[i].ReceiverName;
                            newPaymentRow["PAClass"] = SOPaymentDetails[i].PAClass;
                            newPaymentRow["PAEvent"] = SOPaymentDetails[i].PAEvent;
                            newPaymentRow["PAStudentFLName"] = SOPaymentDetails[i].PAStudentFLName;                      
                            newPaymentRow["ALDENORStudentName"] = SOPaymentDetails[i].ALDENORStudentName;
                            newPaymentRow["GTCACCAPaper"] = SOPaymentDetails[i].GTCACCAPaper;
                            newPaymentRow["PAQuantity"] = SOPaymentDetails[i].PAQuantity;
                            newPaymentRow["Fee"] = decimal.Parse(SOPaymentDetails[i].Fee).ToString("#0.00##");
                            newPaymentRow["Rate"] = decimal.Parse(SOPaymentDetails[i].Rate).ToString("#0.00##") + "%";
                            // For GULTOMERCHANT the first name comes from SenderName; every other
                            // type uses CustomerName. Both forms join the surname with a single
                            // space.
                            newPaymentRow["CustomerName"] = SOPaymentDetails[i].type.ToUpper().Equals("GULTOMERCHANT") ? SOPaymentDetails[i].SenderName + " " + SOPaymentDetails[i].CustomerSurname : SOPaymentDetails[i].CustomerName + " " + SOPaymentDetails[i].CustomerSurname;
                            newPaymentRow["CustomerID"] = SOPaymentDetails[i].CustomerID;
                            // A type not named in this chain gets an empty PaymentType. The last
                            // three cases prefix the text with CytenexPaymentReason.
                            newPaymentRow["PaymentType"] = SOPaymentDetails[i].type.ToUpper().Equals("GULTOMERCHANT") ? "Tuition fee payment (Bank Trsf)"
                            : SOPaymentDetails[i].type.ToUpper().Equals("PHONETOMERCHANTREQUEST") ? "Tuition fee payment(non ixriRio User who enrolled)"
                            : SOPaymentDetails[i].type.ToUpper().Equals("WALLETTOMERCHANTREQUEST") ? "Tuition fee payment(ixriRio User)"
                            : SOPaymentDetails[i].type.ToUpper().Equals("WALLETTOUTILITIES") ? SOPaymentDetails[i].CytenexPaymentReason + " Payment (Utilities and Services)"
                            : SOPaymentDetails[i].type.ToUpper().Equals("WALLETTOMERCHANTPUSH") ? SOPaymentDetails[i].CytenexPaymentReason + " POS Payment"
                            : SOPaymentDetails[i].type.ToUpper().Equals("WALLETTOMERCHANTPULL") ? SOPaymentDetails[i].CytenexPaymentReason + " Remote Payment" : "";
                            newPaymentRow["RALVORIASchool"] = SOPaymentDetails[i].RALVORIASchool;
                            newPaymentRow["RALVORIAStudentName"] = SOPaymentDetails[i].RALVORIAStudentName;
                            newPaymentRow["RALVORIAAccountCode"] = SOPaymentDetails[i].RALVORIAAccountCode;
                            newPaymentRow["CytenexGuardianFullName"] = SOPaymentDetails[i].CytenexGuardianFullName;
                            DS.Tables["SOPaymentDetails"].Rows.Add(newPaymentRow);
                        }
                        else
                        {
                            shallBreak = true;
                        }
                    }
                }
                if (!shallBreak)
                {
                    // Layouts are chosen in this order: the first record's ReportType, then the
                    // last record's transaction type, then the first record's MerchantID. Each
                    // branch sets one Excel layout and one PDF layout.
                    if (SOPaymentDetails[0].ReportType.ToUpper().Equals("PAREPORT"))
                    {
                        XlsReportViewer.LocalReport.ReportPath = Application.StartupPath + "\\SOPaymentReport-ParentsAss.rdlc";
                        PdfReportViewer.LocalReport.ReportPath = Application.StartupPath + "\\SOPaymentReportPDF-ParentsAss.rdlc";
                    }
                    else if (SOPaymentDetails[0].ReportType.ToUpper().Equals("CYTENEXREPORT"))
                    {
                        XlsReportViewer.LocalReport.ReportPath = Application.StartupPath + "\\SOPaymentReport-Cytenex.rdlc";
                        PdfReportViewer.LocalReport.ReportPath = Application.StartupPath + "\\SOPaymentReportPDF-Cytenex.rdlc";
                    }
                    else if (SOPaymentDetails[0].ReportType.ToUpper().Equals("REDNETREPORT"))
                    {
                        XlsReportViewer.LocalReport.ReportPath = Application.StartupPath + "\\SOPaymentReport-Brinelin.rdlc";
                        PdfReportViewer.LocalReport.ReportPath = Application.StartupPath + "\\SOPaymentReportPDF-Brinelin.rdlc";
                    }
                    else if (SOPaymentDetails[0].ReportType.ToUpper().Equals("GTCREPORT"))
                    {
                        XlsReportViewer.LocalReport.ReportPath = Application.StartupPath + "\\SOPaymentReport-ALDENOR.rdlc";
                        PdfReportViewer.LocalReport.ReportPath = Application.StartupPath + "\\SOPaymentReportPDF-ALDENOR.rdlc";
                    }
                    else if (SOPaymentDetails[0].ReportType.ToUpper().Equals("GCSREPORT"))
                    {
                        XlsReportViewer.LocalReport.ReportPath = Application.StartupPath + "\\SOPaymentReport-RALVORIA.rdlc";
                        PdfReportViewer.LocalReport.ReportPath = Application.StartupPath + "\\SOPaymentReportPDF-RALVORIA.rdlc";
                    }
                    else
                    {
                        // TransactionType is trimmed and upper-cased only here, while the
                        // ReportType tests above do not trim.
                        if (TransactionType.ToUpper().Trim() == "WALLETTOUTILITIES")
                        {
                            XlsReportViewer.LocalReport.ReportPath = Application.StartupPath + "\\SOPaymentReport-Utilities.rdlc";
                            PdfReportViewer.LocalReport.ReportPath = Application.StartupPath + "\\SOPaymentReportPDF-Utilities.rdlc";
                        }
                        else if (TransactionType.ToUpper().Trim() == "WALLETTOVELTAVEL")
                        {
                            XlsReportViewer.LocalReport.ReportPath = Application.StartupPath + "\\SOPaymentReport-Veltavel.rdlc";
                            PdfReportViewer.LocalReport.ReportPath = Application.StartupPath + "\\SOPaymentReportPDF-Veltavel.rdlc";
                        }
                        else 
                        {
                            // Only the GARVANEX merchant also gets the two CalreRix layouts. Every
                            // other merchant falls through to the standard pair.
                            if (SOPaymentDetails[0].MerchantID.Trim().Equals(this.CSCMerchantID))
                            {
                                XlsReportViewer.LocalReport.ReportPath = Application.StartupPath + "\\SOPaymentReport.rdlc";
                                PdfReportViewer.LocalReport.ReportPath = Application.StartupPath + "\\SOPaymentReportPDF.rdlc";
                                PdfReportViewerCalreRix.LocalReport.ReportPath = Application.StartupPath + "\\SOPaymentReport - CalreRix.rdlc";
                                XlsReportViewerCalreRix.LocalReport.ReportPath = Application.StartupPath + "\\SOPaymentReportPDF - CalreRix.rdlc";
                            }
                            else
                            {
                                XlsReportViewer.LocalReport.ReportPath = Application.StartupPath + "\\SOPaymentReport.rdlc";
                                PdfReportViewer.LocalReport.ReportPath = Application.StartupPath + "\\SOPaymentReportPDF.rdlc";
                            }


                        }
                    }
                    // Clearing first means the named data source "dtSOPaymentDetails" is attached
                    // only once to each viewer.
                    XlsReportViewer.LocalReport.DataSources.Clear();
                    PdfReportViewer.LocalReport.DataSources.Clear();
                    XlsReportViewer.LocalReport.EnableExternalImages = true;
                    PdfReportViewer.LocalReport.EnableExternalImages = true;
                    bool billNoColumnVisibility = false;
                    // The array starts with only FeeColumnVisibility. Array.Resize keeps element 0
                    // and adds slots, and at most one of the two path checks below can match. Each
                    // parameter set fits the parameters its layout uses, because
                    // LocalReport.SetParameters throws on a name the layout does not declare.
                    ReportParameter[] param = new ReportParameter[1];
                    param[0] = new ReportParameter("FeeColumnVisibility", withFee.ToString());

                    // Both the GARVANEX branch and the default branch set this standard pair, so
                    // both get the four parameters.
                    if (XlsReportViewer.LocalReport.ReportPath.Equals(Application.StartupPath + "\\SOPaymentReport.rdlc")
                        && PdfReportViewer.LocalReport.ReportPath.Equals(Application.StartupPath + "\\SOPaymentReportPDF.rdlc"))
                    {
                        Array.Resize(ref param, 4);
                        param[1] = new ReportParameter("MerchantUserColumnVisibility", merchantUsersColumnVisibility.ToString());
                        param[2] = new ReportParameter("MerchantUserTypeColumnVisibility", merchantUserTypeColumnVisibility.ToString());
                        param[3] = new ReportParameter("AuthenticationCodeColumnVisibilty", authCodeColumnVisibility.ToString());
                    }

                    if (XlsReportViewer.LocalReport.ReportPath.Equals(Application.StartupPath + "\\SOPaymentReport-Utilities.rdlc")
                     && PdfReportViewer.LocalReport.ReportPath.Equals(Application.StartupPath + "\\SOPaymentReportPDF-Utilities.rdlc"))
                    {
                        // Whether the bill number column shows depends only on the first record's
                        // ReasonForTransfer.
                        billNoColumnVisibility = !string.IsNullOrEmpty(SOPaymentDetails[0].ReasonForTransfer);
                        Array.Resize(ref param, 2);
                        param[1] = new ReportParameter("BillNoColumnVisibility", billNoColumnVisibility.ToString());
                    }

                    // This one data source, backed by the filled table, is shared by every viewer,
                    // including the CalreRix pair.
                    ReportDataSource dataSource = new ReportDataSource("dtSOPaymentDetails", DS.Tables["SOPaymentDetails"]);

                    XlsReportViewer.LocalReport.DataSources.Add(dataSource);
                    XlsReportViewer.LocalReport.SetParameters(param);
                    XlsReportViewer.LocalReport.Refresh();

                    PdfReportViewer.LocalReport.DataSources.Add(dataSource);
                    PdfReportViewer.LocalReport.SetParameters(param);
                    PdfReportViewer.LocalReport.Refresh();

                    // A timestamp to the millisecond, shared by all outputs of this call. Export
                    // appends a counter so that files with the same base name do not collide.
                    string fileName = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                    Dictionary<string, string> reportDetails = new Dictionary<string, string>();
                    Dictionary<string, LocalReport> reports = new Dictionary<string, LocalReport>();

                    // Export numbers files in the order it enumerates this dictionary. With
                    // entries added in this order, the PDF gets suffix _0, the Excel file _1, and
                    // the CalreRix entries _2 and _3. SendNewMailReport's skip of the first two
                    // attachments relies on that order.
                    reportDetails.Add(".pdf", SOPaymentDetails[0].MerchantID + "_" + fileName);
                    reportDetails.Add(".xls", SOPaymentDetails[0].MerchantID + "_" + fileName);

                    // Export looks up reports[key] for every key in reportDetails, so both
                    // dictionaries must hold the same keys. A missing key throws, and Export
                    // returns "error".
                    reports.Add(".pdf", PdfReportViewer.LocalReport);
                    reports.Add(".xls", XlsReportViewer.LocalReport);

                    // The CalreRix reports reuse the same data source. They get no
                    // FeeColumnVisibility parameter, only the two merchant user flags.
                    if (SOPaymentDetails[0].MerchantID.Trim().Equals(this.CSCMerchantID))
                    {
                        PdfReportViewerCalreRix.LocalReport.DataSources.Clear();
                        XlsReportViewerCalreRix.LocalReport.DataSources.Clear();
                        PdfReportViewerCalreRix.LocalReport.EnableExternalImages = true;
                        XlsReportViewerCalreRix.LocalReport.EnableExternalImages = true;
                        PdfReportViewerCalreRix.LocalReport.DataSources.Add(dataSource);
                        PdfReportViewerCalreRix.LocalReport.Refresh();
                        XlsReportViewerCalreRix.LocalReport.DataSources.Add(dataSource);
                        XlsReportViewerCalreRix.LocalReport.Refresh();

                        if (PdfReportViewerCalreRix.LocalReport.ReportPath.Equals(Application.StartupPath + "\\SOPaymentReport - CalreRix.rdlc")
                             && XlsReportViewerCalreRix.LocalReport.ReportPath.Equals(Application.StartupPath + "\\SOPaymentReportPDF - CalreRix.rdlc"))
                        {
                            ReportParameter[] calreRixParam = new ReportParameter[2];
                            calreRixParam[0] = new ReportParameter("MerchantUserColumnVisibility", merchantUsersColumnVisibility.ToString());
                            calreRixParam[1] = new ReportParameter("MerchantUserTypeColumnVisibility", merchantUserTypeColumnVisibility.ToString());
                            PdfReportViewerCalreRix.LocalReport.SetParameters(calreRixParam);
                            XlsReportViewerCalreRix.LocalReport.SetParameters(calreRixParam);
                        }

                        // The keys ".pdfCalreRix" and ".xlsCalreRix" tell Export to render again,
                        // and Export maps these keys back to the .pdf and .xls extensions.
                        reportDetails.Add(".pdfCalreRix", SOPaymentDetails[0].MerchantID + "_" + fileName);
                        reportDetails.Add(".xlsCalreRix", SOPaymentDetails[0].MerchantID + "_" + fileName);

                        reports.Add(".pdfCalreRix", XlsReportViewerCalreRix.LocalReport);
                        reports.Add(".xlsCalreRix", PdfReportViewerCalreRix.LocalReport);

                    }

                    // Export's result is passed through unchanged, whether it is a path list or
                    // "error".
                    filePaths = this.Export(reports, reportDetails);
                    Log("generateRdlcReport", "END", "Reports generated on " + filePaths, DateTime.Now);
                }
                else
                {
                    Log("generateRdlcReport", "ERROR", "Mismatched Regex TranDateTime", DateTime.Now);
                    return "error";
                }

                return filePaths;
            }
            catch (Exception e)
            {
                // Every failure gives the same "error" string; only the log line holds the
                // exception message.
                Log("generateRdlcReport", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return "error";
            }
        }
        #endregion
        #region Export Rdlc Report to PDF & EXCEL & CREATE THE FOLDER IF NOT EXISTS
        /// <summary>
        /// For each detail entry, Export renders the matching LocalReport and writes the file under
        /// SOReports/yyyy/MM/dd below the executable's directory. It returns all written paths
        /// joined by commas. On an exception it returns "error", and files already written stay on
        /// disk.
        /// </summary>
        private string Export(Dictionary<string, LocalReport> reports, Dictionary<string, string> reportDetails)
        {
            try
            {
                string filePaths = "";
                string pathName = "";
                int counter = 0;
                Log("Export", "START", "Report Details :  " + serializeToJSON(reportDetails), DateTime.Now);
                foreach (KeyValuePair<string, string> reportDetail in reportDetails)
                {
                    // CreateStream appends every page stream to this shared field, so the list is
                    // reset per entry. Without the reset, a second PDF would also contain the
                    // pages of the first.
                    renderedReportStreams = new List<Stream>();

                    PdfDocument pdf = new PdfDocument();
                    byte[] bytes = new byte[0];

                    if (reportDetail.Key.Equals(".pdf") || reportDetail.Key.Equals(".pdfCalreRix"))
                    {
                        // Renders JPEG page images on a 29.7 cm by 21 cm page with 1 cm side
                        // margins and no top or bottom margin. The images are later placed on PDF
                        // pages.
                        string deviceInfo = "<DeviceInfo>"
                            + "  <OutputFormat>JPEG</OutputFormat>"
                            + "  <PageWidth>29.7cm</PageWidth>"
                            + "  <PageHeight>21cm</PageHeight>"
                            + "  <MarginTop>0cm</MarginTop>"
                            + "  <MarginLeft>1cm</MarginLeft>"
                            + "  <MarginRight>1cm</MarginRight>"
                            + "  <MarginBottom>0cm</MarginBottom>"
                            + "</DeviceInfo>";


                        Warning[] warnings;
                        // The image renderer calls CreateStream once per page and writes that page
                        // into the stream it returns. After Render, renderedReportStreams holds
                        // one stream per page in page order.
                        reports[reportDetail.Key].Render("Image", deviceInfo, CreateStream, out warnings);

                        foreach (Stream stream in renderedReportStreams)
                        {
                            // Each stream is rewound because the renderer leaves it positioned at
                            // its end, and XImage.FromStream reads from the current position.
                            stream.Position = 0;

                            PdfPage pdfPage = new PdfPage();
                            pdfPage.Width = XUnit.FromCentimeter(21);//21
                            pdfPage.Height = XUnit.FromCentimeter(29.7);//29.7
                            pdfPage.Orientation = PageOrientation.Landscape;
                            pdf.Pages.Add(pdfPage);

                            XImage image = XImage.FromStream(stream);
                            // Each image is drawn at the top-left corner of the page just added,
                            // at the image's own size.
                            XGraphics graphics = XGraphics.FromPdfPage(pdf.Pages[pdf.PageCount - 1]);
                            graphics.DrawImage(image, 0, 0);

                            reportCurrentPageIndex++;
                        }

                    }
                    else if (reportDetail.Key.Equals(".xls") || reportDetail.Key.Equals(".xlsCalreRix")) /* CREATE an XLS  */
                    {                       
                        RenderingExtension xlsRenderingExtension = null;
                        // Both keys take the rendering extension at index 1 of the list; if the
                        // list holds fewer than two, this throws and Export returns "error". The
                        // Render call names the "Excel" format directly, so the extension object
                        // only decides whether Render runs. If Render does not run, bytes stays
                        // empty and an empty file is written.
                        RenderingExtension[] renderingExtensions = reports[reportDetail.Key].ListRenderingExtensions();
                        switch (reportDetail.Key)
                        {
                            case ".xls":
                            case ".xlsCalreRix":
                                xlsRenderingExtension = renderingExtensions[1];
                                break;
                        }

                        if (xlsRenderingExtension != null)
                        {
                            Warning[] warnings;
                            string[] streamids;
                            string mimeType, encoding, extension;
                            bytes = reports[reportDetail.Key].Render("Excel", null, out mimeType, out encoding, out extension, out streamids, out warnings);
                        }
                    }
                    // Directory.CreateDirectory creates every missing level of the year, month and
                    // day path and does nothing if it already exists.
                    string executePath = Path.GetDirectoryName(Application.ExecutablePath);
                    string currDay = executePath + @"/SOReports/" + DateTime.Now.ToString("yyyy")
                                    + @"/" + DateTime.Now.ToString("MM") + @"/" + DateTime.Now.ToString("dd");
                    Directory.CreateDirectory(currDay);
                    // pathName collects every path with a trailing comma, while filePaths holds
                    // only the current path, which is used for saving below. The CalreRix keys map
                    // back to real extensions. For example, base "123_ts" with counter 2 and key
                    // ".pdfCalreRix" gives ".../123_ts_2.pdf".
                    pathName += currDay + @"/" + reportDetail.Value + "_" + counter + (reportDetail.Key == ".pdfCalreRix" ? ".pdf" : reportDetail.Key == ".xlsCalreRix" ? ".xls" : reportDetail.Key) + ",";
                    filePaths = currDay + @"/" + reportDetail.Value + "_" + counter + (reportDetail.Key == ".pdfCalreRix" ? ".pdf" : reportDetail.Key == ".xlsCalreRix" ? ".xls" : reportDetail.Key);
                    // All entries share one base name from generateRdlcReport, so this counter is
                    // what keeps their file names distinct.
                    counter++;
                    if (reportDetail.Key.Equals(".pdf") || reportDetail.Key.Equals(".pdfCalreRix"))
                    {
                        pdf.Save(filePaths);
                        pdf.Close();

                    }
                    else if (reportDetail.Key.Equals(".xls") || reportDetail.Key.Equals(".xlsCalreRix"))
                    {

                        // FileMode.Create replaces any existing file with the same name.
                        FileStream fs = new FileStream(filePaths, FileMode.Create);
                        fs.Write(bytes, 0, bytes.Length);
                        fs.Close();

                    }
                }
                // The trailing comma is trimmed, so two files give "a.pdf,b.xls".
                Log("Export", "END", "Exported to  " + pathName.TrimEnd(','), DateTime.Now);
                return pathName.TrimEnd(',');
            }
            catch (Exception e)
            {
                Log("Export", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return "error";
            }
        }
        #endregion
        #region Create Stream For use in The Export Method
        /// <summary>
        /// Matches the report renderer's stream callback. Each call gives a new MemoryStream and
        /// records it in renderedReportStreams, so Export can read the pages after Render returns.
        /// On failure it logs and returns null.
        /// </summary>
        private Stream CreateStream(string name, string fileNameExtension, Encoding encoding, string mimeType, bool willSeek)
        {
            try
            {
                Stream stream = new MemoryStream();
                renderedReportStreams.Add(stream);
                return stream;
            }
            catch (Exception e)
            {
                Log("CreateStream", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return null;
            }
        }
        #endregion
        #region SendNewMailReport
        /// <summary>
        /// Returns true once at least one message has been sent. It returns false when
        /// MAIL_Parameters has no row or when anything throws, even if a message went out before
        /// the exception. to, AttachementPath and AttName are comma-separated lists, and the path
        /// and name lists are read by matching index.
        /// </summary>
        public bool SendNewMailReport(string to, string subject, string body, string AttachementPath = "", string AttName = "", string CC = "")
        {
            // The full body and attachment paths go into the log.
            Log("SendNewMailReport", "START", "to = " + to + ", subject = " + subject + ", Body = " + body + ", AttachementPath = " + AttachementPath + ",AttachementName = " + AttName, DateTime.Now);
            SqlConnection conn = new SqlConnection(conString);
            bool send = false;
            try
            {
                string fromEmail = "";
                string SMTP_IP = "";
                int SMTP_Port = 0;
                string fromPass = "";
                // Only the first settings row is used.
                string sql = @"select top 1 SMTP_IP, SMTP_Port, MAIL_FROM from MAIL_Parameters";
                SqlCommand cmd = new SqlCommand(sql, conn);
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                if (isTrace)
                {
                    Log("SendNewMailReport", "DBConnection", "Opened", DateTime.Now);
                       conn.Open();
                }
                else
                {
                    conn.Open();
                }
                SqlDataReader dr = cmd.ExecuteReader();
                if (dr.HasRows)
                {
                    if (dr.Read())
                    {
                        SMTP_IP = dr["SMTP_IP"].ToString();
                        fromEmail = dr["MAIL_FROM"].ToString();
                        // A non-numeric port throws here, so the method returns false before any
                        // mail is built.
                        SMTP_Port = int.Parse(dr["SMTP_Port"].ToString());
                        fromPass = "<SMTP_PASSWORD>";
                        // The connection is closed before any SMTP work, so it is not held open
                        // while messages are sent. The finally block closes it on the paths that
                        // fail before this point.
                        conn.Close();
                        // SecurityProtocol is a process-wide static setting, so this also applies
                        // to other ServicePointManager connections in the same process.
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                        // StringSplitOptions.None keeps empty entries. An empty entry, such as one
                        // from a trailing comma, counts as contained in any string, so it lands in
                        // the GARVANEX group.
                        string[] receives = to.Split(new string[] { "," }, StringSplitOptions.None);
                        MailMessage mail = new MailMessage();
                        string GARVANEXReceiver = "", DefaultReceiver = "";
                        for (int i = 0; i < receives.Count(); i++)
                        {
                            // This is a substring test: an address matches if it appears anywhere
                            // inside CSCEmail. Matching addresses are grouped into one
                            // message and all others into a second.
                            if (CSCEmail.ToUpper().Trim().Contains(receives[i].ToUpper().Trim()))
                            {
                                GARVANEXReceiver = GARVANEXReceiver + receives[i] + ",";
                            }
                            else
                            {
                                DefaultReceiver = DefaultReceiver + receives[i] + ",";
                            }
                        }
                        // Removes the trailing commas added by the loop, so each group is a
                        // comma-separated address list that MailMessage accepts as its To value.
                        GARVANEXReceiver = GARVANEXReceiver.TrimEnd(',');
                        DefaultReceiver = DefaultReceiver.TrimEnd(',');
                        // The GARVANEX group is processed first, then the default group, and an
                        // empty group is skipped. Each group that remains gets its own message,
                        // SMTP client and attachment set.
                        List<string> allToReceivers = new List<string> { GARVANEXReceiver, DefaultReceiver };
                        for (int i = 0; i < allToReceivers.Count(); i++)
                        {
                            if (!string.IsNullOrEmpty(allToReceivers[i]))
                            {
                                mail = new MailMessage(fromEmail, allToReceivers[i], subject, body);
                                if (!string.IsNullOrEmpty(CC))
                                {
                                    // CC is parsed as a single address.
                                    MailAddress copy = new MailAddress(CC);
                                    mail.CC.Add(copy);
                                }


                                // This is an exact match, unlike the grouping above. The GARVANEX
                                // attachment set is used only when that group equals CSCEmail
                                // in full; otherwise the group gets every attachment.
                                if (CSCEmail.ToUpper().Trim().Equals(allToReceivers[i].ToUpper().Trim()))
                                {
                                    FileStream fileStreamGARVANEX = null;
                                    if (!string.IsNullOrEmpty(AttachementPath))
                                    {
                                        string[] attachements = AttachementPath.Split(new string[] { "," }, StringSplitOptions.None);
                                        // The names are split in the same way and read at the same
                                        // index as the paths. A name list shorter than the path
                                        // list throws, and the method returns false.
                                        string[] attachementNames = AttName.Split(new string[] { "," }, StringSplitOptions.None);

                                        // Attachments are taken from index 2 onward. With the four
                                        // files Export writes for GARVANEX, in pdf, xls,
                                        // pdfCalreRix, xlsCalreRix order, that is the CalreRix pair.
                                        for (int j = 2; j < attachements.Count(); j++)
                                        {
                                            fileStreamGARVANEX = File.OpenRead(attachements[j]);
                                            Attachment attach = new Attachment(fileStreamGARVANEX, attachementNames[j]);
                                            mail.Attachments.Add(attach);
                                        }
                                    }
                                }
                                else
                                {
                                    FileStream fileStream = null;
                                    if (!string.IsNullOrEmpty(AttachementPath))
                                    {
                                        string[] attachements = AttachementPath.Split(new string[] { "," }, StringSplitOptions.None);
                                        string[] attachementNames = AttName.Split(new string[] { "," }, StringSplitOptions.None);

                                        // The default group gets every path in the list, each
                                        // under the name at the same index.
                                        for (int j = 0; j < attachements.Count(); j++)
                                        {
                                            fileStream = File.OpenRead(attachements[j]);
                                            Attachment attach = new Attachment(fileStream, attachementNames[j]);
                                            mail.Attachments.Add(attach);
                                        }
                                    }
                                }

                                // A new client is created per group and always uses SSL. It logs
                                // in with the MAIL_FROM address and fromPass.
                                SmtpClient smtp = new SmtpClient(SMTP_IP, SMTP_Port);

                                smtp.Credentials = new NetworkCredential(fromEmail, fromPass);
                                smtp.EnableSsl = true;
                                try
                                {
                                    smtp.Send(mail);
                                }
                                finally
                                {
                                    // The attachments' file streams are closed one by one, since
                                    // disposing the message does not close them on every runtime.
                                    foreach (Attachment attach in mail.Attachments)
                                    {
                                        attach.ContentStream.Close();
                                    }
                                    mail.Dispose();
                                }
                                // Set after each successful Send. A later exception still makes
                                // the catch return false.
                                send = true;
                            }
                        }
                    }
                }
                else
                {
                    send = false;
                }
                Log("SendNewMailReport", "END", "Returned  : " + send.ToString(), DateTime.Now);
                return send;
            }
            catch (Exception e)
            {
                Log("SendNewMailReport", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return false;
            }
            finally
            {
                // Covers the exception paths that occur before the explicit close at the top of
                // the read branch.
                if (conn != null) { if (conn.State == ConnectionState.Open) { conn.Close(); } }
            }
        }
        #endregion
        /// <summary>
        /// Returns whether item equals any element of items under the default equality comparer.
        /// Called with no extra arguments, items is an empty array and the result is false. Only a
        /// literal null array throws.
        /// </summary>
        public bool In<T>(T item, params T[] items)
        {
            if (items == null)
                throw new ArgumentNullException("items");

            return items.Contains(item);
        }
        #region Get Custom Merchant Branch Name by BranchCode
        /// <summary>
        /// Returns the custom BranchName stored for this merchant and code. With no matching row,
        /// or on any exception, it returns BranchCode unchanged; a DBNull name gives an empty
        /// string. Only the first matching row is read.
        /// </summary>
        public string getMerchantBranchByBranchCode(int MerchantID, string BranchCode)
        {
            SqlCommand command = null;
            SqlConnection connection = null;
            SqlDataReader dr = null;
            string BranchName = BranchCode;
            try
            {
                Log("getMerchantBranchByBranchCode", "START", "MerchantID : " + MerchantID + ", BranchCode : " + BranchCode, DateTime.Now);
                connection = new SqlConnection(conString);
                command = new SqlCommand();
                command.Connection = connection;
                if (connection != null) { if (connection.State == ConnectionState.Open) { connection.Close(); } }
                if (isTrace)
                {
                    Log("getMerchantBranchByBranchCode", "DBConnection", "Opened", DateTime.Now);
                       connection.Open();
                }
                else
                {
                    connection.Open();
                }
                command.CommandText = "select BranchName"
                                        + " from Merchant_CustomBranch"
                                        + " where MerchantID =@MerchantID and BranchCode=@BranchCode";
                command.Parameters.Clear();
                // The named parameters bind by name, so the order in which they are added does not
                // matter.
                command.Parameters.AddWithValue("@BranchCode", BranchCode);
                command.Parameters.AddWithValue("@MerchantID", MerchantID);
                dr = command.ExecuteReader();
                if (dr.HasRows)
                {
                    dr.Read();
                    // A stored NULL gives an empty string, not the branch code fallback.
                    BranchName = dr["BranchName"] == System.DBNull.Value ? "" : dr["BranchName"].ToString();
                }
                // Closed here on success. The finally block repeats the close for the exception
                // path.
                connection.Close();
                if (isTrace)
                {
                    Log("getMerchantBranchByBranchCode", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getMerchantBranchByBranchCode", "END", "Returned BranchName : " + BranchName, DateTime.Now);
                return BranchName;
            }
            catch (Exception e)
            {
                Log("getMerchantBranchByBranchCode", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return BranchName;
            }
            finally
            {
                if (connection != null) { if (connection.State == ConnectionState.Open) { connection.Close(); } }
            }
        }
        #endregion
    }
}
