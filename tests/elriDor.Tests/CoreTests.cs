/*
 * Checks Global's rules that need no host, through getInstance and AESEncDecryption: credit-limit
 * windows, long SMS encoding, business days and month ends, one instance per mode, and AES round
 * trips. Each case builds its own inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using elriDor;
using elriDor.Model;
using Xunit;

/// <summary>
/// The rules that need no host: credit limits, SMS segments, the calendar, the instances and AES.
/// </summary>
public class CoreTests
{
    /// <summary>
    /// One credit of 30 from ten days back and one of 40 from twelve hours back: the 40 falls
    /// inside the day and the week, the 30 only inside the month.
    /// </summary>
    private static List<Transaction> received()
    {
        // Oldest first, as the database may give them.
        return new List<Transaction>
        {
            new Transaction { CrAmount = 30, TimeStampTreated = DateTime.Now.AddDays(-10) },
            new Transaction { CrAmount = 40, TimeStampTreated = DateTime.Now.AddHours(-12) }
        };
    }

    [Fact]
    public void CheckCreditLimitsTestsTheFirstEnforcedWindowNewestFirst()
    {
        Global g = Global.getInstance("false");
        // For the month, 30 + 40 + 50 = 120 is over 100, while the daily 40 + 50 = 90 stays under
        // 1000, so the monthly message comes back.
        Assert.Equal("monthly limit exceeded", g.CheckCreditLimits(received(), 50, new Wallet { MaxMonthlyAmountReceived = 100, MaxDailyAmountReceived = 1000 }));
        // 30 + 40 + 20 = 90 fits a monthly limit of 100.
        Assert.Equal("", g.CheckCreditLimits(received(), 20, new Wallet { MaxMonthlyAmountReceived = 100 }));
        // Newest first: 40 within the week stays under 60; the 30 of ten days ago adds up outside the window.
        Assert.Equal("", g.CheckCreditLimits(received(), 0, new Wallet { MaxWeeklyAmountReceived = 60 }));
        // 40 + 25 = 65 breaks a weekly or daily limit of 60.
        Assert.Equal("weekly limit exceeded", g.CheckCreditLimits(received(), 25, new Wallet { MaxWeeklyAmountReceived = 60 }));
        Assert.Equal("daily limit exceeded", g.CheckCreditLimits(received(), 25, new Wallet { MaxDailyAmountReceived = 60 }));
        // Each window is enforced whatever the others are, and the amount alone counts too.
        Assert.Equal("weekly limit exceeded", g.CheckCreditLimits(received(), 25, new Wallet { MaxMonthlyAmountReceived = 1000, MaxWeeklyAmountReceived = 60 }));
        // With no history, the incoming 70 alone is over the daily 60.
        Assert.Equal("daily limit exceeded", g.CheckCreditLimits(new List<Transaction>(), 70, new Wallet { MaxMonthlyAmountReceived = 1000, MaxDailyAmountReceived = 60 }));
        // A wallet with no limits set accepts any amount, and a null list gives "error".
        Assert.Equal("", g.CheckCreditLimits(received(), 1000000, new Wallet()));
        Assert.Equal("error", g.CheckCreditLimits(null, 1, new Wallet()));
    }

    [Fact]
    public void GetLongMessageSplitsIntoNumberedSegmentsOf153()
    {
        // 153 A's fill the first segment and 47 B's the second; each character appears as two hex
        // digits, 41 for A and 42 for B.
        string message = new string('A', 153) + new string('B', 47);
        string hex = Global.getInstance("false").GetLongMessage(message);
        Assert.Equal("000040050003C8" + "02" + "01" + string.Concat(Enumerable.Repeat("41", 153))
            + "050003C8" + "02" + "02" + string.Concat(Enumerable.Repeat("42", 47)), hex);
    }

    [Fact]
    public void BusinessDaysAndMonthEnds()
    {
        // A Saturday and the Sunday after it are not business days, but the Monday is; February 28
        // ends the month only in a common year, and February 29 in a leap year.
        Global g = Global.getInstance("true");
        Assert.False(g.IsBusinessDay(new DateTime(2026, 12, 12)));
        Assert.False(g.IsBusinessDay(new DateTime(2026, 12, 13)));
        Assert.True(g.IsBusinessDay(new DateTime(2026, 12, 14)));
        Assert.True(g.IsEndOfMonth(new DateTime(2023, 2, 28)));
        Assert.False(g.IsEndOfMonth(new DateTime(2024, 2, 28)));
        Assert.True(g.IsEndOfMonth(new DateTime(2024, 2, 29)));
    }

    [Fact]
    public void GetInstanceGivesOneInstanceForEachMode()
    {
        // The seven modes each give their own instance and a repeated mode gives the same one. The
        // lookup is case-sensitive, so "eow" gives null, and null throws NullReferenceException.
        string[] modes = { "false", "true", "", "EOW", "Scheduled", "EOM", "EOD" };
        Assert.Equal(7, modes.Select(m => Global.getInstance(m)).Distinct().Count());
        Assert.Same(Global.getInstance("EOW"), Global.getInstance("EOW"));
        Assert.Null(Global.getInstance("eow"));
        Assert.Throws<NullReferenceException>(() => Global.getInstance(null));
    }

    [Fact]
    public void AesIsDeterministicAndKeyed()
    {
        // The same key and text give the same cipher text, and a different key gives another.
        // Decryption restores the IBAN, an empty input decrypts to empty, and a wrong key throws.
        AESEncDecryption aes = new AESEncDecryption();
        string cipher = aes.AesEncryptString("CY21002001950000357001234567", "IBAN_KEY_PLCHLDR");
        Assert.Equal(cipher, aes.AesEncryptString("CY21002001950000357001234567", "IBAN_KEY_PLCHLDR"));
        Assert.NotEqual(cipher, aes.AesEncryptString("CY21002001950000357001234567", ""));
        Assert.Equal("CY21002001950000357001234567", aes.AesDecryptString(cipher, "IBAN_KEY_PLCHLDR"));
        Assert.Equal("", aes.AesDecryptString("", "any"));
        Assert.ThrowsAny<Exception>(() => aes.AesDecryptString(cipher, "another key"));
    }
}
