/*
 * Schedules standing-order work for seven modes on System.Timers timers and sends each tick to
 * paying, reconciling or reporting. OnStart builds a Global instance and a one-shot timer for each
 * mode. Each tick reloads settings from the database and checks whether the service may process;
 * run then chooses the mode's action by hour, weekday and business day. Bank payments recorded by
 * executeStandingOrders are settled later by the Rec mode, while wallet and prepaid ones settle in
 * the same call. Across ticks the service shares only its timer list and, for each timed mode, the
 * date of its last run.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.ServiceProcess;
using System.Timers;
using elriDor.Model;

namespace elriDor
{
    /// <summary>
    /// The SOExec service: one timer per mode, each on its own Global instance. A tick loads the
    /// instance's settings, beats the heartbeat and, when this service is the one ON, runs the mode.
    /// </summary>
    public class SOExecService : ServiceBase
    {
        // getInstance's argument for each mode, and the mode's name (the SOType of its standing orders)
        private static readonly Dictionary<string, string> modes = new Dictionary<string, string>
        {
            { "false", "RT" }, { "true", "EOBD" }, { "", "Rec" }, { "EOW", "EOW" }, { "Scheduled", "Scheduled" }, { "EOM", "EOM" }, { "EOD", "EOD" }
        };
        /// <summary>
        /// Kept so OnStop can stop every timer that OnStart created.
        /// </summary>
        private readonly List<Timer> timers = new List<Timer>();
        /// <summary>
        /// Date of the last run of each timed mode, held only in memory. After a restart a mode can
        /// run a second time on the same day if its hour is still current.
        /// </summary>
        private readonly Dictionary<string, DateTime> lastRunDay = new Dictionary<string, DateTime>();

        public SOExecService()
        {
            // Read from the appSettings key srvName; a missing key leaves ServiceName null.
            ServiceName = ConfigurationManager.AppSettings["srvName"];
        }

        /// <summary>
        /// Lets the --console path in Main run the protected OnStart without the service
        /// controller. OnStop is never called there, so the timers run until the process ends.
        /// </summary>
        public void StartInProcess(string[] args)
        {
            OnStart(args);
        }

        protected override void OnStart(string[] args)
        {
            foreach (KeyValuePair<string, string> mode in modes)
            {
                // The same key is passed to tick, which looks the instance up again by it.
                Global instance = Global.getInstance(mode.Key);
                instance.Log("SOExecService", "START", "Mode " + mode.Value + " instance created, first tick in " + delay(instance, mode.Value, true) + " ms", DateTime.Now);
                // AutoReset is off and the timer is started again once a tick ends, so a mode's
                // next tick waits for its current one.
                Timer timer = new Timer(delay(instance, mode.Value, true)) { AutoReset = false };
                // Each lambda captures its own mode, instance and timer, because C# gives a
                // foreach variable a fresh copy on each iteration.
                timer.Elapsed += (sender, e) =>
                {
                    try
                    {
                        tick(mode.Key, DateTime.Now);
                    }
                    finally
                    {
                        // The first wait uses the built-in default; later waits use the delay
                        // loaded from settings, but only if it is positive, because Timer.Interval
                        // rejects zero or negative values. Example: srv_RTMsTimeDelay of 0 keeps
                        // the RT timer on its current interval.
                        if (delay(instance, mode.Value, false) > 0)
                        {
                            timer.Interval = delay(instance, mode.Value, false);
                        }
                        // Inside finally, so the timer starts again even if tick throws.
                        timer.Start();
                    }
                };
                timers.Add(timer);
                timer.Start();
            }
        }

        protected override void OnStop()
        {
            foreach (Timer timer in timers)
            {
                timer.Stop();
            }
        }

        /// <summary>
        /// The names in modes select the field; any other name, EOD included, falls to the default
        /// branch.
        /// </summary>
        private static double delay(Global g, string mode, bool isDefault)
        {
            switch (mode)
            {
                case "RT": return isDefault ? g.defaultRTTimerDelay : g.srv_RTMsTimeDelay;
                case "EOBD": return isDefault ? g.defaultEOBDTimerDelay : g.srv_EOBDMsTimeDelay;
                case "Rec": return isDefault ? g.defaultRecTimerDelay : g.srv_RecMsTimeDelay;
                case "EOW": return isDefault ? g.defaultEOWTimerDelay : g.srv_EOWMsTimeDelay;
                case "Scheduled": return isDefault ? g.defaultScheduledTimerDelay : g.srv_ScheduledMsTimeDelay;
                case "EOM": return isDefault ? g.defaultEOMTimerDelay : g.srv_EOMMsTimeDelay;
                default: return isDefault ? g.defaultEODTimerDelay : g.srv_EODMsTimeDelay;
            }
        }

        /// <summary>
        /// One tick of a mode: settings from the database, the heartbeat, then the mode's run.
        /// A failure is logged and the timer goes on.
        /// </summary>
        internal void tick(string isEOBD, DateTime now)
        {
            Global g = Global.getInstance(isEOBD);
            // This lookup is outside the try, so a key not in modes throws to the caller instead
            // of being logged.
            string mode = modes[isEOBD];
            try
            {
                g.Log("SOExecService", "START", "Tick of mode " + mode, DateTime.Now);
                // Settings are reloaded on every tick, so database changes take effect from the
                // next tick without a restart. If loading throws, the catch logs it and the mode
                // does not run this tick.
                loadSettings(g);
                if (g.isTrace)
                {
                    g.Log("SOExecService", "Settings", g.getMemberVariables(), DateTime.Now);
                }
                // The mode's work runs only when this returns true; logging and settings loading
                // happen either way.
                if (g.checkSrvMaintenanceAndProcess())
                {
                    run(g, mode, now);
                }
                g.Log("SOExecService", "END", "Tick of mode " + mode, DateTime.Now);
            }
            catch (Exception ex)
            {
                // Only the message is logged, not the stack trace or any inner exception.
                g.Log("SOExecService", "ERROR", "Tick of mode " + mode + " - Exception message : " + ex.Message, DateTime.Now);
            }
        }

        /// <summary>
        /// Hands the instance its settings from the database. Throws when one can't be read.
        /// </summary>
        internal static void loadSettings(Global g)
        {
            // Each settings object is turned into a dictionary keyed by its property names. The
            // SMS values are then made strings with Convert.ToString.
            g.setSOConfigUtilities(toDictionary(g, g.getSOConfig()));
            g.setSysConfigUtilities(toDictionary(g, g.getSysConfig()));
            g.setSMSConfigUtilities(toDictionary(g, g.getSMSConfig()).ToDictionary(p => p.Key, p => Convert.ToString(p.Value)));
            // ToDictionary throws on a repeated or null utilityKey, which fails the whole load and
            // skips the tick's run.
            g.setUtilities(g.getAppUtilities().ToDictionary(u => u.utilityKey, u => u.utilityValue));
            g.setServiceUtilities(new Dictionary<string, object> { { "isProduction", g.isServiceOnProduction() } });
            // First throws when there are no accounts. Only the first account's description and
            // number are kept.
            SysAccount account = g.getSysAccounts().First();
            g.setAccounts(new Dictionary<string, string> { { "IXRIRIODescription", account.Description }, { "IXRIRIOAccountNo", account.AccountNo } });
        }

        private static Dictionary<string, object> toDictionary(Global g, object settings)
        {
            // A JSON round trip turns any settings object into a name-to-value map. Example: an
            // object with ID 1 and SMSSender set gives the keys ID and SMSSender.
            return g.deserializeJSON<Dictionary<string, object>>(g.serializeToJSON(settings));
        }

        private void run(Global g, string mode, DateTime now)
        {
            // A two-digit 24-hour value compared as a string, so settings must match that form
            // exactly. At 09:30 hour is "09", which neither "9" nor "09:00" equals.
            string hour = now.ToString("HH");
            switch (mode)
            {
                // RT and Rec run on every tick that passes the check; the other modes also need
                // their hour and run at most once a day.
                case "RT":
                    executeStandingOrders(g, mode);
                    break;
                case "Rec":
                    reconcileStandingOrders(g);
                    break;
                case "EOBD":
                    // isFirstRunToday comes last in each condition because calling it records the
                    // day. && skips it unless the other checks pass, so a tick outside the hour
                    // does not use up the day's run.
                    if (g.IsBusinessDay(now) && hour == g.EOBDTime && isFirstRunToday(mode, now)) executeStandingOrders(g, mode);
                    break;
                case "EOW":
                    // DayOfWeek.ToString() gives English names such as "Friday", compared with
                    // EOWDay ignoring case.
                    if (now.DayOfWeek.ToString().Equals(g.EOWDay, StringComparison.OrdinalIgnoreCase) && hour == g.EOWTime && isFirstRunToday(mode, now)) executeStandingOrders(g, mode);
                    break;
                case "Scheduled":
                    if (hour == g.ScheduledTime && isFirstRunToday(mode, now)) executeStandingOrders(g, mode);
                    break;
                case "EOM":
                    if (g.IsEndOfMonth(now) && hour == g.EOMTime && isFirstRunToday(mode, now)) executeStandingOrders(g, mode);
                    break;
                case "EOD":
                    // EOD sends reports instead of paying.
                    if (hour == g.EODTime && isFirstRunToday(mode, now)) sendEODReports(g, now);
                    break;
            }
        }

        /// <summary>
        /// Returns true once per mode per calendar date and records that date. Example: EOBD at
        /// 14:02 returns true, at 14:12 false, and the next day true again. The day counts as used
        /// even if the run that follows fails.
        /// </summary>
        private bool isFirstRunToday(string mode, DateTime now)
        {
            if (lastRunDay.ContainsKey(mode) && lastRunDay[mode] == now.Date)
            {
                return false;
            }
            lastRunDay[mode] = now.Date;
            return true;
        }

        /// <summary>
        /// Pays the standing orders of one SOType: RT each transaction on its own, the timed modes
        /// one standing order per merchant SO. Wallet and prepaid ones are reconciled at once; bank
        /// ones are initiated and submitted, and recorded for Rec to reconcile.
        /// </summary>
        private void executeStandingOrders(Global g, string SOType)
        {
            try
            {
                g.Log("executeStandingOrders", "START", "SOType : " + SOType, DateTime.Now);
                List<SOPaymentRecord> payments = g.getMerchantPaymentsHistory(SOType);
                // A null list means there is nothing to run; the method returns before the END log
                // is written.
                if (payments == null)
                {
                    return;
                }
                Dictionary<string, decimal> minAmounts = g.getSOMinAmounts();
                // RT pays each transaction alone; the timed modes add up all transactions of one
                // merchant SO into a single payment. Both sequences are lazy, so grouping happens
                // as the foreach walks them.
                IEnumerable<List<SOPaymentRecord>> standingOrders = SOType == "RT"
                    ? payments.Select(p => new List<SOPaymentRecord> { p })
                    : payments.GroupBy(p => new { p.MerchantID, p.SOID }).Select(grp => grp.ToList());
                foreach (List<SOPaymentRecord> transactions in standingOrders)
                {
                    // The first transaction is reused as the whole standing order. Its amounts are
                    // overwritten with the group's totals, and its TransactionUniqueNumber becomes
                    // the SOUniqueNumber used for reporting. Each sum is computed before it is
                    // assigned, so the first record's own value is counted once.
                    SOPaymentRecord record = transactions[0];
                    // decimal.Parse uses the current culture. A value that does not parse throws
                    // to the outer catch, which ends this run; later standing orders wait for the
                    // next tick.
                    record.Amount = transactions.Sum(p => decimal.Parse(p.Amount)).ToString();
                    record.Commission = transactions.Sum(p => p.Commission);
                    record.fee = transactions.Sum(p => p.fee);
                    record.Tips = transactions.Sum(p => p.Tips);
                    record.SOType = SOType;
                    record.MapToTrans = string.Join(",", transactions.Select(p => p.TransactionUniqueNumber));
                    // Net amount passed to pay. Example: amounts 100, 50 and 25 sum to 175; with
                    // commission 5, fee 2 and tips 3 the payment is 175 - 5 - 2 + 3 = 171.
                    decimal amount = decimal.Parse(record.Amount) - record.Commission - record.fee + record.Tips;
                    string result = pay(g, record, amount, transactions.Count, minAmounts);
                    g.Log("executeStandingOrders", "SO", "TranSimIDs : " + record.MapToTrans + ", result : " + (result ?? "null"), DateTime.Now);
                    // A submitted bank payment answers with text starting "Payment Initiation And
                    // Submission Completed", not "success". Its report and last SO date therefore
                    // come later from reconcileStandingOrders.
                    if (result == "success")
                    {
                        g.updateMerchantLastSODate(record.MerchantID);
                        g.sendSOReport(record.TransactionUniqueNumber, "SOUniqueNumber");
                    }
                }
                // Count() walks the lazy sequence again to count the standing orders; it rebuilds
                // the lists but pays nothing.
                g.Log("executeStandingOrders", "END", "SOType : " + SOType + ", standing orders : " + standingOrders.Count(), DateTime.Now);
            }
            catch (Exception ex)
            {
                g.Log("executeStandingOrders", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
            }
        }

        private string pay(Global g, SOPaymentRecord record, decimal amount, int nbrOfTransactions, Dictionary<string, decimal> minAmounts)
        {
            string merchantID = record.MerchantID.ToString();
            // An amount below the merchant's minimum waits while its last SO date plus
            // SOMinAmount_LimitDays is still in the future. Example: minimum 50, amount 30, limit
            // 7 days, last run on day 1. A tick on day 5 waits; from the same time on day 8 the 30
            // is paid.
            if (minAmounts != null && minAmounts.ContainsKey(merchantID) && amount < minAmounts[merchantID]
                && record.LastSOExecutionDate.AddDays(record.SOMinAmount_LimitDays) > DateTime.Now)
            {
                return "below the minimum amount, waits";
            }
            if (record.isWalletSO)
            {
                // The wallet is looked up by the beneficiary IBAN, with user ID 0 passed.
                Wallet wallet = g.getUserWalletByUserIDOrIBAN(0, record.BeneficiaryAccount);
                if (wallet == null)
                {
                    return "wallet not found";
                }
                string limit = g.CheckCreditLimits(g.getCreditTransactionsByUserID(wallet.UserID), amount, wallet);
                // A non-empty answer names the limit that was hit and becomes the result; nothing
                // is paid.
                if (limit != "")
                {
                    return limit;
                }
                // A MaxBalanceAmount of 0 means no cap on the balance. Example: balance 900,
                // amount 150 and cap 1000 give 1050, which is over the cap, so the payment is
                // refused. An "error" balance is refused as well.
                if (wallet.MaxBalanceAmount != 0)
                {
                    string balance = g.getUserBalance(wallet.UserID, true);
                    if (balance == "error" || decimal.Parse(balance) + amount > wallet.MaxBalanceAmount)
                    {
                        return "max balance exceeded";
                    }
                }
                return g.reconcileWalletSO(record, wallet.UserID, record.SOType, wallet.FullName, wallet.MobileNo, nbrOfTransactions, "");
            }
            // Checked after the wallet flag, so the wallet path wins when both flags are set.
            if (record.isPrepaid)
            {
                return g.reconcilePrepaidSO(record, record.SOType, nbrOfTransactions, "");
            }
            string payment = g.initiatePayment(record, record.SOType);
            // Only a submitted payment is recorded for Rec; any other answer is returned as it is,
            // with no record.
            if (payment.StartsWith("Payment Initiation And Submission Completed"))
            {
                // MapToTrans lets Rec reconcile every transaction of the group. TotalCommission
                // and TotalFee keep the sums that were taken off TotalAmount.
                g.pushStandingOrder(new StandingOrder
                {
                    MerchantID = record.MerchantID,
                    MerchantSOID = record.SOID,
                    IBAN = record.BeneficiaryAccount,
                    SOType = record.SOType,
                    TotalAmount = amount,
                    TotalNbrOfRecords = nbrOfTransactions,
                    MapToTrans = record.MapToTrans,
                    SOUniqueNumber = record.TransactionUniqueNumber,
                    TotalCommission = record.Commission,
                    TotalFee = record.fee
                });
            }
            return payment;
        }

        /// <summary>
        /// Rec: the bank standing orders that the bank has executed are reconciled and reported.
        /// </summary>
        private void reconcileStandingOrders(Global g)
        {
            try
            {
                g.Log("reconcileStandingOrders", "START", "No Parameters", DateTime.Now);
                // A null list counts as empty, so the END log still runs.
                List<StandingOrder> pending = g.getPendingStandingOrders() ?? new List<StandingOrder>();
                foreach (StandingOrder so in pending)
                {
                    // Passes the comma-joined transaction list that pay stored in MapToTrans.
                    string result = g.reconcileStandingOrder(so.MapToTrans);
                    g.Log("reconcileStandingOrders", "SO", "SOUniqueNumber : " + so.SOUniqueNumber + ", result : " + result, DateTime.Now);
                    // Only "success" updates the merchant's last SO date and sends the report.
                    if (result == "success")
                    {
                        g.updateMerchantLastSODate(so.MerchantID);
                        g.sendSOReport(so.SOUniqueNumber, "SOUniqueNumber");
                    }
                }
                g.Log("reconcileStandingOrders", "END", "Pending : " + pending.Count, DateTime.Now);
            }
            catch (Exception ex)
            {
                g.Log("reconcileStandingOrders", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
            }
        }

        /// <summary>
        /// EOD: the day's report for each merchant of EODMerchantIDs that had standing orders this month.
        /// </summary>
        private void sendEODReports(Global g, DateTime now)
        {
            try
            {
                g.Log("sendEODReports", "START", "EODMerchantIDs : " + g.EODMerchantIDs, DateTime.Now);
                // Merchants are selected by the six-digit year-month (yyyyMM); their reports cover
                // the day given as yyyyMMdd. Both come from the tick's time.
                List<StandingOrder> merchants = g.getSOsPermerchant(now.ToString("yyyyMM"), g.EODMerchantIDs) ?? new List<StandingOrder>();
                foreach (StandingOrder so in merchants)
                {
                    // The report result is only logged. Because EOD runs once a day, a failed send
                    // is not retried that day.
                    g.Log("sendEODReports", "Report", "MerchantID : " + so.MerchantID + ", result : " + g.sendSOReport(so.MerchantID.ToString(), "MerchantID", now.ToString("yyyyMMdd")), DateTime.Now);
                }
                g.Log("sendEODReports", "END", "Merchants : " + merchants.Count, DateTime.Now);
            }
            catch (Exception ex)
            {
                g.Log("sendEODReports", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
            }
        }
    }
}
