/*
 * Provides a WPF window where a company registers and reviews customer-protection (first-contact)
 * entries per real-estate project, scoped by the session company and the user's role. On load it
 * fills the editor combo boxes, marks lapsed entries as expired directly in the database, and then
 * fills the grid, in that order. The role decides which panels and buttons appear and which rows
 * the grid shows. Broker users register entries after a duplicate check against active entries for
 * the project, developer administrators confirm pending ones, and administrators on either side
 * release them. Every change loads a tracked entity, saves through the shared context and reloads
 * the grid.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Syvania.Client.Localization;
using Syvania.Client.Security;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Data.Persistence;

namespace Syvania.Client;

public partial class CustomerProtectionsWindow : Window
{
    /// <summary>
    /// Shared by every query and save here; update paths rely on entities tracked by this same
    /// instance when SaveChangesAsync runs.
    /// </summary>
    private readonly ImmobilienDbContext _database;
    private readonly Guid _companyId;
    private readonly UserRole _role;
    /// <summary>
    /// When set and found among the active customers, it becomes the initial customer selection;
    /// otherwise the first customer is used.
    /// </summary>
    private readonly Guid? _preselectedCustomerId;

    public CustomerProtectionsWindow(
        ImmobilienDbContext database,
        Guid companyId,
        UserRole role,
        Guid? preselectedCustomerId = null)
    {
        _database = database;
        _companyId = companyId;
        _role = role;
        _preselectedCustomerId = preselectedCustomerId;
        InitializeComponent();

        // Visibility is fixed once because the role is readonly; Confirm_Click and Release_Click
        // still recheck the role themselves.
        RegistrationPanel.Visibility = IsBroker ? Visibility.Visible : Visibility.Collapsed;
        ConfirmButton.Visibility = IsDeveloperAdministrator
            ? Visibility.Visible
            : Visibility.Collapsed;
        ReleaseButton.Visibility = CanRelease ? Visibility.Visible : Visibility.Collapsed;
        ContactDatePicker.SelectedDate = DateTime.Today;
        // Data loading waits for Loaded so the named controls exist before their sources are
        // assigned.
        Loaded += LoadWindow;
    }

    private bool IsBroker =>
        _role is UserRole.BrokerageAdministrator or UserRole.Agent;

    private bool IsDeveloper =>
        _role is UserRole.DeveloperAdministrator or UserRole.DeveloperEmployee;

    private bool IsDeveloperAdministrator =>
        _role == UserRole.DeveloperAdministrator;

    /// <summary>
    /// Covers one administrator role from each side, so developer and brokerage administrators can
    /// both release.
    /// </summary>
    private bool CanRelease =>
        _role is UserRole.DeveloperAdministrator or UserRole.BrokerageAdministrator;

    /// <summary>
    /// Expiry runs before the grid query so lapsed entries already appear as expired in the list.
    /// </summary>
    private async void LoadWindow(object sender, RoutedEventArgs e)
    {
        await LoadEditorOptionsAsync();
        await ExpireRegistrationsAsync();
        await LoadRegistrationsAsync();
    }

    private async Task LoadEditorOptionsAsync()
    {
        // Only active customers of this company, sorted by name, feed the customer picker.
        var customers = await _database.CustomerProfiles
            .AsNoTracking()
            .Where(customer => customer.CompanyId == _companyId && customer.IsActive)
            .OrderBy(customer => customer.FullName)
            .Select(customer => new CustomerOption(
                customer.Id,
                customer.FullName))
            .ToListAsync();
        CustomerComboBox.ItemsSource = customers;
        // With an empty list both lookups yield null, leaving no customer selected, which
        // Register_Click then rejects.
        CustomerComboBox.SelectedItem = customers.FirstOrDefault(customer =>
                                            customer.Id == _preselectedCustomerId)
                                        ?? customers.FirstOrDefault();

        // A project is offered if the company owns it, it is open to all brokerages, or an active
        // broker-access row links it to this company.
        var projects = await _database.RealEstateProjects
            .AsNoTracking()
            .Where(project => project.OwnerCompanyId == _companyId
                              || project.IsVisibleToAllBrokerages
                              || _database.ProjectBrokerAccesses.Any(access =>
                                  access.RealEstateProjectId == project.Id
                                  && access.BrokerageCompanyId == _companyId
                                  && access.IsActive))
            .OrderBy(project => project.Name)
            .Select(project => new ProjectOption(project.Id, project.Name))
            .ToListAsync();
        // The handler is detached while the source and index change so the explicit awaited load
        // below is the only unit query; a second overlapping query on the same DbContext would
        // fail.
        ProjectComboBox.SelectionChanged -= Project_SelectionChanged;
        ProjectComboBox.ItemsSource = projects;
        ProjectComboBox.SelectedIndex = projects.Count > 0 ? 0 : -1;
        ProjectComboBox.SelectionChanged += Project_SelectionChanged;
        await LoadPropertyOptionsAsync();

        // Lists every event type in enum order; index 0 selects the first declared value.
        EventTypeComboBox.ItemsSource = Enum.GetValues<CustomerProtectionEventType>()
            .Select(value => new EventOption(value, EventText(value)))
            .ToList();
        EventTypeComboBox.SelectedIndex = 0;
    }

    private async void Project_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        await LoadPropertyOptionsAsync();
    }

    private async Task LoadPropertyOptionsAsync()
    {
        // Without a selected project the unit picker is cleared and no query runs.
        if (ProjectComboBox.SelectedItem is not ProjectOption project)
        {
            PropertyComboBox.ItemsSource = null;
            return;
        }

        var options = await _database.PropertyUnits
            .AsNoTracking()
            .Where(unit => unit.RealEstateProjectId == project.Id)
            .OrderBy(unit => unit.UnitNumber)
            .Select(unit => new PropertyOption(unit.Id, unit.UnitNumber))
            .ToListAsync();
        // The null-Id entry stands for the whole project and is selected by default, so a
        // registration covers the project unless a unit is picked.
        options.Insert(0, new PropertyOption(null, UiTranslator.Text("Gesamtes Projekt")));
        PropertyComboBox.ItemsSource = options;
        PropertyComboBox.SelectedIndex = 0;
    }

    private async void Register_Click(object sender, RoutedEventArgs e)
    {
        // Rejects a missing selection or a protection period outside 1–730 days; for example "0",
        // "731" or "abc" all show the warning.
        if (CustomerComboBox.SelectedItem is not CustomerOption customerOption
            || ProjectComboBox.SelectedItem is not ProjectOption project
            || EventTypeComboBox.SelectedItem is not EventOption eventOption
            || !int.TryParse(ProtectionDaysTextBox.Text.Trim(), out var protectionDays)
            || protectionDays is < 1 or > 730)
        {
            MessageBox.Show(UiTranslator.Text(
                "Bitte Kunde, Projekt, Kontaktart und eine Schutzfrist zwischen 1 und 730 Tagen angeben."),
                UiTranslator.Text("Kundenschutz"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The customer is reread scoped to this company; if it is not found the method exits
        // without a message.
        var customer = await _database.CustomerProfiles
            .AsNoTracking()
            .SingleOrDefaultAsync(item => item.Id == customerOption.Id
                                          && item.CompanyId == _companyId);
        if (customer is null)
        {
            return;
        }

        var now = DateTime.UtcNow;
        // Loads every unexpired pending, confirmed or disputed entry for the project from any
        // brokerage, then compares customers in memory because SameCustomer cannot be translated
        // into SQL.
        var duplicate = (await _database.CustomerProtectionRegistrations
                .AsNoTracking()
                .Include(item => item.CustomerProfile)
                .Include(item => item.BrokerageCompany)
                .Include(item => item.RegisteredByUserAccount)
                .Where(item => item.RealEstateProjectId == project.Id
                               && item.ProtectedUntilUtc > now
                               && (item.Status == CustomerProtectionStatus.PendingConfirmation
                                   || item.Status == CustomerProtectionStatus.Confirmed
                                   || item.Status == CustomerProtectionStatus.Disputed))
                .ToListAsync())
            .FirstOrDefault(item => item.CustomerProfile is not null
                                    && SameCustomer(customer, item.CustomerProfile));
        if (duplicate is not null)
        {
            // Missing related rows fall back to placeholder text so the warning can still be
            // built.
            var agency = duplicate.BrokerageCompany?.Name ?? UiTranslator.Text("anderes Maklerbüro");
            var agent = duplicate.RegisteredByUserAccount?.DisplayName ?? "–";
            MessageBox.Show(
                $"{UiTranslator.Text("Dieser Kunde besitzt für das Projekt bereits aktiven Kundenschutz.")}\n\n{agency}\n{agent}\n" +
                $"{duplicate.ContactOccurredAtUtc.ToLocalTime():dd.MM.yyyy} – " +
                $"{duplicate.ProtectedUntilUtc.ToLocalTime():dd.MM.yyyy}\n" +
                duplicate.ReferenceCode,
                UiTranslator.Text("Doppelkontakt erkannt"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Anchoring the date at local noon keeps the UTC value on the same calendar date for
        // offsets up to twelve hours; noon in UTC+2 becomes 10:00 UTC that day.
        var contactDate = (ContactDatePicker.SelectedDate ?? DateTime.Today).Date.AddHours(12);
        var occurred = DateTime.SpecifyKind(contactDate, DateTimeKind.Local).ToUniversalTime();
        var propertyId = (PropertyComboBox.SelectedItem as PropertyOption)?.Id;
        // The reference is "CPT-", an eight-digit date and a dash (13 characters) plus the first 7
        // hex digits of a new GUID, cut to 20 and upper-cased; protection runs from the contact
        // time, so noon on 1 March plus 30 days ends at noon on 31 March.
        var registration = new CustomerProtectionRegistration
        {
            ReferenceCode = $"CPT-{now:yyyyMMdd}-{Guid.NewGuid():N}"[..20].ToUpperInvariant(),
            BrokerageCompanyId = _companyId,
            CustomerProfileId = customer.Id,
            RealEstateProjectId = project.Id,
            PropertyUnitId = propertyId,
            RegisteredByUserAccountId = AppSession.UserId,
            EventType = eventOption.Value,
            Status = CustomerProtectionStatus.PendingConfirmation,
            ContactOccurredAtUtc = occurred,
            ProtectedUntilUtc = occurred.AddDays(protectionDays),
            Notes = NotesTextBox.Text.Trim(),
            CreatedAtUtc = now,
            UpdatedAtUtc = now
        };
        _database.CustomerProtectionRegistrations.Add(registration);
        // The notes box is cleared and the grid reloaded only after the save succeeds.
        await _database.SaveChangesAsync();
        NotesTextBox.Clear();
        await LoadRegistrationsAsync();
        MessageBox.Show(UiTranslator.Text(
            "Der Erstkontakt wurde registriert und dem Bauträger zur Bestätigung bereitgestellt."),
            UiTranslator.Text("Kundenschutz"), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private async Task LoadRegistrationsAsync()
    {
        var query = _database.CustomerProtectionRegistrations
            .AsNoTracking()
            .Include(item => item.CustomerProfile)
            .Include(item => item.BrokerageCompany)
            .Include(item => item.RegisteredByUserAccount)
            .Include(item => item.RealEstateProject)
            .Include(item => item.PropertyUnit)
            .AsQueryable();
        // Brokers see their own company's entries and developers see entries on projects they own;
        // any other role gets no filter and sees all rows.
        if (IsBroker)
        {
            query = query.Where(item => item.BrokerageCompanyId == _companyId);
        }
        else if (IsDeveloper)
        {
            query = query.Where(item => item.RealEstateProject != null
                                        && item.RealEstateProject.OwnerCompanyId == _companyId);
        }

        var registrations = await query
            .OrderByDescending(item => item.ContactOccurredAtUtc)
            .ToListAsync();
        // Rows are flattened to display strings; an entry without a unit shows the whole-project
        // label.
        ProtectionsGrid.ItemsSource = registrations.Select(item => new ProtectionListItem(
            item.Id,
            item.ReferenceCode,
            item.CustomerProfile?.FullName ?? "–",
            item.BrokerageCompany?.Name ?? "–",
            item.RegisteredByUserAccount?.DisplayName ?? "–",
            item.RealEstateProject?.Name ?? "–",
            item.PropertyUnit?.UnitNumber ?? UiTranslator.Text("Gesamtes Projekt"),
            EventText(item.EventType),
            item.ContactOccurredAtUtc.ToLocalTime().ToString("dd.MM.yyyy"),
            item.ProtectedUntilUtc.ToLocalTime().ToString("dd.MM.yyyy"),
            StatusText(item.Status))).ToList();
        SummaryText.Text = $"{registrations.Count} {UiTranslator.Text("Kundenschutz-Einträge")}";
    }

    private async void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // Only a developer administrator may confirm, only entries the access check allows, and
        // only while still pending; every failed condition returns silently.
        if (!IsDeveloperAdministrator
            || !TrySelected(out var selected)
            || await LoadAllowedForUpdateAsync(selected.Id) is not { } registration
            || registration.Status != CustomerProtectionStatus.PendingConfirmation)
        {
            return;
        }

        // The entity is tracked, so setting the fields and saving issues the update.
        registration.Status = CustomerProtectionStatus.Confirmed;
        registration.ConfirmedByUserAccountId = AppSession.UserId;
        registration.ConfirmedAtUtc = DateTime.UtcNow;
        registration.UpdatedAtUtc = DateTime.UtcNow;
        await _database.SaveChangesAsync();
        await LoadRegistrationsAsync();
    }

    private async void Release_Click(object sender, RoutedEventArgs e)
    {
        // Unlike confirmation, release does not check the current status, so any allowed entry,
        // including expired or disputed ones, becomes Released.
        if (!CanRelease
            || !TrySelected(out var selected)
            || await LoadAllowedForUpdateAsync(selected.Id) is not { } registration)
        {
            return;
        }

        registration.Status = CustomerProtectionStatus.Released;
        registration.UpdatedAtUtc = DateTime.UtcNow;
        await _database.SaveChangesAsync();
        await LoadRegistrationsAsync();
    }

    /// <summary>
    /// Loads the entry with tracking and returns it only when the caller's side owns it: a broker
    /// through the brokerage id, a developer through the project owner; otherwise null.
    /// </summary>
    private async Task<CustomerProtectionRegistration?> LoadAllowedForUpdateAsync(Guid id)
    {
        var registration = await _database.CustomerProtectionRegistrations
            .Include(value => value.RealEstateProject)
            .SingleOrDefaultAsync(value => value.Id == id);
        if (registration is null)
        {
            return null;
        }

        if (IsBroker && registration.BrokerageCompanyId == _companyId)
        {
            return registration;
        }
        return IsDeveloper && registration.RealEstateProject?.OwnerCompanyId == _companyId
            ? registration
            : null;
    }

    /// <summary>
    /// Shows a prompt and returns false when no grid row is selected, so callers can simply exit.
    /// </summary>
    private bool TrySelected(out ProtectionListItem selected)
    {
        selected = ProtectionsGrid.SelectedItem as ProtectionListItem;
        if (selected is not null)
        {
            return true;
        }
        MessageBox.Show(UiTranslator.Text("Bitte zuerst einen Kundenschutz-Eintrag auswählen."));
        return false;
    }

    /// <summary>
    /// A set-based update in the database marks pending or confirmed entries whose end time has
    /// passed as expired; disputed entries are left unchanged.
    /// </summary>
    private async Task ExpireRegistrationsAsync()
    {
        var now = DateTime.UtcNow;
        await _database.CustomerProtectionRegistrations
            .Where(item => item.ProtectedUntilUtc <= now
                           && (item.Status == CustomerProtectionStatus.PendingConfirmation
                               || item.Status == CustomerProtectionStatus.Confirmed))
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(item => item.Status, CustomerProtectionStatus.Expired)
                .SetProperty(item => item.UpdatedAtUtc, now));
    }

    /// <summary>
    /// Customers match on a trimmed, case-insensitive non-blank email, or on phone digits of at
    /// least seven; "030 123 4567" and "(030) 1234567" both reduce to "0301234567" and match.
    /// </summary>
    private static bool SameCustomer(CustomerProfile left, CustomerProfile right)
    {
        var leftEmail = left.Email.Trim().ToUpperInvariant();
        var rightEmail = right.Email.Trim().ToUpperInvariant();
        var leftPhone = Digits(left.Phone);
        var rightPhone = Digits(right.Phone);
        return (!string.IsNullOrWhiteSpace(leftEmail) && leftEmail == rightEmail)
               || (leftPhone.Length >= 7 && leftPhone == rightPhone);
    }

    /// <summary>
    /// Strips everything but digits, so formatting characters do not affect phone comparison.
    /// </summary>
    private static string Digits(string value) =>
        new(value.Where(char.IsDigit).ToArray());

    /// <summary>
    /// Known event types get fixed labels; any other value passes its enum name to the translator.
    /// </summary>
    private static string EventText(CustomerProtectionEventType value) => value switch
    {
        CustomerProtectionEventType.ExposePresented => UiTranslator.Text("Exposé gezeigt"),
        CustomerProtectionEventType.ViewingScheduled => UiTranslator.Text("Besichtigung vereinbart"),
        CustomerProtectionEventType.OnSiteViewing => UiTranslator.Text("Vor-Ort-Besichtigung"),
        CustomerProtectionEventType.IntroducedToDeveloper => UiTranslator.Text("Beim Bauträger vorgestellt"),
        CustomerProtectionEventType.HoldRequested => UiTranslator.Text("Halten angefragt"),
        CustomerProtectionEventType.ReservationRequested => UiTranslator.Text("Reservierung angefragt"),
        _ => UiTranslator.Text(value.ToString())
    };

    /// <summary>
    /// Same pattern as EventText, mapping each status to a translated label with the enum name as
    /// fallback.
    /// </summary>
    private static string StatusText(CustomerProtectionStatus value) => value switch
    {
        CustomerProtectionStatus.PendingConfirmation => UiTranslator.Text("Bestätigung ausstehend"),
        CustomerProtectionStatus.Confirmed => UiTranslator.Text("Bestätigt"),
        CustomerProtectionStatus.Disputed => UiTranslator.Text("In Klärung"),
        CustomerProtectionStatus.Released => UiTranslator.Text("Aufgehoben"),
        CustomerProtectionStatus.Expired => UiTranslator.Text("Abgelaufen"),
        _ => UiTranslator.Text(value.ToString())
    };

    /// <summary>
    /// Combo-box items pair an id with its display label; selection handlers read the id back from
    /// the selected item.
    /// </summary>
    private sealed record CustomerOption(Guid Id, string Label);
    private sealed record ProjectOption(Guid Id, string Label);
    private sealed record PropertyOption(Guid? Id, string Label);
    private sealed record EventOption(CustomerProtectionEventType Value, string Label);

    /// <summary>
    /// One grid row per entry, carrying the id for Confirm_Click and Release_Click plus
    /// preformatted display strings.
    /// </summary>
    private sealed record ProtectionListItem(
        Guid Id,
        string Reference,
        string Customer,
        string Brokerage,
        string Agent,
        string Project,
        string Unit,
        string EventType,
        string Occurred,
        string ProtectedUntil,
        string Status);
}
