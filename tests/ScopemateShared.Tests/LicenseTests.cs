/*
 * Checks licence state against a fresh temporary folder that is set as LicenseState.Folder before
 * each test and deleted after it. The cases are no files, an imported file dated a year ahead,
 * licence and trial files dated thirty days ahead, and a trial date that is past or unreadable; in
 * the first three, AnyFeature must stay false.
 */
using System.Globalization;
using ScopemateShared.Models;
using Xunit;

namespace ScopemateShared.Tests;

public sealed class LicenseTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "licence-" + Guid.NewGuid().ToString("N"));

    public LicenseTests()
    {
        Directory.CreateDirectory(_folder);
        LicenseState.Folder = _folder;
    }

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// A feature counts as on if either td or IsEnabled reports it, checked for every FeatureFlag
    /// value.
    /// </summary>
    private static bool AnyFeature() =>
        Enum.GetValues<FeatureFlag>().Any(f => LicenseService2.td(f) || LicenseService2.IsEnabled(f));

    /// <summary>
    /// Writes only the end date, as yyyy-MM-dd in the invariant culture, so the file's content does
    /// not depend on the machine's culture.
    /// </summary>
    private void Write(string name, DateTime end) =>
        File.WriteAllText(Path.Combine(_folder, name), end.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

    [Fact]
    public void NoLicence_EveryFeatureOff()
    {
        Assert.False(LicenseState.ll() || LicenseState.lc() || LicenseState.lm() || LicenseState.ld());
        Assert.Null(LicenseState.ln());
        Assert.False(AnyFeature());
    }

    [Fact]
    public void ImportedWellFormedFile_IsRefusedAndStateStaysUnlicensed()
    {
        // The imported file lies in the test folder under a name other than License.lic or
        // Trial.lic.
        string file = Path.Combine(_folder, "import.lic");
        File.WriteAllText(file, DateTime.Today.AddYears(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        Assert.False(LicenseService.bni(file));
        Assert.False(LicenseState.ll() || LicenseState.lc() || AnyFeature());
    }

    [Fact]
    public void InDateFilesInFolder_AreReadButNeverValid()
    {
        DateTime end = DateTime.Today.AddDays(30);
        Write("License.lic", end);
        Write("Trial.lic", end);
        Assert.True(LicenseState.ll() && LicenseState.lm());
        Assert.Equal(end, LicenseState.ln());
        Assert.False(LicenseState.lv());
        Assert.False(LicenseState.lc() || LicenseState.ld() || AnyFeature());
    }

    [Fact]
    public void TrialEndDate_PastIsExpired_UnreadableThrows()
    {
        Write("Trial.lic", DateTime.Today.AddDays(-1));
        Assert.True(LicenseState.lv());

        File.WriteAllText(Path.Combine(_folder, "Trial.lic"), "not a date\n");
        Assert.Null(LicenseState.ln());
        Assert.Throws<InvalidOperationException>(() => LicenseState.lv());
    }
}
