using System;
using System.Linq;
using elriDor;
using Xunit;

/// <summary>
/// The service's modes through its own tick, against the sample data and the stand-ins.
/// </summary>
public class ServiceTests : Hosts
{
    /// <summary>
    /// The coming Monday, or today when today is Monday; e.g. on a Saturday (6), (1 - 6 + 7) % 7 =
    /// 2 days ahead.
    /// </summary>
    private static readonly DateTime monday = DateTime.Today.AddDays(((int)DayOfWeek.Monday - (int)DateTime.Today.DayOfWeek + 7) % 7);

    private static bool reconciled(string tranSimID)
    {
        // The id is pasted into the SQL text. The cast throws when no merchant-side row matches,
        // because the scalar is then null.
        return (int)Scalar("select isReconciled from transactions where TranSimID = '" + tranSimID + "' and MerchantID is not null") == 1;
    }

    [Fact]
    public void RealTimePaysTheWalletAndPrepaidStandingOrdersAndInitiatesTheBankOne()
    {
        // One real-time tick pays and reconciles the orders of merchants 2 and 3. The bank order
        // of merchant 1 is only initiated: its external payment shows EXECUTED while its history
        // row stays unexecuted until reconciliation.
        new SOExecService().tick("false", DateTime.Now);
        Assert.True(reconciled("1000000201") && reconciled("1000000301"));
        Assert.Equal(139.20m, Scalar("select Balance from WALLETS where UserID = 1"));
        Assert.Equal(2L, Scalar("select count(*) from SO_History where IsExecuted and MerchantID in (2, 3)"));
        Assert.Equal(false, Scalar("select IsExecuted from SO_History where MerchantID = 1"));
        Assert.Equal("EXECUTED", Scalar("select PaymentStatus from External_Payments where MapToTrans = '1000000101'"));
        Assert.NotNull(Scalar("select LASTSODATE from merchant_so where MerchantID = 2"));
    }

    [Fact]
    public void ATimedModeRunsOnlyInItsHourAndOnceADay()
    {
        Execute("update merchant_so set SOType = 'Scheduled' where MerchantID = 3");
        SOExecService service = new SOExecService();
        // The 11:00 tick leaves the transaction alone, and the 12:00 tick runs it.
        service.tick("Scheduled", DateTime.Today.AddHours(11));
        Assert.False(reconciled("1000000301"));
        service.tick("Scheduled", DateTime.Today.AddHours(12));
        Assert.True(reconciled("1000000301"));

        Execute("insert into transactions (TranSimID, MerchantID, Amount, CrAmount, Currency, Status, TimeStampTreated) values"
            + " ('1000000302', 3, 10, 10, 'EUR', 'APPROVED', '" + DateTime.Now.ToString("yyMMddHHmmssfff") + "')");
        // A second run at 12:30 on the same day skips the new transaction; the next day's 12:00
        // tick picks it up.
        service.tick("Scheduled", DateTime.Today.AddHours(12).AddMinutes(30));
        Assert.False(reconciled("1000000302"));
        service.tick("Scheduled", DateTime.Today.AddDays(1).AddHours(12));
        Assert.True(reconciled("1000000302"));
    }

    [Fact]
    public void EndOfBusinessDayGroupsAMerchantsTransactionsIntoOneStandingOrder()
    {
        // Nothing is written at 16:00. At 17:00, both of merchant 4's transactions merge into one
        // order with comma-joined ids, a count of 2 and their summed amount, and the external
        // payment is keyed by the same joined ids.
        new SOExecService().tick("true", monday.AddHours(16));
        Assert.Equal(0L, Scalar("select count(*) from SO_History"));
        new SOExecService().tick("true", monday.AddHours(17));
        Assert.Equal("1000000401,1000000402", Scalar("select MapToTrans from SO_History where MerchantID = 4"));
        Assert.Equal(2, Scalar("select TotalNbrOfRecords from SO_History where MerchantID = 4"));
        Assert.Equal(44.10m, Scalar("select TotalAmount from SO_History where MerchantID = 4"));
        Assert.Equal(44.10m, Scalar("select TotalAmount from External_Payments where MapToTrans = '1000000401,1000000402'"));
    }

    [Fact]
    public void AStandingOrderBelowTheMinimumWaitsItsDays()
    {
        // Minimum 100 over 5 days: with the last order 2 days ago the payment is held. Once the
        // last order is set 6 days back, past the limit, it goes through.
        Execute("update merchant_so set SOMinAmount = 100, SOMinAmount_LimitDays = 5, LASTSODATE = '" + DateTime.Now.AddDays(-2).ToString("yyMMddHHmmssfff") + "' where MerchantID = 3");
        new SOExecService().tick("false", DateTime.Now);
        Assert.False(reconciled("1000000301"));
        Execute("update merchant_so set LASTSODATE = '" + DateTime.Now.AddDays(-6).ToString("yyMMddHHmmssfff") + "' where MerchantID = 3");
        new SOExecService().tick("false", DateTime.Now);
        Assert.True(reconciled("1000000301"));
    }

    [Fact]
    public void AWalletOverItsCreditLimitOrMaximumBalanceIsNotPaid()
    {
        // A monthly receipt cap of 45, with an extra approved incoming transaction three days
        // earlier for user 1, keeps the payment from going out.
        Execute("update WALLETS set MaxMonthlyAmountReceived = 45; insert into transactions (TranSimID, UserID, Amount, CrAmount, Status, TimeStampTreated)"
            + " values ('1000009901', 1, 10, 10, 'APPROVED', '" + DateTime.Now.AddDays(-3).ToString("yyMMddHHmmssfff") + "')");
        new SOExecService().tick("false", DateTime.Now);
        Assert.False(reconciled("1000000201"));
        Execute("update WALLETS set MaxMonthlyAmountReceived = 0, MaxBalanceAmount = 120");
        new SOExecService().tick("false", DateTime.Now);
        Assert.False(reconciled("1000000201"));
        // A maximum balance of 120 also blocks it, and the balance stays at 100 with nothing
        // partly credited; raising the maximum to 140 lets it through.
        Assert.Equal(100m, Scalar("select Balance from WALLETS"));
        Execute("update WALLETS set MaxBalanceAmount = 140");
        new SOExecService().tick("false", DateTime.Now);
        Assert.True(reconciled("1000000201"));
    }

    [Fact]
    public void ReconciliationFinishesTheBankStandingOrderTheBankExecuted()
    {
        new SOExecService().tick("false", DateTime.Now);
        Assert.False(reconciled("1000000101"));
        int mails = Mails().Count;
        // The reconciliation tick finishes the bank order the real-time tick started. It marks the
        // history row executed, changes the system account balance and mails the merchant its
        // report.
        new SOExecService().tick("", DateTime.Now);
        Assert.True(reconciled("1000000101"));
        Assert.Equal(true, Scalar("select IsExecuted from SO_History where MerchantID = 1"));
        Assert.Equal(99951.50m, Scalar("select Balance from SysAccounts"));
        Assert.Contains(Mails().Skip(mails), m => m.Contains("nikos@localhost") && m.Contains("1000000101_Report_Kafeneio Nikos.pdf"));
    }

    [Fact]
    public void EndOfDaySendsEachListedMerchantItsDaysReport()
    {
        new SOExecService().tick("false", DateTime.Now);
        int mails = Mails().Count;
        // The 23:00 end-of-day tick sends three mails. Each attachment name begins with today's
        // date in yyyyMMdd form.
        new SOExecService().tick("EOD", DateTime.Today.AddHours(23));
        string[] sent = Mails().Skip(mails).ToArray();
        Assert.Equal(3, sent.Length);
        Assert.Contains(sent, m => m.Contains("kiosk@localhost") && m.Contains(DateTime.Today.ToString("yyyyMMdd") + "_Report_Prepaid Kiosk.pdf"));
    }
}
