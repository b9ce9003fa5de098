-- A small data set for a run against the stand-ins of stubs/ (all on this machine). Encrypted values
-- are AESEncDecryption's, each under the key its reader decrypts with.

insert into SOExec_Config (srv_RTMsTimeDelay, srv_EOBDMsTimeDelay, srv_RecMsTimeDelay, srv_EOWMsTimeDelay, srv_ScheduledMsTimeDelay,
    srv_EOMMsTimeDelay, srv_EODMsTimeDelay, dateCreated, dateTreated, srv_minutesToNotifyMaintenance, srv_autoSwitch, EOBDTime, EOWTime,
    EOWDay, EOMTime, EODTime, ScheduledTime, ExtTrsfTime, ContactPhoneNumber)
values (10000, 60000, 15000, 60000, 60000, 60000, 60000, '20260101000000', '20260101000000', 5, true, '17', '17', 'FRIDAY', '23', '23',
    '12', '10', '+35722000000');
insert into SysConfig (mobileNbrsToAlert, emailsToAlert, ixriRioOpEmail, ixriRioITEmail)
values ('+35799111111', 'alerts@localhost', 'operations@localhost', 'it@localhost');
insert into SMS_Config (SMSSender, SMSSenderID, SMSUsername, SMSPassword)
values ('http://localhost:58081/ElbaridService.asmx', 'ixriRio', 'soexec', 'zBh36Yp0FuyPVTyUZol22w==');
insert into SOExec_SrvDetails (srv_name, srv_status, srv_dateCreated, srv_dateProcessed, srv_TreatedBy, priority, isProduction)
values ('SOExec', 'ON', stamp17(), stamp17(), 0, 1, false);
insert into SysAccounts (Description, AccountNo, Balance, Status, DateChanged)
values ('ixriRio settlement account', 'maSVNAv+AhNV456tO1DZRMj+hc6M/a6wwxvFac52mwE=', 100000, 'active', '260101000000000');

insert into Utilities (utilityKey, utilityValue, isProduction) values
    ('astroBankApiURI', 'http://localhost:58080', false), ('client_id', 'soexec-client', false), ('client_secret', 'soexec-secret', false),
    ('grant_type', 'password', false), ('scope', 'payments', false), ('username', 'ixririo', false), ('password', 'bank+pass&word', false),
    ('POSTToken', '/oauth2/token', false), ('POSTInitiatePayment', '/payments', false), ('POSTSubmitPayment', '/payments/PaymentID/submit', false),
    ('GETPayment', '/payments/PaymentID', false),
    ('PRODUCTION_astroBankApiURI', 'http://localhost:58080', true), ('PRODUCTION_client_id', 'soexec-client', true),
    ('PRODUCTION_client_secret', 'soexec-secret', true), ('PRODUCTION_grant_type', 'password', true), ('PRODUCTION_scope', 'payments', true),
    ('PRODUCTION_username', 'ixririo', true), ('PRODUCTION_password', 'bank+pass&word', true), ('PRODUCTION_POSTToken', '/oauth2/token', true),
    ('PRODUCTION_POSTInitiatePayment', '/payments', true), ('PRODUCTION_POSTSubmitPayment', '/payments/PaymentID/submit', true),
    ('PRODUCTION_GETPayment', '/payments/PaymentID', true);

insert into MAIL_Parameters (SMTP_IP, SMTP_Port, MAIL_FROM) values ('localhost', 2525, 'soexec@localhost');
insert into Blob_SAS_Tokens (SAS_Token, Token_Status, System) values ('http://127.0.0.1:10000/devstoreaccount1/merchantlogos?sv=2018-03-28&ss=b&srt=sco&sp=rwdlac&se=2099-12-31T00%3A00%3A00Z&sig=igOpEEm5K7J1cVhOd6s%2BqtoYb3yjByMDmcLhbS5dEw4%3D', 'Active', 'BO');

insert into EXTERNAL_TRANSFER_BANKS (BIC, BankName, country) values ('BCYPCY2N', 'BANK OF CYPRUS', 'CY'), ('ASTRCY2N', 'ASTROBANK', 'CY');
insert into IBAN_Banks (Country, BankCode, IBAN_BIC, Institution_name) values ('CY', '002', 'BCYPCY2N', 'BANK OF CYPRUS PUBLIC COMPANY LTD'),
    ('CY', '005', 'ASTRCY2N', 'ASTROBANK PUBLIC COMPANY LTD');

insert into MERCHANT_MASTER (MerchantName, MerchantEmail, ImageUrl, ReportType, AuthCodeColumnVisibility) values
    ('Kafeneio Nikos', 'nikos@localhost', 'merchantlogos/merchant.png', '', 'true'),
    ('Wallet Traders', 'wallet@localhost', 'merchantlogos/merchant.png', '', 'false'),
    ('Prepaid Kiosk', 'kiosk@localhost', 'merchantlogos/merchant.png', '', 'false'),
    ('CSC Merchant', 'csc@localhost', 'merchantlogos/merchant.png', '', 'false');
insert into merchant_so (MerchantID, BankID, Name, IBAN, SOType, Status, SOMinAmount, SOMinAmount_LimitDays, LASTSODATE, isWalletSO, isPrepaid,
    ReceiverPhone) values
    (1, 1, 'ΝΙΚΟΣ ΚΑΦΕΝΕΙΟ ΛΤΔ', 'ymv8vzjVdU2xp2fpUE1mqryM4aEt/gmBffKmys2cDmU=', 'RT', 'ACTIVE', 0, 0, null, false, false, '4aHa8cNrIyg6kXbYUHdAGw=='),
    (2, null, 'Wallet Traders', '8ZYkT6K+lsj82ghRY8IV7A==', 'RT', 'ACTIVE', 0, 0, null, true, false, '4aHa8cNrIyg6kXbYUHdAGw=='),
    (3, null, 'Prepaid Kiosk', '', 'RT', 'ACTIVE', 0, 0, null, false, true, '4aHa8cNrIyg6kXbYUHdAGw=='),
    (4, 2, 'CSC Merchant', 'Hmy36rKj8txm+8z2+Esc25KOID9GP3UTF74THWBLQnk=', 'EOBD', 'ACTIVE', 0, 0, null, false, false, '4aHa8cNrIyg6kXbYUHdAGw==');
insert into Merchant_Customizations (MerchantID, ObjectFormat, SOReportCustomizations) values (1, 'JSON', '{"BranchCode":"store_id"}');
insert into Merchant_CustomBranch (MerchantID, BranchCode, BranchName) values (1, 'S01', 'Nicosia Centre');

insert into user_master (fname, lname, mobileNo) values ('Eleni', 'Georgiou', '+35799444444');
insert into WALLETS (UserID, Number, Type, Balance, HeldBalance, MaxBalanceAmount, MaxMonthlyAmountReceived, MaxWeeklyAmountReceived,
    MaxDailyAmountReceived) values (1, 'W-000100', 'PERSONAL', 100, 0, 5000, 3000, 0, 0);

-- Approved credits from an hour ago, one standing order of each kind (two for the CSC merchant's EOBD one).
insert into transactions (TranSimID, MerchantID, Amount, CrAmount, Commission, Fee, Tips, Currency, Status, TimeStampTreated, type,
    SenderName, SenderPhone, ReasonForTransfer, AdditionalInfo, ReferenceNo, CustomerName, CustomerSurname)
select v.id, v.merchant, v.amount, v.amount, v.commission, v.fee, 0, 'EUR', 'APPROVED',
    to_char(now() - interval '1 hour', 'YYMMDDHH24MISS') || '000', v.type, 'Andreas Ioannou', 'QkZq20pcIj3qSS2KXwwIfg==', 'Coffee',
    '{"store_id":"S01"}', 'REF' || v.id, 'Andreas', 'Ioannou'
from (values ('1000000101', 1, 50.00, 1.00, 0.50, 'WALLETTOMERCHANTPUSH'), ('1000000201', 2, 40.00, 0.80, 0, 'WALLETTOMERCHANTPUSH'),
    ('1000000301', 3, 30.00, 0.60, 0, 'WALLETTOMERCHANTPUSH'), ('1000000401', 4, 20.00, 0.40, 0, 'WALLETTOMERCHANTPUSH'),
    ('1000000402', 4, 25.00, 0.50, 0, 'WALLETTOMERCHANTPUSH')) as v(id, merchant, amount, commission, fee, type);
