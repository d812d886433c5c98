/*
 * Carries the result of a license check and the fields of a license payload, with empty or
 * perpetual defaults.
 */
namespace NcCodeEditor.Licensing;

internal sealed record LicenseEvaluation(LicenseState State, int TrialDaysRemaining, string MachineId, LicensePayload? License);

internal sealed class LicensePayload
{
    public string Product { get; set; } = string.Empty;
    public string MachineId { get; set; } = string.Empty;
    public string LicenseType { get; set; } = "Perpetual";
    public DateTime IssuedUtc { get; set; }
}
