/*
 * Shows a change history in a grid, taking it from the server client when one was passed in and
 * from the local database otherwise. Both sources are turned into the same display rows through
 * the static text helpers and end with a count summary. The role decides whether the company
 * column is visible and whether local entries are limited to the user's own company. Loading runs
 * once when the window loads and again on each refresh click.
 */
using System.ComponentModel;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Syvania.Client.Infrastructure;
using Syvania.Client.Localization;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Data.Persistence;

namespace Syvania.Client;

public partial class AuditLogWindow : Window
{
    private readonly ImmobilienDbContext _database;
    private readonly Guid _companyId;
    private readonly UserRole _role;
    private readonly SyvaniaServerClient? _serverClient;

    public AuditLogWindow(ImmobilienDbContext database, Guid companyId, UserRole role, SyvaniaServerClient? serverClient = null)
    {
        _database = database;
        _companyId = companyId;
        _role = role;
        _serverClient = serverClient;
        InitializeComponent();
        UiTranslator.Apply(this);
        // Only platform and super administrators see entries from more than one company, since the
        // local query below is left unfiltered for them, so the company column is hidden for every
        // other role.
        CompanyColumn.Visibility = IsPlatformAdministrator ? Visibility.Visible : Visibility.Collapsed;
        Loaded += LoadWindow;
    }

    /// <summary>
    /// Both administrator roles count here, and this one check drives both the column visibility
    /// and the company filter.
    /// </summary>
    private bool IsPlatformAdministrator => _role is UserRole.PlatformAdministrator or UserRole.SuperAdministrator;

    private async void LoadWindow(object? _, RoutedEventArgs __) => await LoadEntriesAsync();

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadEntriesAsync();

    private async Task LoadEntriesAsync()
    {
        // With a server client present, the server is the only source: the method returns after
        // this block whether it succeeded or failed, and the local database is never read.
        if (_serverClient is not null)
        {
            try
            {
                // Each server record carries its company and actor names as text, so unlike the
                // local path no lookups or fallbacks are applied to them.
                var onlineEntries = await _serverClient.ReadAuditAsync();
                AuditGrid.ItemsSource = onlineEntries.Select(a => new AuditListItem(
                    a.OccurredAtUtc.ToLocalTime().ToString("g", UiTranslator.Culture),
                    a.CompanyName,
                    a.ActorName,
                    RoleText(a.ActingRole),
                    AreaText(a.EntityType),
                    a.EntityName,
                    UiTranslator.Text(a.Action == "Created" ? "Angelegt" : "Geändert"),
                    FieldText(a.FieldName),
                    ValueText(a.OldValue),
                    ValueText(a.NewValue))).ToList();
                SummaryText.Text = onlineEntries.Count == 0 ? UiTranslator.Text("Keine Änderungen protokolliert") : $"{onlineEntries.Count} {UiTranslator.Text("Änderungen")}";
            }
            catch
            {
                // Any exception clears the grid rather than leaving rows from an earlier load next
                // to the error text.
                AuditGrid.ItemsSource = null;
                SummaryText.Text = RoleWorkspaceText.Get("load-error");
            }
            return;
        }

        // Read-only query, so entities are not tracked; company and user are included because
        // their names fill the row columns.
        var query = _database.AuditLogEntries
            .AsNoTracking()
            .Include(entry => entry.Company)
            .Include(entry => entry.ChangedByUserAccount)
            .AsQueryable();
        // Non-administrators only ever see rows of the company the window was opened for.
        if (!IsPlatformAdministrator)
            query = query.Where(entry => entry.CompanyId == _companyId);

        // Newest first and capped at 1000 rows, so the local summary count never goes above 1000.
        var entries = await query
            .OrderByDescending(entry => entry.OccurredAtUtc)
            .Take(1000)
            .ToListAsync();

        // A missing company shows a dash and a missing user shows the translated system label; an
        // action other than "Created" is displayed with the changed label.
        AuditGrid.ItemsSource = entries.Select(entry => new AuditListItem(
            entry.OccurredAtUtc.ToLocalTime().ToString("g", UiTranslator.Culture),
            entry.Company?.Name ?? "–",
            entry.ChangedByUserAccount?.DisplayName ?? UiTranslator.Text("System"),
            RoleText(entry.ActingRole),
            AreaText(entry.EntityType),
            entry.EntityName,
            UiTranslator.Text(entry.Action == "Created" ? "Angelegt" : "Geändert"),
            FieldText(entry.FieldName),
            ValueText(entry.OldValue),
            ValueText(entry.NewValue))).ToList();

        SummaryText.Text = entries.Count == 0 ? UiTranslator.Text("Keine Änderungen protokolliert") : $"{entries.Count} {UiTranslator.Text("Änderungen")}";
    }

    /// <summary>
    /// Maps related entity type names onto one label each, so "Property" and "PropertyUnit" both
    /// become "Immobilie"; unknown types go to the translator unchanged.
    /// </summary>
    private static string AreaText(string entityType) => UiTranslator.Text(entityType switch
    {
        "Project" or "RealEstateProject" => "Projekt",
        "Property" or "PropertyUnit" => "Immobilie",
        "ProjectAccess" => "Maklerfreigabe",
        _ => entityType,
    });

    /// <summary>
    /// A null role shows an untranslated dash, and roles not listed fall back to their enum name.
    /// </summary>
    private static string RoleText(UserRole? role) => role is null ? "–" : UiTranslator.Text(role switch
    {
        UserRole.BrokerageAdministrator => "Maklerbüro-Administrator",
        UserRole.DeveloperAdministrator => "Bauträger-Administrator",
        UserRole.DeveloperEmployee => "Bauträger-Mitarbeiter",
        UserRole.Agent => "Agent",
        UserRole.ReadOnly => "Nur Lesen",
        _ => role.ToString()!,
    });

    /// <summary>
    /// Prefixed names keep their suffix as is, e.g. "BrokerAccess:X" becomes the translated
    /// "Freigabe" text, then ": X"; the prefix check is ordinal, so case must match exactly.
    /// </summary>
    private static string FieldText(string fieldName)
    {
        if (fieldName.StartsWith("BrokerAccess:", StringComparison.Ordinal))
        {
            return $"{UiTranslator.Text("Freigabe")}: {fieldName["BrokerAccess:".Length..]}";
        }

        if (fieldName.StartsWith("PriceCondition:", StringComparison.Ordinal))
        {
            return $"{UiTranslator.Text("Preiskondition")}: {fieldName["PriceCondition:".Length..]}";
        }

        // An empty field name shows a dash, and unknown names pass to the translator unchanged.
        return UiTranslator.Text(fieldName switch
        {
            "Name" => "Name",
            "Country" => "Land",
            "Currency" => "Währung",
            "City" => "Stadt",
            "District" => "Bezirk",
            "Status" => "Status",
            "Completion" => "Fertigstellung",
            "ConstructionProgress" => "Baufortschritt",
            "UnitNumber" => "Einheitsnummer",
            "PriceEgp" => "Listenpreis (EGP)",
            "Handover" => "Übergabe",
            "PaymentPlans" => "Zahlungspläne",
            "Floor" => "Stockwerk",
            "Furnished" => "Möbliert",
            "GlobalBrokerAccess" => "Globale Maklerfreigabe",
            "" => "–",
            _ => fieldName,
        });
    }

    /// <summary>
    /// Null, empty and whitespace values all show a dash; "True"/"False" and the known status names
    /// are translated, and any other stored value is shown raw.
    /// </summary>
    private static string ValueText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "–";
        return value switch
        {
            "True" => UiTranslator.Text("Ja"),
            "False" => UiTranslator.Text("Nein"),
            "Planning" => UiTranslator.Text("Planung"),
            "UnderConstruction" => UiTranslator.Text("Im Bau"),
            "Available" => UiTranslator.Text("Verfügbar"),
            "Completed" => UiTranslator.Text("Fertiggestellt"),
            "Paused" => UiTranslator.Text("Pausiert"),
            "Cancelled" => UiTranslator.Text("Storniert"),
            "Reserved" => UiTranslator.Text("Reserviert"),
            "Sold" => UiTranslator.Text("Verkauft"),
            "Blocked" => UiTranslator.Text("Gesperrt"),
            "Unavailable" => UiTranslator.Text("Nicht verfügbar"),
            _ => value,
        };
    }

    private sealed record AuditListItem(string OccurredAt, string Company, string User, string Role, string Area, string Entity, string Action, string Field, string? OldValue, string? NewValue);
}
