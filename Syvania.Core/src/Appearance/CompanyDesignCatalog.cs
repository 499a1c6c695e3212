using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Services;

namespace Syvania.Core.Appearance;

/// <summary>
/// Static, embedded, server-validated official company designs. Colors are
/// semantic roles rather than complete palettes so the shared Syvania shell
/// and exposé presentation can compose them without accepting arbitrary CSS or
/// changing layout and workflows. A logo and entitlement therefore grant a
/// branding extension, not a replacement experience.
/// </summary>
public static class CompanyDesignCatalog
{
    public const string SelsavikId = "SelsavikSignature";
    public const string EltaFenId = "EltaFenSignature";

    public static readonly Guid SelsavikCompanyId =
        new("6f48d47a-9c00-4e19-b0c6-d6d0754c2823");

    public static readonly CompanyDesignProfile Selsavik = new(
        SelsavikId,
        SelsavikCompanyId,
        "Harbor Homes",
        "Trust First",
        "https://harborhomes.example/",
        "info@harborhomes.example",
        "+00 000 000 0001",
        "1 Example Street, Sample City",
        Paper: "#FFF8EC",
        Ink: "#17130D",
        Accent: "#806025",
        Muted: "#6D6457",
        Alternate: "#E9DFCF",
        LogoResource: "Syvania.Core.Appearance.Assets.Selsavik.png",
        LogoBackground: "#070604");

    public static readonly Guid EltaFenCompanyId =
        new("683c408d-243b-4b28-aa8e-045edbd61084");

    public static readonly CompanyDesignProfile EltaFen = new(
        EltaFenId,
        EltaFenCompanyId,
        "Coral Coast Estates",
        "Your Gateway to Coastal Real Estate",
        "https://coralcoast.example/",
        "info@coralcoast.example",
        "+00 000 000 0002",
        "2 Sample Road, Sample City",
        Paper: "#F8F5F0",
        Ink: "#14263D",
        Accent: "#986C29",
        Muted: "#536274",
        Alternate: "#E5DED2",
        LogoResource: "Syvania.Core.Appearance.Assets.EltaFen.UserOriginal.png",
        LogoBackground: "#00000000",
        LogoViewport: new CompanyLogoViewport(50, 258, 1410, 396, 1536, 1024),
        PanelBackground: "#9BAFC0");

    public static IReadOnlyList<CompanyDesignProfile> Profiles { get; } =
        [Selsavik, EltaFen];

    public static CompanyDesignProfile? Find(string id) =>
        Profiles.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A cached preview remains useful offline, but a branding design can never
    /// be applied by a session whose server-issued allowance has expired.
    /// </summary>
    public static CompanyDesignProfile? Authorized(
        Guid companyId,
        CompanyDesignAccess? access,
        DateTimeOffset? now = null)
    {
        // The access must belong to this company and still be inside its lease; an expiry exactly
        // equal to now already counts as expired.
        if (access is null || access.CompanyId != companyId ||
            access.ValidUntilUtc <= (now ?? DateTimeOffset.UtcNow))
            return null;
        var profile = Find(access.ProfileId);
        // The profile must also be owned by the same company, so access naming another company's
        // design yields nothing.
        return profile is not null && profile.OwnerCompanyId == companyId
            ? profile : null;
    }

    /// <summary>
    /// Built-in themes are always selectable; a company design only when it is
    /// the one currently authorized for the company.
    /// It never authorizes selecting an unrelated company by typing its id.
    /// </summary>
    public static bool CanSelect(string themeId, Guid companyId,
        CompanyDesignAccess? access)
    {
        // Built-in theme ids short-circuit to true; any other id, including an empty one, must
        // equal the authorized design id.
        if (!SyvaniaThemeCatalog.Themes.Any(t =>
                string.Equals(t.Id, themeId, StringComparison.OrdinalIgnoreCase)))
            return Authorized(companyId, access)?.Id.Equals(
                themeId, StringComparison.OrdinalIgnoreCase) == true;
        return true;
    }

    /// <summary>
    /// A null id is passed on as empty, which is never a built-in theme, so it only passes if it
    /// matches the authorized design and otherwise falls back to the default.
    /// </summary>
    public static string ResolveTheme(string? themeId, Guid companyId,
        CompanyDesignAccess? access) =>
        CanSelect(themeId ?? "", companyId, access)
            ? SyvaniaThemeCatalog.Resolve(themeId) : "SyvaniaClassic";

    /// <summary>
    /// Preserve a company's currently authorized look across app launches so
    /// the desktop shell paints its matching theme on the first frame, rather
    /// than flashing the built-in theme while the network call completes.
    /// </summary>
    public static string ResolvePreferredTheme(string? stored, Guid companyId,
        CompanyDesignAccess? access)
    {
        var design = Authorized(companyId, access);
        // Without valid access the stored value is checked as if no design existed, so a stale
        // company prefix resolves to the default theme.
        if (design is null)
            return ResolveTheme(stored, companyId, null);

        // Stored values take the form "DesignId:ThemeId", for example
        // "SelsavikSignature:NordicSlate".
        var prefix = design.Id + ":";
        // A value without this design's prefix selects the design itself, so an authorized company
        // opens in its own branding.
        if (stored?.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) != true)
            return design.Id;
        // The part after the prefix is checked again, so a stored design id that is no longer
        // authorized still cannot be selected.
        return ResolveTheme(stored[prefix.Length..], companyId, access);
    }

    public static string StorePreferredTheme(string themeId, Guid companyId,
        CompanyDesignAccess? access)
    {
        if (!CanSelect(themeId, companyId, access))
            throw new ArgumentException("Design is not authorized.", nameof(themeId));
        var design = Authorized(companyId, access)?.Id;
        // Produces the same "DesignId:ThemeId" form read back by ResolvePreferredTheme, or only
        // the theme id when no design is authorized.
        var value = (design is null ? "" : design + ":")
                  + SyvaniaThemeCatalog.Resolve(themeId);
        // Values over 64 characters are refused rather than cut short, since a truncated value
        // would no longer resolve.
        if (value.Length > 64)
            throw new InvalidOperationException("Design preference exceeds storage limit.");
        return value;
    }

    /// <summary>
    /// The issued access is a refreshable grant, never a permanent commercial
    /// account right. It fails closed as soon as the company, its license, the
    /// personalization grant, or the profile is no longer authorized.
    /// </summary>
    public static CompanyDesignAccess? Grant(
        Guid companyId,
        bool companyActive,
        CompanyLicense? license,
        PersonalizationGrant? grant,
        DateTimeOffset now)
    {
        // Every check fails closed; trial, active and grace-period licences qualify, and both the
        // licence and the grant must belong to the requesting company.
        if (!companyActive || license is null || license.CompanyId != companyId ||
            license.Status is not (LicenseStatus.Trial or LicenseStatus.Active or LicenseStatus.GracePeriod) ||
            license.StartsAtUtc > now.UtcDateTime || license.EndsAtUtc <= now.UtcDateTime ||
            grant is null || !grant.Enabled || grant.CompanyId != companyId ||
            !Enum.IsDefined(grant.Kind) || grant.EndsAtUtc <= now)
            return null;
        var profile = Find(grant.ProfileId);
        if (profile is null || profile.OwnerCompanyId != companyId)
            return null;

        // A short 15-minute lease, further limited by the license and grant
        // end dates when those come sooner.
        var validUntil = now.AddMinutes(15);
        // The licence end is read as UTC whatever its Kind says, so an unspecified-kind value is
        // not shifted by the local offset.
        if (license.EndsAtUtc is { } licenseEnds &&
            licenseEnds < validUntil.UtcDateTime)
            validUntil = new DateTimeOffset(DateTime.SpecifyKind(licenseEnds, DateTimeKind.Utc));
        // Example: now 10:00, licence ends 10:05, grant ends 10:03 gives a lease until 10:03.
        if (grant.EndsAtUtc is { } grantEnds && grantEnds < validUntil)
            validUntil = grantEnds;
        return new CompanyDesignAccess(
            companyId,
            profile.Id,
            validUntil,
            grant.Kind == PersonalizationGrantKind.Complimentary);
    }

    /// <summary>
    /// Throws rather than returning null, so a profile whose resource name does not match an
    /// embedded asset fails loudly.
    /// </summary>
    public static Stream OpenLogo(CompanyDesignProfile profile) =>
        typeof(CompanyDesignCatalog).Assembly
            .GetManifestResourceStream(profile.LogoResource)
        ?? throw new InvalidOperationException("Company logo is missing.");
}
