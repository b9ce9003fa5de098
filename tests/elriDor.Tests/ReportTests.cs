/*
 * Exercises the standing-order report path of Global against the sample database that the Hosts
 * base class reloads before each test. Most tests first run an SOExecService tick so that standing
 * orders exist, then take an instance with its settings loaded through Loaded and call
 * sendSOReport, customizeData, getSOPaymentDetails or generateRdlcReport directly. Mails are
 * counted before the call and that many are skipped afterwards, so only the files the call itself
 * wrote are inspected. Rendered files are found on disk in a dated SOReports folder beside the
 * executable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using elriDor;
using elriDor.Model;
using Xunit;

/// <summary>
/// The standing-order report: details, logo from Azurite, layouts, PDF and XLS, mail over STARTTLS.
/// </summary>
public class ReportTests : Hosts
{
    /// <summary>
    /// Picks the most recently written file with the given extension from today's folder. The
    /// yyyy/MM/dd format makes each part of the date a nested subfolder. Last() throws when no such
    /// file exists, so call this only after a report has been rendered today.
    /// </summary>
    private static string newest(string extension)
    {
        return new DirectoryInfo(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "SOReports", DateTime.Now.ToString("yyyy/MM/dd")))
            .GetFiles("*" + extension).OrderBy(f => f.LastWriteTime).Last().FullName;
    }

    /// <summary>
    /// The real-time tick runs first so that standing order 1000000201 exists to report on. The
    /// single new mail must carry both attachments, each named order number, then _Report_, then
    /// the merchant name.
    /// </summary>
    [Fact]
    public void SendSOReportMailsThePdfAndXls()
    {
        new SOExecService().tick("false", DateTime.Now);
        Global g = Loaded("false");
        int mails = Mails().Count;

        Assert.Equal("Sent", g.sendSOReport("1000000201", "SOUniqueNumber"));

        string mail = Mails().Skip(mails).Single();
        Assert.Contains("To: wallet@localhost", mail);
        Assert.Contains("1000000201_Report_Wallet Traders.pdf", mail);
        Assert.Contains("1000000201_Report_Wallet Traders.xls", mail);
        string pdf = File.ReadAllText(newest(".pdf"));
        Assert.StartsWith("%PDF", pdf);
        // The [^s] keeps /Pages from satisfying the match, so the PDF must hold at least one real
        // page object.
        Assert.Matches(@"/Type\s*/Page[^s]", pdf);
        string xls = File.ReadAllText(newest(".xls"));
        // The XLS is read as plain text. A string cell must hold the order number, and no Fee
        // column header may appear.
        Assert.Contains("<Data ss:Type=\"String\">1000000201</Data>", xls);
        Assert.DoesNotContain(">Fee<", xls);
        // Sending let go of the attached files.
        File.Open(newest(".xls"), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
    }

    /// <summary>
    /// This merchant's address field holds two comma-separated addresses. The tick falls on the
    /// coming Monday at 17:00, or today when today is Monday; e.g. on a Thursday (4), (1 - 4 + 7) %
    /// 7 = 4 days ahead.
    /// </summary>
    [Fact]
    public void TheCscMerchantsOwnAddressGetsOnlyItsOwnPair()
    {
        Execute("update MERCHANT_MASTER set MerchantEmail = 'csc@localhost,cscaccounts@localhost' where MerchantID = 4");
        new SOExecService().tick("true", DateTime.Today.AddDays(((int)DayOfWeek.Monday - (int)DateTime.Today.DayOfWeek + 7) % 7).AddHours(17));
        Global g = Loaded("true");
        int mails = Mails().Count;

        Assert.Equal("Sent", g.sendSOReport("1000000401", "SOUniqueNumber"));

        // Exactly one mail per address is expected. The first address gets only the ReportCSC
        // pair; the second gets all four files.
        string[] sent = Mails().Skip(mails).ToArray();
        string csc = sent.Single(m => m.Contains("To: csc@localhost"));
        string others = sent.Single(m => m.Contains("To: cscaccounts@localhost"));
        Assert.Contains("1000000401_ReportCSC_CSC Merchant.pdf", csc);
        Assert.Contains("1000000401_ReportCSC_CSC Merchant.xls", csc);
        Assert.DoesNotContain("_Report_CSC Merchant", csc);
        foreach (string name in new[] { "_Report_CSC Merchant.pdf", "_Report_CSC Merchant.xls", "_ReportCSC_CSC Merchant.pdf", "_ReportCSC_CSC Merchant.xls" })
        {
            Assert.Contains(name, others);
        }
    }

    [Fact]
    public void AReportThatCantBeSentGoesToOperations()
    {
        // The merchant's logo is missing from storage too: the report goes without it.
        Execute("update MERCHANT_MASTER set MerchantEmail = 'owner@elsewhere.example', ImageUrl = 'merchantlogos/missing.png' where MerchantID = 2");
        new SOExecService().tick("false", DateTime.Now);
        Global g = Loaded("false");
        int mails = Mails().Count;

        // When the merchant's mail can't go, the call still reports that the report was generated.
        // Operations receives it with IT in copy and a note naming the merchant's own address.
        Assert.Equal("Report Generated but couldnt send it by email", g.sendSOReport("1000000201", "SOUniqueNumber"));

        string mail = Mails().Skip(mails).Single();
        Assert.Contains("To: operations@localhost", mail);
        Assert.Contains("Cc: it@localhost", mail);
        Assert.Contains("Kindly forward attached report(s) to owner@elsewhere.example", mail);
        // An order number with no payment details fails before any report is made and returns its
        // own message.
        Assert.Equal("Couldnt get SOPAymentDetails", g.sendSOReport("0000000000", "SOUniqueNumber"));
    }

    [Fact]
    public void CustomizeDataFillsTheMerchantsFieldsAndSkipsABadOne()
    {
        // The customization row maps each report field to a key inside a detail's AdditionalInfo
        // JSON.
        Execute("insert into Merchant_Customizations (MerchantID, ObjectFormat, SOReportCustomizations) values"
            + " (2, 'JSON', '{\"Branch\":\"shop\",\"PAClass\":\"class\",\"PAEvent\":\"event\",\"PAQuantity\":\"qty\"}')");
        Global g = Loaded("false");
        List<SOPaymentDetail> details = new List<SOPaymentDetail>
        {
            new SOPaymentDetail { MerchantID = "2", type = "WALLETTOUTILITIES", AdditionalInfo = "{\"shop\":\"Limassol\",\"class\":\"5B\",\"event\":\"Trip\"}" },
            new SOPaymentDetail { MerchantID = "2", type = "WALLETTOUTILITIES", AdditionalInfo = "{not json" },
            new SOPaymentDetail { MerchantID = "2", type = "WALLETTOMERCHANTPUSH", AdditionalInfo = "{}" }
        };
        g.customizeData(details, "SO-1");
        // Traced per detail: the first takes every mapped value and defaults the missing qty key
        // to "1". The unparsable second is skipped and left all null. The direct-payment third
        // gets "OTHER" for class and event and "1" for quantity, but no branch.
        Assert.Equal(new[] { "Limassol", null, null }, details.Select(d => d.Branch));
        Assert.Equal(new[] { "5B", null, "OTHER" }, details.Select(d => d.PAClass));
        Assert.Equal(new[] { "Trip", null, "OTHER" }, details.Select(d => d.PAEvent));
        Assert.Equal(new[] { "1", null, "1" }, details.Select(d => d.PAQuantity));

        // Merchant 1's store code is turned into a branch name held in the sample data.
        List<SOPaymentDetail> branchCodes = new List<SOPaymentDetail> { new SOPaymentDetail { MerchantID = "1", type = "WALLETTOMERCHANTPUSH", AdditionalInfo = "{\"store_id\":\"S01\"}" } };
        Assert.Equal("Nicosia Centre", g.customizeData(branchCodes, "SO-2")[0].Branch);

        // Each of these merchant fields gets its own "OTHER" for a direct payment; a name key left out is an empty part.
        Execute("insert into Merchant_Customizations (MerchantID, ObjectFormat, SOReportCustomizations) values (3, 'JSON', '{\"RALVORIASchool\":\"school\","
            + "\"RALVORIAAccountCode\":\"code\",\"RALVORIAStudentFName\":\"first\",\"RALVORIAStudentLName\":\"last\",\"ALDENORChildLastName\":\"last\"}')");
        List<SOPaymentDetail> student = g.customizeData(new List<SOPaymentDetail>
        {
            new SOPaymentDetail { MerchantID = "3", type = "WALLETTOUTILITIES", AdditionalInfo = "{\"school\":\"Lyceum\",\"code\":\"A7\",\"first\":\"Ana\",\"last\":\"Ruiz\"}" },
            new SOPaymentDetail { MerchantID = "3", type = "WALLETTOMERCHANTPUSH", AdditionalInfo = "{}" }
        }, "SO-4");
        Assert.Equal(new[] { "Lyceum", "OTHER" }, student.Select(d => d.RALVORIASchool));
        Assert.Equal(new[] { "A7", "OTHER" }, student.Select(d => d.RALVORIAAccountCode));
        // The first student name joins "Ana" and "Ruiz" with two spaces. The other name has no
        // first-name key, so it starts with a single space.
        Assert.Equal(new[] { "Ana  Ruiz", "OTHER" }, student.Select(d => d.RALVORIAStudentName));
        Assert.Equal(new[] { " Ruiz", "OTHER" }, student.Select(d => d.ALDENORStudentName));
        // PAClass stays null on the direct payment because this merchant's map names no class key.
        Assert.Null(student[1].PAClass);
        // An empty list yields null, not an empty list.
        Assert.Null(g.customizeData(new List<SOPaymentDetail>(), "SO-3"));
    }

    [Fact]
    public void EachReportKindRendersWithItsOwnLayout()
    {
        new SOExecService().tick("false", DateTime.Now);
        Global g = Loaded("false");
        // Each tuple gives a report type, a transaction type and a column header expected in that
        // kind's layout.
        foreach (var kind in new[] { ("PAREPORT", "WALLETTOMERCHANTPUSH", "Class"), ("CYTENEXREPORT", "WALLETTOUTILITIES", "Guardian"),
            ("REDNETREPORT", "WALLETTOMERCHANTPUSH", "Branch"), ("GTCREPORT", "WALLETTOMERCHANTPUSH", "ACCA paper"), ("GCSREPORT", "WALLETTOMERCHANTPUSH", "School"),
            ("", "WALLETTOUTILITIES", "Bill no"), ("", "WALLETTOVELTAVEL", "Reference") })
        {
            // Details are fetched again each round because the loop overwrites ReportType and type
            // on them.
            List<SOPaymentDetail> details = g.getSOPaymentDetails("1000000201", "SOUniqueNumber", "");
            details.ForEach(d => { d.ReportType = kind.Item1; d.type = kind.Item2; });
            // With true, generation returns two comma-separated file paths. The header is looked
            // for in the second file.
            string[] paths = g.generateRdlcReport(details, true).Split(',');
            Assert.Equal(2, paths.Length);
            Assert.Contains(">" + kind.Item3 + "<", File.ReadAllText(paths[1]));
        }
    }

    [Fact]
    public void AMismatchedTransactionDateFailsTheReport()
    {
        new SOExecService().tick("false", DateTime.Now);
        Global g = Loaded("false");
        List<SOPaymentDetail> details = g.getSOPaymentDetails("1000000201", "SOUniqueNumber", "");
        // Unchanged details render, so any failure after the edit comes from the changed
        // TranDateTime.
        Assert.NotEqual("error", g.generateRdlcReport(details, false));
        details[0].TranDateTime = "13-12-2026 10:00";
        Assert.Equal("error", g.generateRdlcReport(details, false));
    }
}
