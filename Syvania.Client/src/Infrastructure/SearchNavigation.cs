/*
 * Opens the property editor for a unit chosen in search. It looks up the unit's project and loads
 * it only if it is visible to the given company and role. It then shows a modal edit window that
 * is read-only when ProjectReview.CanEdit refuses changes. A vanished unit produces a localized
 * notice, and any exception becomes a message box rather than propagating to the caller.
 */
using Microsoft.EntityFrameworkCore;
using Syvania.Core.Common;
using Syvania.Core.Entities;
using Syvania.Data.Persistence;
using Syvania.Core.Enums;
using System.Windows;

namespace Syvania.Client.Infrastructure;

public static class SearchNavigation
{
    public static async Task OpenPropertyAsync(Window owner, ImmobilienDbContext db, Guid companyId, UserRole role, bool licenseAllowsChanges, Guid unitId)
    {
        try
        {
            // Casting to Guid? lets SingleOrDefaultAsync return null for an unknown unit instead
            // of an empty Guid.
            var projectId = await db.PropertyUnits.AsNoTracking().Where(u => u.Id == unitId).Select(u => (Guid?)u.RealEstateProjectId).SingleOrDefaultAsync();
            var project = projectId.HasValue
                ? await ProjectOverviewWindow.LoadVisibleAsync(db, companyId, role, projectId.Value)
                : null;
            // Covers a unit that no longer exists, a project hidden from this role, and a unit
            // missing from the loaded project.
            if (project is null || !project.PropertyUnits.Any(u => u.Id == unitId))
            {
                MessageBox.Show(owner, ProjectReview.Text("Diese Immobilie ist nicht mehr verfügbar.", "This property is no longer available.", "العقار ده مش متاح دلوقتي."));
                return;
            }
            var window = new PropertyEditWindow(db, companyId, unitId, !ProjectReview.CanEdit(companyId, role, licenseAllowsChanges, project), null)
            {
                Owner = owner
            };
            WindowViewport.FitToOwnerMonitor(window, owner);
            window.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, ProjectReview.Text("Immobilie konnte nicht geöffnet werden: ", "Could not open property: ", "تعذر فتح العقار: ") + ex.Message);
        }
    }
}
