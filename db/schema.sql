-- The SOExec database, in PostgreSQL's dialect: the tables and columns the service reads and
-- writes, and one function for each stored procedure it calls (stubs/SqlClient calls a procedure
-- as "select * from Name(param => value, ...)"). Stamps are text: yyyyMMddHHmmssfff, or
-- yyMMddHHmmssfff where the code parses the two-digit year.

create table SOExec_Config (id serial primary key, srv_RTMsTimeDelay int, srv_EOBDMsTimeDelay int, srv_RecMsTimeDelay int,
    srv_EOWMsTimeDelay int, srv_ScheduledMsTimeDelay int, srv_EOMMsTimeDelay int, srv_EODMsTimeDelay int, dateCreated text,
    dateTreated text, srv_minutesToNotifyMaintenance int, srv_autoSwitch boolean, EOBDTime text, EOWTime text, EOWDay text,
    EOMTime text, EODTime text, ScheduledTime text, ExtTrsfTime text, ContactPhoneNumber text);
create table SysConfig (id serial primary key, mobileNbrsToAlert text, emailsToAlert text, ixriRioOpEmail text, ixriRioITEmail text);
create table SMS_Config (id serial primary key, SMSSender text, SMSSenderID text, SMSUsername text, SMSPassword text);
create table SOExec_SrvDetails (id serial primary key, srv_name text, srv_status text, srv_dateCreated text, srv_dateProcessed text,
    srv_TreatedBy int, priority int, isProduction boolean);
create table SOExec_Logs (id serial primary key, srv_Name text, eventName text, eventType text, description text, date text);
create table Modules_Notifications (id serial primary key, module_name text, subject text, body text, priority int, date timestamp,
    isNotificationPopUp boolean, isRead boolean, dateGenerated text);
create table SysAccounts (id serial primary key, Description text, AccountNo text, Balance numeric, Status text, DateChanged text);
create table Utilities (id serial primary key, utilityKey text, utilityValue text, isProduction boolean);
create table EXTERNAL_TRANSFER_BANKS (id serial primary key, BIC text, BankName text, country text);
create table IBAN_Banks (id serial primary key, Country text, BankCode text, IBAN_BIC text, Institution_name text);
create table MERCHANT_MASTER (MerchantID serial primary key, MerchantName text, MerchantEmail text, ImageUrl text, ReportType text,
    AuthCodeColumnVisibility text, PrepaidBalance numeric default 0);
create table merchant_so (id serial primary key, MerchantID int, BankID int, Name text, IBAN text, SOType text, Status text,
    SOMinAmount numeric, SOMinAmount_LimitDays int, LASTSODATE text, isWalletSO boolean default false,
    isPrepaid boolean default false, ReceiverPhone text);
create table Merchant_Customizations (id serial primary key, MerchantID int, ObjectFormat text, SOReportCustomizations text);
create table Merchant_CustomBranch (id serial primary key, MerchantID int, BranchCode text, BranchName text);
create table user_master (UserID serial primary key, fname text, lname text, mobileNo text);
create table WALLETS (id serial primary key, UserID int, Number text, Type text, Balance numeric default 0, HeldBalance numeric default 0,
    MaxBalanceAmount numeric default 0, MaxMonthlyAmountReceived numeric default 0, MaxWeeklyAmountReceived numeric default 0,
    MaxDailyAmountReceived numeric default 0);
-- A credit to a merchant (MerchantID) or to a wallet user (UserID).
create table transactions (TranID serial primary key, TranSimID text, MerchantID int, UserID int, Amount numeric, CrAmount numeric,
    Commission numeric default 0, Fee numeric default 0, Tips numeric default 0, Currency text, Status text, TimeStampTreated text,
    isReconciled int default 0, type text, SenderName text, SenderPhone text, ReasonForTransfer text, AdditionalInfo text,
    ReferenceNo text, Branch text, MerchantUser text, MerchantUserType text, AuthenticationCode text, CustomerName text,
    CustomerSurname text);
create table SO_History (id serial primary key, MerchantID int, MerchantSOID int, IBAN text, SOType text, TotalAmount numeric,
    TotalNbrOfRecords int, DateCreated text, XLSFilePath text, MapToTrans text, IsExecuted boolean, SOUniqueNumber text,
    TotalCommission numeric, TotalFee numeric);
create table External_Payments (id serial primary key, PaymentType text, MapToTrans text, PaymentId text, PaymentStatus text,
    PaymentIBAN text, ContactPhoneNumber text, TotalAmount numeric, TotalAmountCCY text, ExchangeRate text, ExpiryDate text,
    ResponseMessage text, BeneficiaryDetails text, TransactionDetails text, Charges text, Auth text, TransactionHistoryList text,
    DateCreated text, DateModified text);
create table ExPay_API_Tokens (id serial primary key, token_type text, access_token text, expires_in text, scope text, refresh_Token text,
    DateCreated text, refresh_token_expires_in text, consented_on text);
create table ExPay_API_Requests (id serial primary key, methodType text, URL text, contentType text, body text, headers text, response text,
    requireAuthorization boolean, DateCreated text, httpStatus text);
create table Blob_SAS_Tokens (id serial primary key, SAS_Token text, Token_Status text, System text);
create table MAIL_Parameters (id serial primary key, SMTP_IP text, SMTP_Port int, MAIL_FROM text);

create function stamp17() returns text language sql as $$ select to_char(clock_timestamp(), 'YYYYMMDDHH24MISSMS') $$;

-- What the merchant receives for a transaction.
create function netAmount(t transactions) returns numeric language sql as $$ select t.CrAmount - t.Commission - t.Fee + t.Tips $$;

-- One row per approved, unreconciled credit of an active standing order of that type that no SO_History row maps yet.
create function GetMerchantPaymentsHistory(SOType text) returns table (MerchantID int, SOID int, CrAmount numeric, iban text, BIC text,
    Name text, country text, currency text, commission numeric, Tips numeric, RealCommission numeric, CommissionLimit numeric,
    AgreementEffectDate text, CommissionExpiryDate text, CommissionAgreementEffectDate text, TranType text, SenderName text,
    isWalletSO boolean, TranSimID text, ReasonForTransfer text, BankName text, ReceiverPhone text, LastSOExecutionDate text,
    SOMinAmount_LimitDays int, isStaticCommission boolean, PhiloDiscount numeric, PhiloCardType text, TrxDate text, isPrepaid boolean,
    Fee numeric)
language sql as $$
    select t.MerchantID, s.id, t.CrAmount, s.IBAN, b.BIC, s.Name, b.country, t.Currency, t.Commission, t.Tips, null::numeric, null::numeric,
        null, null, null, t.type, t.SenderName, s.isWalletSO, t.TranSimID, t.ReasonForTransfer, b.BankName, s.ReceiverPhone, s.LASTSODATE,
        s.SOMinAmount_LimitDays, false, null::numeric, null, t.TimeStampTreated, s.isPrepaid, t.Fee
    from transactions t
    join merchant_so s on s.MerchantID = t.MerchantID and s.Status = 'ACTIVE' and s.SOType = GetMerchantPaymentsHistory.SOType
    left join EXTERNAL_TRANSFER_BANKS b on b.id = s.BankID
    where t.Status = 'APPROVED' and t.isReconciled = 0 and t.CrAmount > 0
      and not exists (select 1 from SO_History h where t.TranSimID = any (string_to_array(h.MapToTrans, ',')))
    order by t.TranID
$$;

-- Bank standing orders not yet executed whose payment the bank has executed.
create function GetPendingStandingOrders() returns table (ID int, MerchantID int, MerchantSOID int, IBAN text, SOType text, TotalAmount numeric,
    TotalFee numeric, TotalNbrOfRecords int, MapToTrans text, XLSFilePath text, DateCreated text, IsExecuted boolean, SOUniqueNumber text,
    PaymentId text, PaymentStatus text)
language sql as $$
    select h.id, h.MerchantID, h.MerchantSOID, h.IBAN, h.SOType, h.TotalAmount, h.TotalFee, h.TotalNbrOfRecords, h.MapToTrans, h.XLSFilePath,
        h.DateCreated, h.IsExecuted, h.SOUniqueNumber, p.PaymentId, p.PaymentStatus
    from SO_History h join External_Payments p on p.MapToTrans = h.MapToTrans
    where not h.IsExecuted and p.PaymentStatus = 'EXECUTED'
    order by h.id
$$;

create function GetMerchantCommissionCumulation() returns table (MerchantUserID text, commissionSum numeric)
language sql as $$
    select t.MerchantID::text, sum(t.Commission) from transactions t
    where t.MerchantID is not null and t.Status = 'APPROVED' group by t.MerchantID order by t.MerchantID
$$;

-- The credits a user received since the stamp.
create function GetCreditLimit(StatusApproved text, UserID int, timestampTreated text) returns table (TranID int, TranSimID text, Amount numeric,
    CrAmount numeric, Status text, TimeStampTreated text)
language sql as $$
    select t.TranID, t.TranSimID, t.Amount, t.CrAmount, t.Status, t.TimeStampTreated from transactions t
    where t.UserID = GetCreditLimit.UserID and t.Status = StatusApproved and t.CrAmount > 0 and t.TimeStampTreated >= GetCreditLimit.timestampTreated
$$;

-- The current balance row, then the held balance row.
create function GetUserBalance(StatusApproved text, UserID int) returns table (Balance numeric)
language sql as $$
    select b.Balance from WALLETS w, lateral (values (1, w.Balance), (2, w.HeldBalance)) as b(n, Balance)
    where w.UserID = GetUserBalance.UserID order by b.n
$$;

-- Marks the standing order's transactions reconciled and returns their count and net total; no row when none is left.
create function reconcileTransactions(TranSimIDS text, MerchantID int) returns table (n int, amount numeric, commission numeric, fee numeric)
language plpgsql as $$
#variable_conflict use_column
begin
    select count(*), sum(netAmount(t)), sum(t.Commission), sum(t.Fee) into n, amount, commission, fee from transactions t
    where t.TranSimID = any (string_to_array(reconcileTransactions.TranSimIDS, ',')) and t.isReconciled = 0
      and (reconcileTransactions.MerchantID is null or t.MerchantID = reconcileTransactions.MerchantID);
    if n = 0 then
        return;
    end if;
    update transactions set isReconciled = 1 where TranSimID = any (string_to_array(reconcileTransactions.TranSimIDS, ','));
    return next;
end $$;

-- A merchant's standing order paid into a wallet: the wallet user is credited, the standing order written as executed.
create function reconcileWalletSO(TranSimIDS text, WalletUserID int, MerchantSOID int, MerchantID int, SOType text, SOUniqueNumber text,
    WalletUserName text, WalletIBAN text, WalletMobileNo text, TotalNbrOfRecords int, XLSFilePath text) returns table (Balance numeric)
language plpgsql as $$
#variable_conflict use_column
declare r record;
begin
    select * into r from reconcileTransactions(reconcileWalletSO.TranSimIDS, reconcileWalletSO.MerchantID);
    if not found then
        return;
    end if;
    update WALLETS set Balance = Balance + r.amount where UserID = WalletUserID;
    insert into transactions (TranSimID, UserID, Amount, CrAmount, Currency, Status, TimeStampTreated, isReconciled, type, SenderName)
    values (SOUniqueNumber, WalletUserID, r.amount, r.amount, 'EUR', 'APPROVED', substr(stamp17(), 3), 1, 'SOTOWALLET', WalletUserName);
    insert into SO_History (MerchantID, MerchantSOID, IBAN, SOType, TotalAmount, TotalNbrOfRecords, DateCreated, XLSFilePath, MapToTrans,
        IsExecuted, SOUniqueNumber, TotalCommission, TotalFee)
    select MerchantID, MerchantSOID, w.Number, SOType, r.amount, TotalNbrOfRecords, stamp17(), XLSFilePath, TranSimIDS, true,
        SOUniqueNumber, r.commission, r.fee from WALLETS w where w.UserID = WalletUserID;
    return query select w.Balance from WALLETS w where w.UserID = WalletUserID;
end $$;

-- A merchant's standing order paid into its prepaid account.
create function ReconcilePrepaidSO(TranSimIDS text, MerchantSOID int, MerchantID int, SOType text, SOUniqueNumber text, TotalNbrOfRecords int,
    TotalPhiloshopicCommission numeric, TotalPhiloshopicSOAmount numeric, XLSFilePath text) returns table (Balance numeric)
language plpgsql as $$
#variable_conflict use_column
declare r record;
begin
    select * into r from reconcileTransactions(ReconcilePrepaidSO.TranSimIDS, ReconcilePrepaidSO.MerchantID);
    if not found then
        return;
    end if;
    update MERCHANT_MASTER set PrepaidBalance = PrepaidBalance + r.amount where MerchantID = ReconcilePrepaidSO.MerchantID;
    insert into SO_History (MerchantID, MerchantSOID, IBAN, SOType, TotalAmount, TotalNbrOfRecords, DateCreated, XLSFilePath, MapToTrans,
        IsExecuted, SOUniqueNumber, TotalCommission, TotalFee)
    values (MerchantID, MerchantSOID, '', SOType, r.amount, TotalNbrOfRecords, stamp17(), XLSFilePath, TranSimIDS, true, SOUniqueNumber,
        r.commission, r.fee);
    return query select m.PrepaidBalance from MERCHANT_MASTER m where m.MerchantID = ReconcilePrepaidSO.MerchantID;
end $$;

-- A bank standing order the bank has executed: written as executed, paid out of the system account.
create function reconcileSO(TranSimIDS text) returns table (Balance numeric)
language plpgsql as $$
#variable_conflict use_column
declare r record; total numeric;
begin
    update SO_History set IsExecuted = true where MapToTrans = reconcileSO.TranSimIDS and not IsExecuted returning TotalAmount into total;
    if total is null then
        return;
    end if;
    select * into r from reconcileTransactions(reconcileSO.TranSimIDS, null);
    update SysAccounts set Balance = Balance - total where Status = 'active';
    return query select a.Balance from SysAccounts a where a.Status = 'active' order by a.id limit 1;
end $$;

-- The payments of one standing order (SOUniqueNumber), or of a merchant's standing orders of a day (yyyyMMdd) or month (yyyyMM).
create function GetSOPaymentDetails(SOIdentifierValue text, SOIdentifierType text, CurrentDate text) returns table (MerchantID int,
    MerchantName text, MerchantEmail text, ImageUrl text, ReportType text, AuthCodeColumnVisibility text, SOReference text, PaymentMode text,
    NbrOfTransactions int, BeneficiaryIBAN text, BeneficiaryName text, ReceiverName text, BankName text, DateTime text, TranID int,
    TranSimID text, TranDateTime text, Amount numeric, GrossAmount numeric, NetAmount numeric, commission numeric, CommissionValue numeric,
    Rate numeric, Fee numeric, Tips numeric, Currency text, type text, senderName text, senderPhone text, ReasonForTransfer text,
    AdditionalInfo text, ReferenceNo text, Branch text, MerchantUser text, MerchantUserType text, AuthenticationCode text,
    CustomerName text, CustomerSurname text)
language sql as $$
    select m.MerchantID, m.MerchantName, m.MerchantEmail, m.ImageUrl, m.ReportType, m.AuthCodeColumnVisibility, h.SOUniqueNumber, h.SOType,
        h.TotalNbrOfRecords, h.IBAN, s.Name, s.Name, b.BankName,
        to_char(to_timestamp(left(h.DateCreated, 12), 'YYYYMMDDHH24MI'), 'YYYY/MM/DD HH24:MI'), t.TranID, t.TranSimID,
        to_char(to_timestamp(left(t.TimeStampTreated, 10), 'YYMMDDHH24MI'), 'YYYY/MM/DD HH24:MI'), t.Amount, t.CrAmount, netAmount(t),
        t.Commission, round(100 * t.Commission / nullif(t.CrAmount, 0), 2), round(100 * t.Commission / nullif(t.CrAmount, 0), 2), t.Fee, t.Tips,
        t.Currency, t.type, t.SenderName, t.SenderPhone, t.ReasonForTransfer, t.AdditionalInfo, t.ReferenceNo, t.Branch, t.MerchantUser,
        t.MerchantUserType, t.AuthenticationCode, t.CustomerName, t.CustomerSurname
    from SO_History h
    join MERCHANT_MASTER m on m.MerchantID = h.MerchantID
    left join merchant_so s on s.id = h.MerchantSOID
    left join EXTERNAL_TRANSFER_BANKS b on b.id = s.BankID
    join transactions t on t.TranSimID = any (string_to_array(h.MapToTrans, ',')) and t.MerchantID = h.MerchantID
    where case SOIdentifierType when 'SOUniqueNumber' then h.SOUniqueNumber = SOIdentifierValue
        else h.MerchantID::text = SOIdentifierValue and h.DateCreated like CurrentDate || '%' end
    order by h.id, t.TranID
$$;

-- The bank of an IBAN, by its country and the bank code that follows the check digits.
create function GetBICFromIBAN(BeneficiaryIBAN text) returns table (IBAN_BIC text, Institution_name text)
language sql as $$
    select d.IBAN_BIC, d.Institution_name from IBAN_Banks d
    where d.Country = left(BeneficiaryIBAN, 2) and substr(BeneficiaryIBAN, 5, length(d.BankCode)) = d.BankCode
$$;

-- Each listed merchant's standing orders of the month: their transactions and fees.
create function getSOsPermerchant(CurrentDate text, EODMerchantIDs text) returns table (MerchantID int, MapToTrans text, TotalFee numeric)
language sql as $$
    select h.MerchantID, string_agg(h.MapToTrans, ','), sum(h.TotalFee) from SO_History h
    where h.DateCreated like CurrentDate || '%' and h.MerchantID::text = any (string_to_array(EODMerchantIDs, ','))
    group by h.MerchantID order by h.MerchantID
$$;
