using System;
using System.IO;
using System.Linq;
using elriDor;
using Xunit;

public class ReportTests : Hosts
{
    [Fact]
    public void SendSOReportMailsThePdfAndXls()
    {
        Global g = Loaded("false");
        new SOExecService().tick("false", DateTime.Now);
        int mails = Mails().Count;

        Assert.Equal("Sent", g.sendSOReport("1000000201", "SOUniqueNumber"));

        string mail = Mails().Skip(mails).Single();
        Assert.Contains("wallet@localhost", mail);
        Assert.Contains("1000000201_Report_Wallet Traders.pdf", mail);
        Assert.Contains("1000000201_Report_Wallet Traders.xls", mail);
    }
}
