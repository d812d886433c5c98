/*
 * Tests LicenseManager's trial and key handling against trial.txt and license.key in the local
 * application data folder of the test profile. Evaluate reads or starts the trial record and any
 * stored key. Activate checks a key in stages and reports the message of the first check that
 * fails, leaving LicenseManager.Current unchanged.
 */
using System.Security.Cryptography;
using System.Text.Json;
using NcCodeEditor.Licensing;

namespace NcCodeEditor.Tests;

/// <summary>
/// Runs in the test profile. The keys made here are signed with a key of the test's own, so none
/// of them verifies.
/// </summary>
public class LicenseManagerTests
{
    /// <summary>
    /// DoNotVerify returns the path even before the folder exists. The first test asserts that this
    /// folder lies under TestProfile.Folder.
    /// </summary>
    private static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "NcCodeEditor");

    private static string TrialFile => Path.Combine(Folder, "trial.txt");
    private static string LicenseFile => Path.Combine(Folder, "license.key");

    /// <summary>
    /// xUnit creates a new instance for each test, so both files are removed before every test;
    /// File.Delete does nothing when a file is missing.
    /// </summary>
    public LicenseManagerTests()
    {
        Directory.CreateDirectory(Folder);
        File.Delete(TrialFile);
        File.Delete(LicenseFile);
    }

    /// <summary>
    /// Builds a key as base64 payload, a dot, then base64 signature. The signature comes from a
    /// freshly generated P-256 key, so an otherwise valid key for this machine fails only at the
    /// signature check.
    /// </summary>
    private static string CreateKey(string product, string machineId)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(new LicensePayload { Product = product, MachineId = machineId, IssuedUtc = DateTime.UtcNow });
        using var foreignKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return Convert.ToBase64String(payload) + "." + Convert.ToBase64String(foreignKey.SignData(payload, HashAlgorithmName.SHA256));
    }

    [Fact]
    public void A_fresh_profile_is_in_a_ten_day_trial_and_one_started_eleven_days_ago_has_expired()
    {
        // With no trial file present, Evaluate starts the trial with all ten days remaining.
        var fresh = LicenseManager.Evaluate();
        Assert.Equal((LicenseState.Trial, 10), (fresh.State, fresh.TrialDaysRemaining));
        Assert.StartsWith(TestProfile.Folder, TrialFile);

        // A start eleven days back lies past the ten-day trial.
        File.WriteAllText(TrialFile, DateTime.UtcNow.AddDays(-11).ToString("o"));
        Assert.Equal(LicenseState.Expired, LicenseManager.Evaluate().State);

        // A start date in the future, and a file that does not parse as a date, both give Expired
        // instead of extending the trial.
        File.WriteAllText(TrialFile, DateTime.UtcNow.AddDays(30).ToString("o"));
        Assert.Equal(LicenseState.Expired, LicenseManager.Evaluate().State);
        File.WriteAllText(TrialFile, "kein Datum");
        Assert.Equal(LicenseState.Expired, LicenseManager.Evaluate().State);
    }

    [Fact]
    public void A_trial_whose_first_start_cannot_be_recorded_has_expired()
    {
        // A directory standing at the trial file's path makes recording the start fail. Evaluate
        // then reports Expired instead of throwing.
        Directory.CreateDirectory(TrialFile);
        try
        {
            Assert.Equal(LicenseState.Expired, LicenseManager.Evaluate().State);
        }
        finally
        {
            Directory.Delete(TrialFile);
        }
    }

    [Fact]
    public void Activate_refuses_each_bad_key_with_its_message_and_keeps_the_state()
    {
        var before = LicenseManager.Evaluate();
        var thisMachine = before.MachineId;
        // The request key is this machine's ID prefixed with "NCEDIT-".
        Assert.Equal("NCEDIT-" + thisMachine, LicenseManager.GetRequestKey());

        // Ordered by the check each key fails: blank input, two malformed keys, the wrong product,
        // the wrong machine, and finally a bad signature.
        var cases = new (string Key, string Message)[]
        {
            ("  ", "Bitte einen Lizenz-Key eingeben."),
            ("kein-key", "Der Lizenz-Key ist unlesbar oder unvollständig."),
            ("e30=.AAAA.AAAA", "Der Lizenz-Key ist unlesbar oder unvollständig."),
            (CreateKey("Anderes Produkt", thisMachine), "Der Lizenz-Key gilt nicht für NCEdit."),
            (CreateKey("NCEdit", "0000-0000-0000-0000-0000"), "Der Lizenz-Key wurde für einen anderen PC ausgestellt."),
            (CreateKey("NCEdit", thisMachine), "Die Signatur des Lizenz-Keys ist ungültig.")
        };
        foreach (var (key, message) in cases)
        {
            Assert.False(LicenseManager.Activate(key, out var error));
            Assert.Equal(message, error);
            // Each refusal leaves Current equal to what Evaluate returned before.
            Assert.Equal(before, LicenseManager.Current);
        }

        // No refused key is stored, so there is nothing to delete and the delete call reports its
        // own message.
        Assert.False(File.Exists(LicenseFile));
        Assert.False(LicenseManager.DeleteInstalledLicense(out var deleteError));
        Assert.Equal("Es ist keine Lizenz installiert.", deleteError);
    }

    [Fact]
    public void A_stored_key_that_does_not_verify_does_not_license()
    {
        // A stored key with a signature that does not verify is ignored, so Evaluate stays in the
        // trial. DeleteInstalledLicense still removes the file.
        File.WriteAllText(LicenseFile, CreateKey("NCEdit", LicenseManager.Evaluate().MachineId));

        Assert.Equal(LicenseState.Trial, LicenseManager.Evaluate().State);
        Assert.True(LicenseManager.DeleteInstalledLicense(out _));
        Assert.False(File.Exists(LicenseFile));
    }
}
