/*
 * Runs Global and SOExecService against the sample database, preparing each case with Execute and
 * checking it with Scalar queries. The cases follow the service's path: a timer tick that loads
 * settings and stamps the heartbeat, fail-over between service rows, logging, payment history and
 * pending standing orders, reconciliation with its rollbacks, wallet lookups and smaller lookups.
 * Most cases start from Loaded with a mode string and then change rows directly, so the asserted
 * numbers come from the sample data plus those changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using elriDor;
using elriDor.Model;
using Xunit;

/// <summary>
/// Global against the sample database, through the SqlClient stand-in.
/// </summary>
public class DatabaseTests : Hosts
{
    [Fact]
    public void ATickLoadsTheSettingsAndBeatsTheHeartbeat()
    {
        // An old processed stamp and a changed production path are set first, so the asserts below
        // show that the tick reread Utilities and wrote today's stamp.
        Execute("update SOExec_SrvDetails set srv_dateProcessed = '20260101000000000';"
            + "update Utilities set utilityValue = '/live/payments/PaymentID' where utilityKey = 'PRODUCTION_GETPayment'");
        // The tick runs in mode "true" at 17:00, and the settings it loaded are then read back
        // from the "true" instance.
        new SOExecService().tick("true", new DateTime(2026, 12, 13, 17, 0, 0));
        Global g = Global.getInstance("true");
        Assert.Equal("http://localhost:58080", g.astroBankApiURI);
        Assert.Equal("/payments/PaymentID/submit", g.POSTSubmitPayment);
        Assert.Equal("/payments/PaymentID", g.GETPayment);
        Assert.Equal("/live/payments/PaymentID", g.PRODUCTION_GETPayment);
        Assert.Equal("http://localhost:58081/ElbaridService.asmx", g.SMSSender);
        Assert.Equal("operations@localhost", g.ixriRioOpEmail);
        Assert.Equal("17", g.EOBDTime);
        Assert.Equal(60000, g.srv_EOBDMsTimeDelay);
        Assert.False(g.isProduction);
        Assert.Equal("ixriRio settlement account", g.IXRIRIODescription);
        Assert.StartsWith(DateTime.Now.ToString("yyyyMMdd"), (string)Scalar("select srv_dateProcessed from SOExec_SrvDetails"));

        // Without an active system account the tick fails, is logged, and leaves the timer going.
        Execute("update SysAccounts set Status = 'closed'");
        new SOExecService().tick("true", DateTime.Now);
        // Exactly one ERROR row is logged under SOExecService for the failed tick.
        Assert.Equal(1L, Scalar("select count(*) from SOExec_Logs where eventName = 'SOExecService' and eventType = 'ERROR'"));
    }

    [Fact]
    public void FailOverTurnsThisServiceOnInPlaceOfAStaleOneByPriority()
    {
        Global g = Loaded("true");
        // This service is set OFF with priority 2, and a second row, SOExec-A, is ON with priority
        // 1 and a fresh stamp, so nothing is taken over and no notification is written.
        Execute("update SOExec_SrvDetails set srv_status = 'OFF', priority = 2;"
            + "insert into SOExec_SrvDetails (srv_name, srv_status, srv_dateProcessed, srv_TreatedBy, priority) values ('SOExec-A', 'ON', stamp17(), 0, 1)");
        Assert.False(g.checkSrvMaintenanceAndProcess());
        Assert.Equal(0L, Scalar("select count(*) from Modules_Notifications"));

        // Once SOExec-A's stamp is old, this service turns itself ON, turns SOExec-A OFF and
        // writes one maintenance notification naming the stale service.
        Execute("update SOExec_SrvDetails set srv_dateProcessed = '20260101000000000' where srv_name = 'SOExec-A'");
        Assert.True(g.checkSrvMaintenanceAndProcess());
        Assert.Equal("ON", Scalar("select srv_status from SOExec_SrvDetails where srv_name = 'SOExec'"));
        Assert.Equal("OFF", Scalar("select srv_status from SOExec_SrvDetails where srv_name = 'SOExec-A'"));
        Assert.Equal(1L, Scalar("select count(*) from Modules_Notifications where subject = 'Service SOExec Maintenance' and body like '%SOExec-A not running%'"));
    }

    [Fact]
    public void LogWritesSOExecLogs()
    {
        Global g = Global.getInstance("");
        g.Log("LogTest", "INFO", "hello", DateTime.Now);
        // The log row carries this service's name, SOExec, in srv_Name.
        Assert.Equal("SOExec", Scalar("select srv_Name from SOExec_Logs where eventName = 'LogTest' and description = 'hello'"));

        // With the database down and the day's log file blocked by a folder of its name, Log gives up.
        string day = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "SOExec_Logs", DateTime.Now.ToString("yyyy/MM/dd"), DateTime.Now.ToString("dd") + ".txt");
        string logConString = g.LogConString;
        try
        {
            File.Delete(day);
            Directory.CreateDirectory(day);
            // Port 1 on localhost makes the database write fail too, so both places Log could
            // write to are blocked.
            g.LogConString = "Host=localhost;Port=1;Database=none;Username=none;Password=none";
            // The case fails if Log has not returned within 30 seconds.
            Assert.True(Task.Run(() => g.Log("LogTest", "INFO", "lost", DateTime.Now)).Wait(30000));
        }
        finally
        {
            // The connection string is restored and the folder removed even when the assert fails,
            // so later cases can log again.
            g.LogConString = logConString;
            Directory.Delete(day);
        }
    }

    [Fact]
    public void PaymentsHistoryAndPendingStandingOrders()
    {
        Global g = Loaded("false");
        List<SOPaymentRecord> history = g.getMerchantPaymentsHistory("RT");
        // RT history comes back in this transaction-number order, with account, phone and debit
        // account filled from the sample rows.
        Assert.Equal(new[] { "1000000101", "1000000201", "1000000301" }, history.Select(h => h.TransactionUniqueNumber));
        Assert.Equal("CY21002001950000357001234567", history[0].BeneficiaryAccount);
        Assert.Equal("+35799222222", history[0].ReceiverPhone);
        Assert.Equal("1200527600", history[0].DebitAccountNumber);
        Assert.True(history[1].isWalletSO && history[2].isPrepaid);
        // The EOBD run sees two records.
        Assert.Equal(2, g.getMerchantPaymentsHistory("EOBD").Count);

        StandingOrder so = new StandingOrder { MerchantID = 1, MerchantSOID = 1, IBAN = "CY21002001950000357001234567", SOType = "RT", TotalAmount = 48.50m,
            TotalNbrOfRecords = 1, MapToTrans = "1000000101", SOUniqueNumber = "1000000101", TotalCommission = 1, TotalFee = 0.5m };
        // Pushing the standing order removes its transaction from the RT history. It counts as
        // pending only once External_Payments holds an EXECUTED payment mapped to it, and it then
        // carries that PaymentId and the pushed 48.50.
        Assert.Equal("True", g.pushStandingOrder(so));
        Assert.DoesNotContain(g.getMerchantPaymentsHistory("RT"), h => h.TransactionUniqueNumber == "1000000101");
        Assert.Empty(g.getPendingStandingOrders());
        Execute("insert into External_Payments (MapToTrans, PaymentId, PaymentStatus) values ('1000000101', 'P-1', 'EXECUTED')");
        StandingOrder pending = g.getPendingStandingOrders().Single();
        Assert.Equal("P-1", pending.PaymentId);
        Assert.Equal(48.50m, pending.TotalAmount);

        // Without MapToTrans the push gives "error".
        so.MapToTrans = null;
        Assert.Equal("error", g.pushStandingOrder(so));
    }

    [Fact]
    public void EachReconcileCommitsOnceThenRollsBackWithANotification()
    {
        Global g = Loaded("false");
        List<SOPaymentRecord> history = g.getMerchantPaymentsHistory("RT");
        // Each record is mapped to its own transaction number before it is reconciled.
        foreach (SOPaymentRecord record in history)
        {
            record.MapToTrans = record.TransactionUniqueNumber;
        }
        // The wallet credit lifts the balance to 139.20; a second try on the same record gives
        // "error" and leaves the balance unchanged.
        Assert.Equal("success", g.reconcileWalletSO(history[1], 1, "RT", "Eleni Georgiou", "+35799444444", 1, ""));
        Assert.Equal(139.20m, Scalar("select Balance from WALLETS where UserID = 1"));
        Assert.Equal("error", g.reconcileWalletSO(history[1], 1, "RT", "Eleni Georgiou", "+35799444444", 1, ""));
        Assert.Equal(139.20m, Scalar("select Balance from WALLETS where UserID = 1"));

        // The prepaid reconcile moves merchant 3's prepaid balance to 29.40, and again succeeds
        // only once.
        Assert.Equal("success", g.reconcilePrepaidSO(history[2], "RT", 1, ""));
        Assert.Equal(29.40m, Scalar("select PrepaidBalance from MERCHANT_MASTER where MerchantID = 3"));
        Assert.Equal("error", g.reconcilePrepaidSO(history[2], "RT", 1, ""));

        // Before its standing order is pushed, the reconcile gives "error". After the push it
        // succeeds, the system account shows 99951.50, and three transactions and three SO_History
        // rows are marked reconciled and executed.
        Assert.Equal("error", g.reconcileStandingOrder("1000000101"));
        g.pushStandingOrder(new StandingOrder { MerchantID = 1, MerchantSOID = 1, IBAN = "", SOType = "RT", TotalAmount = 48.50m, TotalNbrOfRecords = 1,
            MapToTrans = "1000000101", SOUniqueNumber = "1000000101" });
        Assert.Equal("success", g.reconcileStandingOrder("1000000101"));
        Assert.Equal(99951.50m, Scalar("select Balance from SysAccounts"));
        Assert.Equal(3L, Scalar("select count(*) from transactions where isReconciled = 1 and MerchantID is not null"));
        Assert.Equal(3L, Scalar("select count(*) from SO_History where IsExecuted"));

        // Each rollback is the one for no rows returned, not the one for an exception.
        foreach (string kind in new[] { "MerchantToWallet", "MerchantToAccount", "MerchantToIxririo" })
        {
            // Each kind has exactly one rollback notification, with the no-rows wording.
            Assert.Equal(1L, Scalar("select count(*) from Modules_Notifications where subject = 'Transaction Roll Back-" + kind + " Reconciliation'"
                + " and body like 'No rows returned during " + kind + " Transaction reconciliation%'"));
        }
    }

    [Fact]
    public void WalletLookupWithItsCreditsAndBalances()
    {
        Global g = Loaded("false");
        // User ID 0 with a wallet number looks the wallet up by number, user ID 1 alone finds the
        // same wallet, and an unknown number gives null.
        Wallet wallet = g.getUserWalletByUserIDOrIBAN(0, "W-000100");
        Assert.Equal(1, wallet.UserID);
        Assert.Equal("Eleni Georgiou", wallet.FullName);
        Assert.Equal(3000m, wallet.MaxMonthlyAmountReceived);
        Assert.Equal("W-000100", g.getUserWalletByUserIDOrIBAN(1).Number);
        Assert.Null(g.getUserWalletByUserIDOrIBAN(0, "W-999"));

        // With 20 held, passing true adds it to the balance of 100 and gives "120", while false
        // gives "100".
        Execute("update WALLETS set HeldBalance = 20");
        Assert.Equal("120", g.getUserBalance(1, true));
        Assert.Equal("100", g.getUserBalance(1, false));

        // There are no credits before the reconcile; after it there is one of 39.20, the amount
        // that took the balance from 100 to 139.20.
        Assert.Empty(g.getCreditTransactionsByUserID(1));
        SOPaymentRecord record = g.getMerchantPaymentsHistory("RT")[1];
        record.MapToTrans = record.TransactionUniqueNumber;
        g.reconcileWalletSO(record, 1, "RT", wallet.FullName, wallet.MobileNo, 1, "");
        Transaction credit = g.getCreditTransactionsByUserID(1).Single();
        Assert.Equal(39.20m, credit.CrAmount);
        // The credit is stamped within the last minute.
        Assert.True(credit.TimeStampTreated > DateTime.Now.AddMinutes(-1));
    }

    [Fact]
    public void GetBICFromIBANTakesOnlyASingleMatch()
    {
        Global g = Loaded("false");
        // A country and bank code with one IBAN_Banks row gives "BIC,name"; no row, or a second
        // row for the same code, gives an empty string.
        Assert.Equal("BCYPCY2N,BANK OF CYPRUS PUBLIC COMPANY LTD", g.getBICFromIBAN("CY21002001950000357001234567"));
        Assert.Equal("", g.getBICFromIBAN("GR1601101250000000012300695"));
        Execute("insert into IBAN_Banks (Country, BankCode, IBAN_BIC, Institution_name) values ('CY', '002', 'BCYPCY2X', 'ANOTHER')");
        Assert.Equal("", g.getBICFromIBAN("CY21002001950000357001234567"));
    }

    [Fact]
    public void AStoredTokenIsReadBeforeTheBankIsAsked()
    {
        Global g = Loaded("false");
        // Of an expired and an unexpired stored token, the unexpired one is returned, and no API
        // request is logged, so the bank was not asked.
        Execute("insert into ExPay_API_Tokens (token_type, access_token, expires_in) values ('Bearer', 'old', '20200101000000000'),"
            + "('Bearer', 'stored', '" + DateTime.Now.AddHours(1).ToString("yyyyMMddHHmmssfff") + "')");
        Assert.Equal("stored", g.getExistingToken().access_token);
        Assert.Equal(0L, Scalar("select count(*) from ExPay_API_Requests"));
    }

    [Fact]
    public void CallsThatNoFlowNames()
    {
        Global g = Loaded("false");
        Dictionary<string, decimal> commissions = g.getMerchantCommissionCumulation();
        // Cumulated commissions are keyed by merchant ID as a string.
        Assert.Equal(0.90m, commissions["4"]);

        AESEncDecryption aes = new AESEncDecryption();
        // A second SO row is stored with its IBAN AES-encrypted. getMerchantAndSO finds it by name
        // and plain IBAN with the matching BIC and gives "1,5", while another BIC gives an empty
        // string.
        Execute("insert into merchant_so (MerchantID, BankID, Name, IBAN, Status) values (1, 1, 'Nikos Two', '"
            + aes.AesEncryptString("CY21002001950000357009999999", "YOUR_AES_KEY_16B") + "', 'ACTIVE')");
        Assert.Equal("1,5", g.getMerchantAndSO("Nikos Two", "CY21002001950000357009999999", "BCYPCY2N"));
        Assert.Equal("", g.getMerchantAndSO("Nikos Two", "CY21002001950000357009999999", "ASTRCY2N"));

        // The argument is taken as given, quotes included: two quoted numbers mark two rows
        // reconciled. The later calls give "True", then "False" for the repeated reset, and
        // "error" for null.
        Assert.Equal("True", g.updateTransactionReconciliationStatus("'1000000101', '1000000201'", 1));
        Assert.Equal(2L, Scalar("select count(*) from transactions where isReconciled = 1"));
        Assert.Equal("True", g.updateTransactionReconciliationStatus("1000000101", 0));
        Assert.Equal("False", g.updateTransactionReconciliationStatus("'1000000101'", 0));
        Assert.Equal("error", g.updateTransactionReconciliationStatus(null, 0));

        // An unknown branch code comes back as the code itself.
        Assert.Equal("Nicosia Centre", g.getMerchantBranchByBranchCode(1, "S01"));
        Assert.Equal("S99", g.getMerchantBranchByBranchCode(1, "S99"));

        // In tells whether its first argument equals any of the rest; a null array throws
        // ArgumentNullException.
        Assert.True(g.In("EOM", "EOW", "EOM"));
        Assert.False(g.In(3, 1, 2));
        Assert.Throws<ArgumentNullException>(() => g.In(1, (int[])null));
    }
}
