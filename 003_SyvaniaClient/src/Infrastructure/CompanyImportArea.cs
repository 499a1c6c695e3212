using System.Windows;
using Syvania.Client.Security;
using Syvania.Core.Enums;
using Syvania.Core.Services;

namespace Syvania.Client.Infrastructure;

internal static class CompanyImportArea
{
    /// <summary>
    /// Only companies of type Both need a decision; any other type is returned unchanged.
    /// </summary>
    public static CompanyType Resolve(Syvania.Core.Entities.Company company)
    {
        if (company.Type != CompanyType.Both) return company.Type;
        // Staff of the signed-in company import into their own area without being asked, via the
        // role policy.
        var own = AppSession.CompanyId == company.Id && AppSession.Role is UserRole.Manager or UserRole.Salesperson or
            UserRole.Owner or UserRole.CompanyAdmin;
        if (own) return CompanyRolePolicy.EffectiveType(company.Type, AppSession.Role);
        // Anyone else is asked; closing or declining the dialog defaults to No, meaning broker
        // stock.
        var result = MessageBox.Show(Localization.UiTranslator.Text("Gehört dieses Projekt zum eigenen Bauträgerbestand? Ja: Bauträgerbereich. Nein: Maklerbestand, ohne Bauträgerzuordnung."),
            Localization.UiTranslator.Text("Bauträger und Maklerbüro"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        return result == MessageBoxResult.Yes ? CompanyType.Developer : CompanyType.Broker;
    }
}
