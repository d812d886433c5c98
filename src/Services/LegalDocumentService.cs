using System.IO;
namespace NcCodeEditor.Services;

/// <summary>
/// The legal texts shipped inside the app (the files in Legal/).
/// </summary>
internal static class LegalDocumentService
{
    public static string LoadLicenseAgreement() => Load("LicenseAgreement.txt");

    public static string LoadPrivacyPolicy() => Load("PrivacyPolicy.txt");

    public static string LoadThirdPartyNotices() => Load("ThirdPartyNotices.txt");

    private static string Load(string fileName)
    {
        using var stream = typeof(LegalDocumentService).Assembly.GetManifestResourceStream("Legal/" + fileName)
            ?? throw new FileNotFoundException("Der Text ist nicht in der Anwendung enthalten.", fileName);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
