/*
 * Checks that HistoryRetentionSettings refuses to save day counts outside its ranges and that Load
 * falls back to defaults when the stored JSON breaks them. It also checks that LicenseService
 * starts on the Free tier with a three-device limit and rejects a blank key. The settings tests
 * write the real per-user application data file.
 */
using WelraLin.Services;
using Xunit;

namespace WelraLin.Tests;

public class SettingsAndLicenceTests
{
    [Fact]
    public void RetentionSave_RefusesOutOfRangeValuesAndKeepsGoodOnes()
    {
        // Each pair breaks one rule: raw too low, raw too high, hourly below raw (30, 29), hourly
        // too high; (30, 30) below shows equal values pass.
        foreach (var (raw, hourly) in new[] { (0, 10), (366, 400), (30, 29), (30, 3651) })
            Assert.Throws<ArgumentOutOfRangeException>(() => new HistoryRetentionSettings { RawDays = raw, HourlyDays = hourly }.Save());

        new HistoryRetentionSettings { RawDays = 30, HourlyDays = 30 }.Save();
        var loaded = HistoryRetentionSettings.Load();
        Assert.Equal((30, 30), (loaded.RawDays, loaded.HourlyDays));
    }

    [Fact]
    public void RetentionLoad_IgnoresAFileWithOutOfRangeValues()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelraLin", "history-retention.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // HourlyDays 10 is below RawDays 30, the same rule the (30, 29) case breaks on save.
        File.WriteAllText(path, "{\"RawDays\":30,\"HourlyDays\":10}");

        var loaded = HistoryRetentionSettings.Load();

        // Both values revert to the defaults, not just the offending one.
        Assert.Equal((7, 365), (loaded.RawDays, loaded.HourlyDays));
    }

    [Fact]
    public async Task Licence_NewInstallationIsFreeWithThreeDevices()
    {
        LicenseService.Load();
        Assert.Equal(LicenseTier.Free, LicenseService.Current.Tier);
        // The argument is the current device count, so with 2 a third is allowed and with 3 a
        // fourth is refused.
        Assert.True(LicenseService.CanAddDevice(2, out _));
        Assert.False(LicenseService.CanAddDevice(3, out var message));
        Assert.StartsWith("Your Free licence allows up to 3 monitored devices.", message);

        // A whitespace-only key is rejected with this message and leaves the tier unchanged.
        Assert.Equal((false, "Enter a licence key."), await LicenseService.ActivateAsync("   "));
        Assert.Equal(LicenseTier.Free, LicenseService.Current.Tier);

        var (ok, _) = await LicenseService.DeactivateAsync();
        Assert.True(ok);
        Assert.Equal(3, LicenseService.Current.DeviceLimit);
    }
}
