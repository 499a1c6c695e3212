/*
 * Decides which company type an imported project is filed under. A combined
 * developer-and-brokerage company that is the user's own is resolved from the session role; any
 * other combined company is resolved by asking the user.
 */
using System.Windows;
using Syvania.Client.Security;
using Syvania.Core.Enums;
using Syvania.Core.Services;

namespace Syvania.Client.Infrastructure;

internal static class CompanyImportArea
{
    /// <summary>
    /// Only companies of type DeveloperAndBrokerage need a decision; any other type is returned
    /// unchanged.
    /// </summary>
    public static CompanyType Resolve(Syvania.Core.Entities.Company company)
    {
        if (company.Type != CompanyType.DeveloperAndBrokerage) return company.Type;
        // Own means the session belongs to this company and holds one of the four listed roles;
        // only then is the role policy applied without asking.
        var own = AppSession.CompanyId == company.Id && AppSession.Role is UserRole.DeveloperEmployee or UserRole.Agent or
            UserRole.DeveloperAdministrator or UserRole.BrokerageAdministrator;
        if (own) return CompanyRolePolicy.EffectiveType(company.Type, AppSession.Role);
        // No is the default button, so accepting the prompt unchanged files the project as
        // brokerage stock.
        var result = MessageBox.Show(Localization.UiTranslator.Text("Gehört dieses Projekt zum eigenen Bauträgerbestand? Ja: Bauträgerbereich. Nein: Maklerbestand, ohne Bauträgerzuordnung."),
            Localization.UiTranslator.Text("Bauträger und Maklerbüro"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        return result == MessageBoxResult.Yes ? CompanyType.Developer : CompanyType.Brokerage;
    }
}
