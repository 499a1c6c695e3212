/*
 * Provides helpers for reviewing real estate projects in the client: choosing a UI string by the
 * current language, deciding edit rights, spotting descriptions that look like raw import text,
 * listing missing details, and archiving import text to the audit log. MissingDetails calls
 * BusinessDescription, which calls IsLegacyImportText, so a description that looks like import
 * text is reported as missing.
 */
using System;
using System.Linq;
using System.Text.Json;
using Syvania.Client;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Data.Persistence;

namespace Syvania.Client.Infrastructure;

public static class ProjectReview
{
    public static string Text(string de, string en, string ar)
    {
        // Any language code other than "en", "ar" or "ar-EG" falls back to the German text; for
        // example, "fr" gets de.
        return MainWindow.CurrentLanguageCode switch { "en" => en, "ar" or "ar-EG" => ar, _ => de };
    }

    public static bool CanEdit(Guid companyId, UserRole role, bool licenseAllowsChanges, RealEstateProject project)
    {
        // Without the license flag nobody may edit. The super and platform administrators may edit
        // projects of any company. Developer administrators, brokerage administrators and developer
        // employees may edit only projects owned by their own company.
        return licenseAllowsChanges && (role is UserRole.SuperAdministrator or UserRole.PlatformAdministrator || (project.OwnerCompanyId == companyId && role is UserRole.DeveloperAdministrator or UserRole.BrokerageAdministrator or UserRole.DeveloperEmployee));
    }

    public static bool IsLegacyImportText(RealEstateProject project)
    {
        // Only PDF or document imports can qualify. Their description counts as import text if it
        // contains a "Source SHA256" marker, or if it mentions BUA, Unit and Price
        // (case-insensitive) and spans more than one line.
        return project.Origin is ProjectOrigin.PdfImport or ProjectOrigin.DocumentImport && (project.Description.Contains("Source SHA256", StringComparison.OrdinalIgnoreCase) || (project.Description.Contains("BUA", StringComparison.OrdinalIgnoreCase) && project.Description.Contains("Unit", StringComparison.OrdinalIgnoreCase) && project.Description.Contains("Price", StringComparison.OrdinalIgnoreCase) && project.Description.Contains('\n')));
    }

    public static string BusinessDescription(RealEstateProject project)
    {
        return IsLegacyImportText(project) ? string.Empty : project.Description;
    }

    public static string MissingDetails(RealEstateProject project)
    {
        var missing = new System.Collections.Generic.List<string>();
        if (string.IsNullOrWhiteSpace(project.DeveloperName)) missing.Add(Text("Bauträger", "Developer", "المطور"));
        if (string.IsNullOrWhiteSpace(project.City)) missing.Add(Text("Stadt", "City", "المدينة"));
        if (string.IsNullOrWhiteSpace(project.Country)) missing.Add(Text("Land", "Country", "البلد"));
        if (project.ExpectedCompletionDate is null) missing.Add(Text("Fertigstellung", "Completion", "موعد التسليم"));
        if (string.IsNullOrWhiteSpace(BusinessDescription(project))) missing.Add(Text("Projektbeschreibung", "Project description", "وصف المشروع"));
        // Labels are joined with " · ", so a complete project yields an empty string.
        return string.Join(" · ", missing);
    }

    public static void ArchiveImportText(ImmobilienDbContext db, RealEstateProject project, Guid companyId, string text)
    {
        // Splits the text into 1000-character chunks, each written as its own change with a
        // four-digit key. For example, 2500 characters produce ImportSourceText:0001 to 0003, and
        // the last chunk holds 500; empty text writes nothing.
        for (var offset = 0; offset < text.Length; offset += 1000)
        {
            AuditLogWriter.AddChange(
                db,
                companyId,
                nameof(RealEstateProject),
                project.Id,
                project.Name,
                $"ImportSourceText:{offset / 1000 + 1:D4}",
                string.Empty,
                text.Substring(offset, Math.Min(1000, text.Length - offset)));
        }
    }
}
