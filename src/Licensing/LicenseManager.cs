using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NcCodeEditor.Licensing;

/// <summary>
/// A 10-day trial from the first start, then activation with a licence key. A key is a
/// LicensePayload as JSON and the vendor's ECDSA P-256 signature over it, both Base64 and joined by
/// a dot. Only the vendor's public key is embedded here: no key can be made without the vendor.
/// </summary>
internal static class LicenseManager
{
    private const string ProductName = "NCEdit";
    private const int TrialDays = 10;

    private const string VendorPublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEMBZh14ryCxBC9Wev5YEZI8tWOxZR/0yrHx/9OdXDnXpIAVKPIR7yx5owvrhvj9HjLs54CtblppwDO4ywIqB+Vg==";

    private static LicenseEvaluation? _current;

    /// <summary>
    /// The last evaluation; the first read evaluates.
    /// </summary>
    public static LicenseEvaluation Current => _current ?? Evaluate();

    private static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "NcCodeEditor");

    private static string LicenseFile => Path.Combine(Folder, "license.key");
    private static string TrialFile => Path.Combine(Folder, "trial.txt");

    /// <summary>
    /// Licensed while a stored key verifies for this product and machine; otherwise Trial for ten
    /// days from the first start (recorded on the first evaluation), then Expired. A recorded start
    /// later than now (a clock set back) counts as expired.
    /// </summary>
    public static LicenseEvaluation Evaluate()
    {
        var machineId = GetMachineId();
        if (File.Exists(LicenseFile) && Verify(File.ReadAllText(LicenseFile), machineId, out var license, out _))
            return _current = new LicenseEvaluation(LicenseState.Licensed, 0, machineId, license);

        var now = DateTime.UtcNow;
        var remaining = TrialDays - (int)Math.Floor((now - ReadOrStartTrial(now)).TotalDays);
        var expired = remaining <= 0 || remaining > TrialDays;
        return _current = new LicenseEvaluation(expired ? LicenseState.Expired : LicenseState.Trial, expired ? 0 : remaining, machineId, null);
    }

    /// <summary>
    /// The key a customer sends the vendor to get a licence for this PC.
    /// </summary>
    public static string GetRequestKey() => "NCEDIT-" + GetMachineId();

    /// <summary>
    /// Stores the key when it verifies for this product and machine; otherwise error says why and
    /// the state stays as it was.
    /// </summary>
    public static bool Activate(string licenseKey, out string error)
    {
        if (!Verify(licenseKey, GetMachineId(), out _, out error))
            return false;

        try
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(LicenseFile, licenseKey.Trim());
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            error = "Die Lizenz konnte nicht gespeichert werden: " + exception.Message;
            return false;
        }

        Evaluate();
        return true;
    }

    public static bool DeleteInstalledLicense(out string error)
    {
        error = string.Empty;
        if (!File.Exists(LicenseFile))
        {
            error = "Es ist keine Lizenz installiert.";
            return false;
        }

        try
        {
            File.Delete(LicenseFile);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            error = "Die Lizenz konnte nicht gelöscht werden: " + exception.Message;
            return false;
        }

        Evaluate();
        return true;
    }

    private static bool Verify(string? licenseKey, string machineId, out LicensePayload? license, out string error)
    {
        license = null;
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            error = "Bitte einen Lizenz-Key eingeben.";
            return false;
        }

        byte[] payloadBytes;
        byte[] signature;
        try
        {
            var parts = licenseKey.Trim().Split('.');
            if (parts.Length != 2) throw new FormatException();
            payloadBytes = Convert.FromBase64String(parts[0]);
            signature = Convert.FromBase64String(parts[1]);
            license = JsonSerializer.Deserialize<LicensePayload>(payloadBytes) ?? throw new FormatException();
        }
        catch (Exception exception) when (exception is FormatException or JsonException)
        {
            error = "Der Lizenz-Key ist unlesbar oder unvollständig.";
            return false;
        }

        if (!string.Equals(license.Product, ProductName, StringComparison.Ordinal))
        {
            error = "Der Lizenz-Key gilt nicht für NCEdit.";
            return false;
        }

        if (!string.Equals(license.MachineId, machineId, StringComparison.OrdinalIgnoreCase))
        {
            error = "Der Lizenz-Key wurde für einen anderen PC ausgestellt.";
            return false;
        }

        using var vendorKey = ECDsa.Create();
        vendorKey.ImportSubjectPublicKeyInfo(Convert.FromBase64String(VendorPublicKey), out _);
        if (!vendorKey.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256))
        {
            error = "Die Signatur des Lizenz-Keys ist ungültig.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// The recorded first start; a missing record starts the trial now, and a record that does not
    /// read as a date, or cannot be read or written, counts as a trial long over.
    /// </summary>
    private static DateTime ReadOrStartTrial(DateTime now)
    {
        try
        {
            if (File.Exists(TrialFile))
                return DateTime.TryParse(File.ReadAllText(TrialFile), null, System.Globalization.DateTimeStyles.RoundtripKind, out var start)
                    ? start.ToUniversalTime()
                    : DateTime.MinValue;
            Directory.CreateDirectory(Folder);
            File.WriteAllText(TrialFile, now.ToString("o"));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A first start that cannot be recorded counts as a trial long over, like an unreadable record.
            return DateTime.MinValue;
        }

        return now;
    }

    /// <summary>
    /// A hash of the operating system's machine id and the computer name, so the raw id never
    /// leaves the PC.
    /// </summary>
    private static string GetMachineId()
    {
        string? systemId = null;
        try
        {
            systemId = OperatingSystem.IsWindows()
                ? Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string
                : File.ReadAllText("/etc/machine-id").Trim();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // The computer name alone identifies the PC then.
        }

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{ProductName}|{systemId}|{Environment.MachineName}"));
        var hex = Convert.ToHexString(hash, 0, 10);
        return string.Join("-", Enumerable.Range(0, 5).Select(index => hex.Substring(index * 4, 4)));
    }
}
