/*
 * Drives Global's bank standing-order and SMS flows against the test hosts. Results are checked
 * through Scalar queries on the database and through the lines Sms() returns. Each bank case
 * builds its payment from the first RT record of the payment history, so every case works on the
 * same sample transaction.
 */
using System;
using System.Linq;
using elriDor;
using elriDor.Model;
using Xunit;

/// <summary>
/// Bank standing orders against the bank stand-in, SMS alerts against the SMS stand-in.
/// </summary>
public class BankAndSmsTests : Hosts
{
    /// <summary>
    /// Maps the first RT history record to its own transaction number, which is how the later
    /// queries find it in External_Payments under MapToTrans '1000000101'.
    /// </summary>
    private static SOPaymentRecord bankStandingOrder(Global g)
    {
        SOPaymentRecord record = g.getMerchantPaymentsHistory("RT")[0];
        record.SOType = "RT";
        record.MapToTrans = record.TransactionUniqueNumber;
        return record;
    }

    [Fact]
    public void ABankStandingOrderIsInitiatedAndSubmitted()
    {
        Global g = Loaded("false");
        SOPaymentRecord record = bankStandingOrder(g);
        // A Greek name tests transliteration: the request body carries it as THEOCHARIS BAXEVANIS
        // IDRA in Latin capitals.
        record.BeneficiaryName = "ΘΕΟΧΑΡΗΣ ΜΠΑΞΕΒΑΝΗΣ ΎΔΡΑ";
        Assert.Equal("Payment Initiation And Submission Completed", g.initiatePayment(record, "RT"));
        Assert.Equal(1L, Scalar("select count(*) from ExPay_API_Tokens"));
        Assert.Equal("EXECUTED", Scalar("select PaymentStatus from External_Payments where MapToTrans = '1000000101'"));
        Assert.Equal(48.50m, Scalar("select TotalAmount from External_Payments"));
        string request = (string)Scalar("select body from ExPay_API_Requests where URL = '/payments'");
        Assert.Contains("\"BeneficiaryName\":\"THEOCHARIS BAXEVANIS IDRA\"", request);
        Assert.Contains("\"BeneficiaryBankBIC\":\"BCYPCY2N\"", request);
        // The sample password holds "+" and "&", which reach the bank only URL-encoded.
        Assert.EndsWith("client_secret=****&grant_type=password&scope=payments&username=ixririo&password=****",
            (string)Scalar("select body from ExPay_API_Requests where URL = '/oauth2/token'"));
        // Three logged bank requests got a response with OK or Created, while only one token row
        // is stored.
        Assert.Equal(3L, Scalar("select count(*) from ExPay_API_Requests where response <> '' and httpStatus in ('OK', 'Created')"));
    }

    [Fact]
    public void BankErrorPaths()
    {
        Global g = Loaded("false");
        SOPaymentRecord record = bankStandingOrder(g);
        // A GR account has no row in IBAN_Banks, so no BIC or bank name is found and the payment
        // gives "BICAndName empty".
        record.BeneficiaryAccount = "GR1601101250000000012300695";
        Assert.Equal("BICAndName empty", g.initiatePayment(record, "RT"));

        // With a wrong client secret the token endpoint answers Unauthorized, and the payment ends
        // with "Token is null".
        g.client_secret = "wrong";
        Assert.Equal("Token is null", g.initiatePayment(bankStandingOrder(g), "RT"));
        Assert.Equal("Unauthorized", Scalar("select httpStatus from ExPay_API_Requests where URL = '/oauth2/token'"));

        g = Loaded("false");
        // A token that expired a minute ago is replaced: the payment still completes, and the held
        // access token changes.
        g.APIToken = new Token { token_type = "Bearer", access_token = "expired", expires_in = DateTime.Now.AddMinutes(-1).ToString("yyyyMMddHHmmssfff") };
        Assert.Equal("Payment Initiation And Submission Completed", g.initiatePayment(bankStandingOrder(g), "RT"));
        Assert.NotEqual("expired", g.APIToken.access_token);

        // The SMS count is taken first, so the check after the 500 can show that a payment flagged
        // as ERROR 500 sends no alert.
        int sms = Sms().Count;
        BankControl("{\"submit\":\"endpoint-down\"}");
        Assert.Equal("error 500", g.initiatePayment(bankStandingOrder(g), "RT"));
        Assert.Equal(1L, Scalar("select count(*) from External_Payments where PaymentStatus = 'ERROR 500'"));
        Assert.Equal(sms, Sms().Count);

        // A payment that can't be flagged here sends the SMS alert.
        BankControl("{\"submit\":\"endpoint-down\"}");
        Assert.Equal("Failed to update payment status to error 500", g.submitPayment("P-unknown", "1234"));
        Assert.Contains("\"number\":\"+35799111111\",\"text\":\"SO Payment ID : P-unknown returned HTTP code 500 but was not flagged\"", Sms().Skip(sms).Single());
        // Without a new BankControl call, the same unknown payment now gets an empty submission
        // response instead.
        Assert.Equal("Payment Submission Empty response", g.submitPayment("P-unknown", "1234"));
    }

    [Fact]
    public void SendDirectSmsToOneToSeveralAndLong()
    {
        Global g = Loaded("");
        int sent = Sms().Count;
        // Three calls give four SMS lines: a comma-separated list sends one line per number, so
        // the two-number call fills the second and third lines.
        Assert.True(g.SendDirectSMS("+35799000001", "Standing order paid"));
        Assert.True(g.SendDirectSMS("+35799000002,+35799000003", "To all"));
        // The 200 characters go as type 2, with the text hex-encoded in segments the way
        // GetLongMessage builds it.
        Assert.True(g.SendDirectSMS("+35799000004", new string('x', 200)));
        string[] lines = Sms().Skip(sent).ToArray();
        Assert.Equal(4, lines.Length);
        Assert.Contains("\"number\":\"+35799000001\",\"text\":\"Standing order paid\",\"senderId\":\"ixriRio\",\"type\":\"1\"", lines[0]);
        Assert.Contains("+35799000003", lines[2]);
        Assert.Contains("\"type\":\"2\",\"unicodeMessage\":\"000040050003C8", lines[3]);

        // An invalid number and a wrong SMS password both give false and add no line, so the total
        // stays at four more than before.
        Assert.False(g.SendDirectSMS("not a number", "refused"));
        g.SMSPassword = new AESEncDecryption().AesEncryptString("wrong", "");
        Assert.False(g.SendDirectSMS("+35799000001", "refused"));
        Assert.Equal(sent + 4, Sms().Count);
    }
}
