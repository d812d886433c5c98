/*
 * Enumerates three license states: licensed, trial, or expired.
 */
namespace NcCodeEditor.Licensing;

internal enum LicenseState
{
    Licensed,
    Trial,
    Expired
}
