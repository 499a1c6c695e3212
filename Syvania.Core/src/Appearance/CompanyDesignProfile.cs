using Syvania.Core.Enums;

namespace Syvania.Core.Appearance;

public static class CompanyBrandingPolicy
{
    /// <summary>
    /// Uses the lower of the requested and the allowed branding mode; without a customer logo the
    /// default branding applies.
    /// </summary>
    public static CompanyBrandingMode Resolve(
        CompanyBrandingMode requested,
        CompanyBrandingMode maximumAllowed,
        bool hasCustomerLogo) =>
        hasCustomerLogo
            ? (CompanyBrandingMode)Math.Min((int)requested, (int)maximumAllowed)
            : CompanyBrandingMode.Syvania;
}

public sealed record CompanyDesignProfile(
    string Id,
    Guid OwnerCompanyId,
    string DisplayName,
    string Tagline,
    string Website,
    string Email,
    string Phone,
    string Address,
    string Paper,
    string Ink,
    string Accent,
    string Muted,
    string Alternate,
    string LogoResource,
    string LogoBackground = "#070604",
    // Optional crop of the logo; Fit() keeps contain/center behavior.
    CompanyLogoViewport? LogoViewport = null,
    string? LogoEdgeLight = null,
    string? LogoHeaderLight = null,
    string? PanelBackground = null);

/// <summary>
/// Crop coordinates are expressed in the source image's pixel space. A full-source crop shows the
/// whole image.
/// </summary>
public sealed record CompanyLogoViewport(int X, int Y, int Width, int Height, int SourceWidth, int SourceHeight)
{
    public (double X, double Y, double Width, double Height) Fit(double width, double height)
    {
        // The contain scale is the smaller of the two ratios, and negative frame sizes count as
        // zero. For example, a 100×50 crop in a 200×200 frame gives min(2, 4) = 2.
        var scale = Math.Min(Math.Max(0, width) / Width, Math.Max(0, height) / Height);
        // The returned rectangle places and sizes the whole source image so the scaled crop sits
        // centred. In the example, the crop fills 200×100 and its top lands at y = 50.
        return ((width - Width * scale) / 2 - X * scale, (height - Height * scale) / 2 - Y * scale,
            SourceWidth * scale, SourceHeight * scale);
    }
}

public sealed record CompanyDesignAccess(
    Guid CompanyId,
    string ProfileId,
    DateTimeOffset ValidUntilUtc,
    bool IsComplimentary);
