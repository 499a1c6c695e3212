/*
 * Edits which brokerage offices may see one real estate project and the fixed price adjustment
 * each one gets. LoadData fills an in-memory row list when the window loads, and the buttons
 * change only those rows and the global-access flag. Save_Click then validates every row, writes
 * the project flag, one access record per listed brokerage and the audit entries, and commits them
 * together through the shared DbContext.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Syvania.Client.Infrastructure;
using Syvania.Client.Localization;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Data.Persistence;
namespace Syvania.Client;

/// <summary>Configures project-level visibility and price-adjustment settings for brokerage offices.</summary>
public partial class ProjectAccessWindow : Window
{
    private readonly ImmobilienDbContext _database;
    private readonly Guid _projectId;
    private readonly Guid _companyId;
    private readonly UserRole _role;
    private readonly ObservableCollection<BrokerageAccessRow> _rows = new();
    /// <summary>
    /// Mirrors the project's visibility to all brokerages; while true, every listed row is saved as
    /// active.
    /// </summary>
    private bool _isGlobalAccessEnabled;

    public ProjectAccessWindow(ImmobilienDbContext database, Guid projectId, Guid companyId, UserRole role)
    {
        _database = database;
        _projectId = projectId;
        _companyId = companyId;
        _role = role;
        InitializeComponent();
        // The grid is bound to _rows once; LoadData and the buttons change that collection and its
        // rows in place.
        AccessGrid.ItemsSource = _rows;
        Loaded += LoadData;
    }

    private async void LoadData(object sender, RoutedEventArgs e)
    {
        var project = await _database.RealEstateProjects
            .Where(project => project.Id == _projectId)
            .Select(project => new { project.Name, project.OwnerCompanyId, project.IsVisibleToAllBrokerages })
            .SingleAsync();
        _isGlobalAccessEnabled = project.IsVisibleToAllBrokerages;
        ProjectNameText.Text = project.Name;

        // Only active brokerage companies other than the current one are listed (companies carry no
        // parent link). Access records for other brokerages are loaded on save but left untouched.
        var brokerageCompanies = await _database.Companies
            .Where(company => company.IsActive && company.Id != _companyId &&
                (company.Type == CompanyType.Brokerage || company.Type == CompanyType.DeveloperAndBrokerage))
            .OrderBy(company => company.Name)
            .ToListAsync();
        Dictionary<Guid, ProjectBrokerAccess> existing = await _database.ProjectBrokerAccesses
            .Where(access => access.RealEstateProjectId == _projectId)
            .ToDictionaryAsync(access => access.BrokerageCompanyId);

        _rows.Clear();
        foreach (var brokerage in brokerageCompanies)
        {
            // A brokerage without an access record starts inactive with adjustment 0 unless global
            // access is on.
            var access = existing.GetValueOrDefault(brokerage.Id);
            // The adjustment is printed with "0.##" in invariant culture, so 2.5 shows as "2.5"
            // and 1000 as "1000".
            _rows.Add(new BrokerageAccessRow
            {
                BrokerageCompanyId = brokerage.Id,
                BrokerageName = brokerage.Name,
                IsActive = _isGlobalAccessEnabled || access?.IsActive == true,
                AdjustmentText = (access?.PriceAdjustmentValue ?? 0)
                    .ToString("0.##", CultureInfo.InvariantCulture)
            });
        }
        UpdateGlobalAccessUi();
    }

    /// <summary>
    /// Turning global access on marks every row active; turning it off leaves the rows as they are,
    /// so they keep the active state set while it was on.
    /// </summary>
    private void ToggleGlobalAccess_Click(object sender, RoutedEventArgs e)
    {
        _isGlobalAccessEnabled = !_isGlobalAccessEnabled;
        if (_isGlobalAccessEnabled)
        {
            foreach (var row in _rows) row.IsActive = true;
            // BrokerageAccessRow raises no change notifications, so the grid only shows the new
            // values after a refresh.
            AccessGrid.Items.Refresh();
        }
        UpdateGlobalAccessUi();
    }

    /// <summary>
    /// Unlike DisableAll_Click, this leaves the global flag unchanged.
    /// </summary>
    private void EnableAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var row in _rows) row.IsActive = true;
        AccessGrid.Items.Refresh();
    }

    private void DisableAll_Click(object sender, RoutedEventArgs e)
    {
        // Global access is cleared too, because otherwise Save would still store every row as
        // active.
        _isGlobalAccessEnabled = false;
        foreach (var row in _rows) row.IsActive = false;
        AccessGrid.Items.Refresh();
        UpdateGlobalAccessUi();
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // The first call commits a pending cell edit and the second the row edit, so values typed
        // but not yet confirmed reach the rows before they are read.
        AccessGrid.CommitEdit();
        AccessGrid.CommitEdit();
        var adjustments = new Dictionary<Guid, decimal>();
        foreach (var row in _rows)
        {
            // The current culture is tried first without thousands separators, then invariant,
            // then the current culture with them. In a German culture, "1.5" fails the first
            // parse and the invariant fallback reads it as 1.5.
            if (!TryParseDecimal(row.AdjustmentText, out decimal value))
            {
                MessageBox.Show(
                    $"Die Preiskondition für „{row.BrokerageName}“ ist keine gültige Zahl.",
                    "Maklerfreigaben", MessageBoxButton.OK, MessageBoxImage.Information);
                // Every row is parsed before the context is touched, so one invalid value aborts
                // the save with nothing changed and the window left open.
                return;
            }
            adjustments[row.BrokerageCompanyId] = value;
        }

        var existing = await _database.ProjectBrokerAccesses
            .Where(access => access.RealEstateProjectId == _projectId)
            .ToDictionaryAsync(access => access.BrokerageCompanyId);
        var project = await _database.RealEstateProjects.SingleAsync(project => project.Id == _projectId);
        bool previousGlobalAccess = project.IsVisibleToAllBrokerages;
        // Audit entries go to the project's owner company, falling back to the current company
        // when the project has none.
        Guid auditCompanyId = project.OwnerCompanyId ?? _companyId;
        project.IsVisibleToAllBrokerages = _isGlobalAccessEnabled;
        project.UpdatedAtUtc = DateTime.UtcNow;
        AuditLogWriter.AddChange(_database, auditCompanyId, "ProjectAccess", project.Id,
            project.Name, "GlobalBrokerAccess", previousGlobalAccess.ToString(),
            project.IsVisibleToAllBrokerages.ToString());
        foreach (var row in _rows)
        {
            bool wasActive = false;
            decimal previousAdjustment = 0;
            // A brokerage with no record gets a new one valid from now, and counts as previously
            // inactive with adjustment 0 in the audit.
            if (!existing.TryGetValue(row.BrokerageCompanyId, out var access))
            {
                access = new ProjectBrokerAccess
                {
                    RealEstateProjectId = _projectId,
                    BrokerageCompanyId = row.BrokerageCompanyId,
                    ValidFromUtc = DateTime.UtcNow,
                    CreatedAtUtc = DateTime.UtcNow
                };
                _database.ProjectBrokerAccesses.Add(access);
            }
            else
            {
                wasActive = access.IsActive;
                previousAdjustment = access.PriceAdjustmentValue;
            }

            // With global access on, every listed brokerage is stored active regardless of its own
            // checkbox.
            access.IsActive = _isGlobalAccessEnabled || row.IsActive;
            // The type is always FixedAmount, and the value comes from the first loop, whose
            // dictionary holds every row's id.
            access.PriceAdjustmentType = AdjustmentType.FixedAmount;
            access.PriceAdjustmentValue = adjustments[row.BrokerageCompanyId];
            access.UpdatedAtUtc = DateTime.UtcNow;
            // Two audit entries are added per row, one for access and one for the price condition,
            // with before and after values as invariant text.
            AuditLogWriter.AddChange(_database, auditCompanyId, "ProjectAccess",
                project.Id, project.Name, $"BrokerAccess:{row.BrokerageName}",
                wasActive.ToString(), access.IsActive.ToString());
            AuditLogWriter.AddChange(_database, auditCompanyId, "ProjectAccess",
                project.Id, project.Name, $"PriceCondition:{row.BrokerageName}",
                previousAdjustment.ToString("0.##", CultureInfo.InvariantCulture),
                access.PriceAdjustmentValue.ToString("0.##", CultureInfo.InvariantCulture));
        }

        // Project, access records and audit entries are committed in one SaveChangesAsync, and
        // setting DialogResult then closes the dialog with true.
        await _database.SaveChangesAsync();
        DialogResult = true;
    }

    /// <summary>
    /// Grid row without change notification; IsActive and AdjustmentText are settable, while the id
    /// and name are fixed when LoadData creates the row.
    /// </summary>
    private sealed class BrokerageAccessRow
    {
        public Guid BrokerageCompanyId { get; init; }
        public string BrokerageName { get; init; } = string.Empty;
        public bool IsActive { get; set; }
        public string AdjustmentText { get; set; } = "0";
    }

    /// <summary>
    /// Every method that changes _isGlobalAccessEnabled calls this, so the button text and status
    /// line follow the flag; both texts go through UiTranslator.Text as German source strings.
    /// </summary>
    private void UpdateGlobalAccessUi()
    {
        GlobalAccessButton.Content = UiTranslator.Text(_isGlobalAccessEnabled
            ? "Globale Freigabe ausschalten"
            : "Für alle und zukünftige Maklerbüros freigeben");
        GlobalAccessStatusText.Text = UiTranslator.Text(_isGlobalAccessEnabled
            ? "Globale Freigabe ist aktiv: Das Projekt ist für alle bestehenden und zukünftigen Maklerbüros sichtbar."
            : "Globale Freigabe ist ausgeschaltet.");
    }

    /// <summary>
    /// Parsing is delegated to DecimalInput with the current culture.
    /// </summary>
    private static bool TryParseDecimal(string value, out decimal result)
        => DecimalInput.TryParse(value, CultureInfo.CurrentCulture, out result);
}
