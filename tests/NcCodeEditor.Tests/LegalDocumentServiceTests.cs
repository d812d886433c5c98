/*
 * Loads the licence agreement, the privacy notice and the third-party notices that ship with the
 * app. Each is checked by its opening words or by entries it must contain.
 */
using NcCodeEditor.Services;

namespace NcCodeEditor.Tests;

public class LegalDocumentServiceTests
{
    [Fact]
    public void Each_legal_text_loads_from_the_data_the_app_ships()
    {
        Assert.StartsWith("Lizenzvereinbarung für NCEdit", LegalDocumentService.LoadLicenseAgreement());
        Assert.StartsWith("Datenschutzhinweise für NCEdit", LegalDocumentService.LoadPrivacyPolicy());
        var notices = LegalDocumentService.LoadThirdPartyNotices();
        Assert.Contains("AvalonEdit", notices);
        Assert.Contains("Lizenz: MIT", notices);
    }
}
