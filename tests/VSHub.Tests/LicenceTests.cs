/*
 * Drives the trial check through the FirstRun record under Software\ViEmu in the current user
 * hive. The first run writes a start date and later runs keep it. A record that is thirty days
 * old, deleted, not a date, or five days in the future ends the trial. Registration is refused
 * whatever name and key are stored.
 */
using System;
using System.Globalization;
using Microsoft.Win32;
using VSHub;
using Xunit;

public class LicenceTests
{
    static RegistryKey ProductKey()
    {
        return Registry.CurrentUser.CreateSubKey(@"Software\ViEmu");
    }

    [Fact]
    public void FirstRunStartsTheTrialAndTheRecordIsWrittenOnce()
    {
        TestEnvironment.FirstStart();
        TestEnvironment.RunLicenceSteps();
        Assert.True(Hub.Get().IsViEmuActive());

        string strTenDaysAgo = DateTime.Today.AddDays(-10).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // A start date ten days back is still inside the trial, and the second run must leave it
        // as written.
        ProductKey().SetValue("FirstRun", strTenDaysAgo);
        TestEnvironment.RunLicenceSteps();
        Assert.Equal(strTenDaysAgo, ProductKey().GetValue("FirstRun"));
        Assert.True(Hub.Get().IsViEmuActive());
    }

    [Theory]
    [InlineData("expired")]
    [InlineData("missing")]
    [InlineData("unreadable")]
    [InlineData("future")]
    public void TrialEndsWithAnExpiredMissingOrBadRecord(string _strRecord)
    {
        TestEnvironment.FirstStart();
        TestEnvironment.RunLicenceSteps();
        using (RegistryKey qKey = ProductKey())
        {
            if (_strRecord == "missing")
            {
                qKey.DeleteValue("FirstRun");
            }
            else
            {
                DateTime date = DateTime.Today.AddDays(_strRecord == "future" ? 5 : -30);
                // "future" stores a date five days ahead and "expired" one thirty days back.
                // "unreadable" stores text that is not a date.
                qKey.SetValue("FirstRun", _strRecord == "unreadable" ? "soon" : date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            }
        }
        // This runs after the record is changed, so the altered value is the one judged.
        Module1.ark(Hub.Get().GetProductData());
        Assert.False(Hub.Get().IsViEmuActive());
    }

    [Fact]
    public void RegistrationIsRefusedForAnyStoredKey()
    {
        TestEnvironment.FirstStart();
        TestEnvironment.RunLicenceSteps();
        Assert.False(Module1.vep_CheckRegistered());
        ProductKey().SetValue("LicenseName", "A. User");
        ProductKey().SetValue("LicenseKey", "0000-1111-2222-3333");
        Assert.False(Module1.vep_CheckRegistered());
        // A refused registration leaves the licensee name empty.
        Assert.Equal("", Hub.Get().GetLicenseeName());
    }
}
