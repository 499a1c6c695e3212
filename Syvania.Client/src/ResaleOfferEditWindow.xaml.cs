/*
 * Provides the WPF dialog that creates, edits or views a property resale offer for one brokerage
 * company, and checks the named seller against the unit's registered owner. After the window
 * loads, it reads the units and their ownership records into a list, filters that list by project
 * and unit number, and loads the existing offer if an id was given. As the selection or seller
 * name changes, the form shows whether the seller matches the registered owner. On save it
 * validates the input, withdraws a partner-shared offer through the server, writes the offer,
 * recalculates unsettled commissions and, on a mismatch, saves the offer inactive and raises an
 * ownership review.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Syvania.Client.Localization;
using Syvania.Core.Enums;
using Syvania.Core.Services;
using Syvania.Data.Persistence;

namespace Syvania.Client;

public partial class ResaleOfferEditWindow : Window
{
    private readonly ImmobilienDbContext _database;
    private readonly Guid _companyId;
    private readonly UserRole _role;
    private readonly Infrastructure.SyvaniaServerClient? _serverClient;
    /// <summary>
    /// Null until an offer is saved or loaded; SaveOfferAsync sets it after the first save, so a
    /// second save updates that offer instead of adding a new one.
    /// </summary>
    private Guid? _offerId;
    private Core.Entities.PropertyResaleOffer? _offer;
    private List<PropertyOption> _availableProperties = [];
    /// <summary>
    /// Stays false until LoadPropertiesAsync has filled the option lists, so filter events raised
    /// while the controls are being set up are ignored.
    /// </summary>
    private bool _propertyFiltersReady;

    /// <summary>
    /// Only the Agent role can edit; every other role gets the read-only view and cannot save.
    /// </summary>
    private bool CanEdit => _role == UserRole.Agent;

    public ResaleOfferEditWindow(
        ImmobilienDbContext database,
        Guid companyId,
        UserRole role,
        Guid? offerId = null,
        Infrastructure.SyvaniaServerClient? serverClient = null)
    {
        _database = database;
        _companyId = companyId;
        _role = role;
        _serverClient = serverClient;
        _offerId = offerId;
        InitializeComponent();
        Loaded += InitializeWindow;
    }

    /// <summary>
    /// Runs on Loaded. Properties are loaded before the offer because FillForm looks up the offer's
    /// unit in _availableProperties. The offer query is also scoped to _companyId, so SingleAsync
    /// throws when the id belongs to another company.
    /// </summary>
    private async void InitializeWindow(object? sender, RoutedEventArgs e)
    {
        CommissionTypeComboBox.ItemsSource = new[]
        {
            new CommissionTypeOption(UiTranslator.Text("Prozent vom Verkaufspreis"), AdjustmentType.Percentage),
            new CommissionTypeOption(UiTranslator.Text("Fester Betrag"), AdjustmentType.FixedAmount)
        };
        CommissionTypeComboBox.SelectedIndex = 0;
        await LoadPropertiesAsync();
        if (_offerId.HasValue)
        {
            _offer = await _database.PropertyResaleOffers.SingleAsync(item =>
                item.Id == _offerId.Value && item.BrokerageCompanyId == _companyId);
            FillForm(_offer);
            await RestoreOwnershipRequestAsync(_offer.Id);
        }
        if (!CanEdit)
        {
            SetReadOnly();
        }
    }

    private async Task LoadPropertiesAsync()
    {
        // At most 2000 units are read, ordered by project name and then unit number.
        var units = await _database.PropertyUnits.AsNoTracking()
            .Include(item => item.RealEstateProject)
            .OrderBy(item => item.RealEstateProject!.Name).ThenBy(item => item.UnitNumber)
            .Take(2000).ToListAsync();
        var unitIds = units.Select(unit => unit.Id).ToArray();
        // Keyed by unit id, so each unit can have at most one ownership record here; a second
        // record for the same unit makes ToDictionaryAsync throw.
        var ownerships = await _database.PropertyOwnerships.AsNoTracking()
            .Where(item => unitIds.Contains(item.PropertyUnitId))
            .ToDictionaryAsync(item => item.PropertyUnitId);
        // Units without an ownership record get empty owner fields, which UpdateOwnershipPreview
        // treats as having no confirmed owner.
        _availableProperties = units
            .Select(unit => new PropertyOption(
                unit.Id,
                unit.RealEstateProjectId,
                unit.RealEstateProject?.Name ?? string.Empty,
                unit.UnitNumber,
                $"{unit.RealEstateProject?.Name} · {unit.UnitNumber} · {unit.RealEstateProject?.City}",
                ownerships.GetValueOrDefault(unit.Id)?.OwnerName ?? string.Empty,
                ownerships.GetValueOrDefault(unit.Id)?.OwnerEmail ?? string.Empty))
            .ToList();
        // The first entry has a null id and means no project filter. Projects are grouped by id
        // and name, so each distinct pair appears once.
        ProjectFilterComboBox.ItemsSource = new[] { new ProjectOption(null, UiTranslator.Text("Alle zugänglichen Projekte")) }
            .Concat(_availableProperties.GroupBy(item => new { item.ProjectId, item.ProjectName })
            .OrderBy(group => group.Key.ProjectName)
            .Select(group => new ProjectOption(group.Key.ProjectId, group.Key.ProjectName)));
        // Setting the index here raises a change while the ready flag is still false, so that
        // event is ignored; the explicit call below does the first filtering.
        ProjectFilterComboBox.SelectedIndex = 0;
        _propertyFiltersReady = true;
        ApplyPropertyFilter();
    }

    private void PropertyFilter_Changed(object sender, RoutedEventArgs e)
    {
        if (_propertyFiltersReady) ApplyPropertyFilter();
    }

    private void ApplyPropertyFilter()
    {
        var project = ProjectFilterComboBox.SelectedItem as ProjectOption;
        var projectId = project?.Id;
        var unitSearch = UnitNumberSearchTextBox.Text.Trim();
        // Both filters must pass. The unit search is a culture-aware, case-insensitive substring
        // match, so "a1" matches both "A12" and "A13".
        var filtered = _availableProperties.Where(item =>
            (!projectId.HasValue || item.ProjectId == projectId.Value) &&
            (unitSearch.Length == 0 || item.UnitNumber.Contains(
                unitSearch, StringComparison.CurrentCultureIgnoreCase))).ToList();
        // The earlier selection is kept only if it survives the new filter. If it does not and
        // exactly one unit remains, that unit is selected automatically.
        var selectedId = (PropertyComboBox.SelectedItem as PropertyOption)?.Id;
        PropertyComboBox.ItemsSource = filtered;
        PropertyComboBox.SelectedItem = filtered.FirstOrDefault(item => item.Id == selectedId);
        if (PropertyComboBox.SelectedItem is null && filtered.Count == 1) PropertyComboBox.SelectedIndex = 0;
        PropertyMatchHintText.Text = filtered.Count switch
        {
            0 => UiTranslator.Text("Keine passende Immobilie gefunden."),
            1 => UiTranslator.Text("Eine passende Immobilie gefunden."),
            _ => $"{filtered.Count} {UiTranslator.Text("passende Immobilien gefunden.")}"
        };
        UpdateOwnershipPreview();
    }

    private void PropertySelection_Changed(object sender, SelectionChangedEventArgs e)
    {
        UpdateOwnershipPreview();
    }

    private void SellerName_Changed(object sender, TextChangedEventArgs e)
    {
        UpdateOwnershipPreview();
    }

    private void ExternalOwnershipChange_Changed(object sender, RoutedEventArgs e)
    {
        ExternalOwnershipNotePanel.Visibility = ExternalOwnershipChangeCheckBox.IsChecked == true
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Sets the owner and guidance text for four cases: no unit selected, no registered owner, no
    /// seller name yet, and seller matching or differing from the owner. Only the no-owner and
    /// mismatch cases show the external-sale checkbox.
    /// </summary>
    private void UpdateOwnershipPreview()
    {
        if (PropertyComboBox.SelectedItem is not PropertyOption property)
        {
            RegisteredOwnerText.Text = UiTranslator.Text("Bitte zuerst eine Immobilie auswählen.");
            OwnershipGuidanceText.Text = string.Empty;
            ExternalOwnershipChangeCheckBox.Visibility = Visibility.Collapsed;
            ExternalOwnershipNotePanel.Visibility = Visibility.Collapsed;
            return;
        }

        var sellerName = SellerNameTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(property.RegisteredOwnerName))
        {
            RegisteredOwnerText.Text = UiTranslator.Text("In Syvania ist für diese Immobilie kein bestätigter Eigentümer hinterlegt.");
            OwnershipGuidanceText.Text = UiTranslator.Text("Das Angebot kann nur inaktiv erfasst werden und wird automatisch zur Eigentumsprüfung gemeldet.");
            ShowExternalOwnershipOption();
            return;
        }

        RegisteredOwnerText.Text = string.Format(UiTranslator.Text("Registrierter Eigentümer: {0}"), property.RegisteredOwnerName);
        if (sellerName.Length == 0)
        {
            OwnershipGuidanceText.Text = UiTranslator.Text("Bitte den Namen des Verkäufers exakt anhand seiner Unterlagen erfassen.");
            ExternalOwnershipChangeCheckBox.Visibility = Visibility.Collapsed;
            ExternalOwnershipNotePanel.Visibility = Visibility.Collapsed;
            return;
        }

        // The same name comparison is used again in SaveOfferAsync, so the preview and the save
        // check agree.
        if (Data.Ownership.PropertyOwnershipService.OwnerNamesMatch(
            property.RegisteredOwnerName, sellerName))
        {
            OwnershipGuidanceText.Text = UiTranslator.Text("Der Verkäufer stimmt mit der registrierten Eigentümerakte überein.");
            // A matching name clears any earlier external-sale confirmation, so it is not carried
            // into the save.
            ExternalOwnershipChangeCheckBox.IsChecked = false;
            ExternalOwnershipChangeCheckBox.Visibility = Visibility.Collapsed;
            ExternalOwnershipNotePanel.Visibility = Visibility.Collapsed;
            return;
        }

        OwnershipGuidanceText.Text = UiTranslator.Text("Der Verkäufer weicht von der registrierten Eigentümerakte ab. Prüfen Sie zuerst Schreibweise und Unterlagen. Bei einem Verkauf außerhalb von Syvania kann das Angebot inaktiv erfasst und zur Prüfung gemeldet werden.");
        ShowExternalOwnershipOption();
    }

    /// <summary>
    /// The note panel follows the checkbox, so a note typed earlier reappears when the option is
    /// shown again.
    /// </summary>
    private void ShowExternalOwnershipOption()
    {
        ExternalOwnershipChangeCheckBox.Visibility = Visibility.Visible;
        ExternalOwnershipNotePanel.Visibility = ExternalOwnershipChangeCheckBox.IsChecked == true
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Sets the project and unit-number filters first, so the offer's unit is in the filtered list
    /// before it is selected. A unit outside the loaded 2000 leaves the property box empty.
    /// </summary>
    private void FillForm(Core.Entities.PropertyResaleOffer offer)
    {
        var property = _availableProperties.FirstOrDefault(item => item.Id == offer.PropertyUnitId);
        if (property is not null)
        {
            ProjectFilterComboBox.SelectedItem = ProjectFilterComboBox.Items.Cast<ProjectOption>()
                .FirstOrDefault(item => item.Id == property.ProjectId);
            UnitNumberSearchTextBox.Text = property.UnitNumber;
            ApplyPropertyFilter();
            PropertyComboBox.SelectedItem = PropertyComboBox.Items.Cast<PropertyOption>()
                .FirstOrDefault(item => item.Id == offer.PropertyUnitId);
        }
        SellerNameTextBox.Text = offer.SellerName;
        SellerPhoneTextBox.Text = offer.SellerPhone;
        SellerEmailTextBox.Text = offer.SellerEmail;
        SellerAddressTextBox.Text = offer.SellerAddress;
        // "0.##" rounds to at most two decimals and uses the current culture's separator, so
        // 1250000.5 shows as "1250000,5" in a culture that uses a decimal comma.
        AskingPriceTextBox.Text = offer.AskingPrice.ToString("0.##", CultureInfo.CurrentCulture);
        CurrencyComboBox.SelectedItem = offer.CurrencyCode;
        // First throws unless the stored commission type is one of the two options set in
        // InitializeWindow.
        CommissionTypeComboBox.SelectedItem = CommissionTypeComboBox.Items.Cast<CommissionTypeOption>()
            .First(item => item.Type == offer.BrokerageCommissionType);
        CommissionValueTextBox.Text = offer.BrokerageCommissionValue.ToString("0.##", CultureInfo.CurrentCulture);
        AgentSharePercentTextBox.Text = offer.AgentSharePercent.ToString("0.##", CultureInfo.CurrentCulture);
        NotesTextBox.Text = offer.Notes;
        ActiveCheckBox.IsChecked = offer.IsActive;
    }

    /// <summary>
    /// Restores the external-sale note from the newest open or in-review conflict for this resale
    /// offer. Text after the marker is taken as the note; a reason without the marker is used
    /// whole.
    /// </summary>
    private async Task RestoreOwnershipRequestAsync(Guid offerId)
    {
        var conflict = await _database.OwnershipConflicts.AsNoTracking()
            .Where(item => item.SourceType == OwnershipSourceType.Resale
                && item.SourceEntityId == offerId
                && (item.Status == OwnershipConflictStatus.Open
                    || item.Status == OwnershipConflictStatus.InReview))
            .OrderByDescending(item => item.DetectedAtUtc)
            .FirstOrDefaultAsync();
        if (conflict is null)
        {
            return;
        }

        const string marker = "Hinweis des meldenden Unternehmens:";
        var markerIndex = conflict.Reason.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        ExternalOwnershipChangeCheckBox.IsChecked = true;
        ExternalOwnershipNoteTextBox.Text = markerIndex < 0
            ? conflict.Reason
            : conflict.Reason[(markerIndex + marker.Length)..].Trim();
        ShowExternalOwnershipOption();
    }

    /// <summary>
    /// Only input controls are disabled. The files button stays usable and opens its window
    /// read-only.
    /// </summary>
    private void SetReadOnly()
    {
        HeadingText.Text = UiTranslator.Text("Weiterverkaufsangebot ansehen");
        foreach (var control in new Control[] { ProjectFilterComboBox, UnitNumberSearchTextBox, PropertyComboBox, SellerNameTextBox, SellerPhoneTextBox, SellerEmailTextBox, SellerAddressTextBox, AskingPriceTextBox, CurrencyComboBox, CommissionTypeComboBox, CommissionValueTextBox, AgentSharePercentTextBox, NotesTextBox, ActiveCheckBox, ExternalOwnershipChangeCheckBox, ExternalOwnershipNoteTextBox })
        {
            control.IsEnabled = false;
        }
        SaveButton.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// A new offer must be saved before files can be attached. In read-only mode the save fails its
    /// CanEdit check, so files open only for an offer that already exists.
    /// </summary>
    private async void OpenFiles_Click(object sender, RoutedEventArgs e)
    {
        if (!_offerId.HasValue && !await SaveOfferAsync(documentsWillOpen: true)) return;
        new ResaleOfferFilesWindow(_database, _offerId!.Value, readOnly: !CanEdit) { Owner = this }
            .ShowDialog();
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (await SaveOfferAsync()) DialogResult = true;
    }

    /// <summary>
    /// Returns false, without writing anything, on failed validation, an unresolved owner mismatch
    /// or a failed withdrawal from sharing. It returns true once the offer is stored, even when it
    /// was saved inactive for review.
    /// </summary>
    private async Task<bool> SaveOfferAsync(bool documentsWillOpen = false)
    {
        // Asking price must be above zero, the commission value zero or more, and the agent share
        // between 0 and 100 inclusive.
        if (!CanEdit || PropertyComboBox.SelectedItem is not PropertyOption property ||
            string.IsNullOrWhiteSpace(SellerNameTextBox.Text) ||
            !TryParseDecimal(AskingPriceTextBox.Text, out var askingPrice) || askingPrice <= 0 ||
            CommissionTypeComboBox.SelectedItem is not CommissionTypeOption commissionType ||
            !TryParseDecimal(CommissionValueTextBox.Text, out var commissionValue) || commissionValue < 0 ||
            !TryParseDecimal(AgentSharePercentTextBox.Text, out var agentShare) || agentShare is < 0 or > 100)
        {
            MessageBox.Show(UiTranslator.Text("Bitte Immobilie, Verkäufer, Preis und Provision vollständig prüfen."));
            return false;
        }

        var offerId = _offerId ?? Guid.NewGuid();
        // An offer that already has an interested buyer skips the ownership check, so
        // ownershipNeedsReview stays false for it.
        var demandReceived = _offerId.HasValue
            && await _database.ResaleOfferInterests.AnyAsync(item =>
                item.PropertyResaleOfferId == _offerId.Value &&
                item.Status == ResaleInterestStatus.Interested);
        var ownershipNeedsReview = false;
        if (!demandReceived)
        {
            // SingleOrDefaultAsync throws if a unit has more than one ownership record. A unit
            // with no record counts as a mismatch.
            var registeredOwner = await _database.PropertyOwnerships
                .AsNoTracking()
                .SingleOrDefaultAsync(item => item.PropertyUnitId == property.Id);
            var sellerMatchesOwner = registeredOwner is not null
                && Data.Ownership.PropertyOwnershipService.OwnerNamesMatch(
                    registeredOwner.OwnerName, SellerNameTextBox.Text);
            // A mismatch needs both the external-sale confirmation and a note describing the
            // source; either one missing stops the save.
            if (!sellerMatchesOwner &&
                ExternalOwnershipChangeCheckBox.IsChecked != true)
            {
                MessageBox.Show(
                    UiTranslator.Text("Der Verkäufer stimmt nicht mit der Eigentümerakte überein. Bitte korrigieren Sie den Namen oder bestätigen Sie ausdrücklich einen möglichen zwischenzeitlichen Verkauf außerhalb von Syvania."),
                    UiTranslator.Text("Eigentümerprüfung"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }
            if (!sellerMatchesOwner &&
                string.IsNullOrWhiteSpace(ExternalOwnershipNoteTextBox.Text))
            {
                MessageBox.Show(
                    UiTranslator.Text("Bitte kurz dokumentieren, woher die Information über den möglichen externen Verkauf stammt."),
                    UiTranslator.Text("Eigentümerprüfung"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                ExternalOwnershipNoteTextBox.Focus();
                return false;
            }
            ownershipNeedsReview = !sellerMatchesOwner;
        }
        // A partner-shared offer is withdrawn through the server before local changes are written.
        // A missing server client is turned into an exception, so both cases show the same error
        // and abort.
        if (_offerId.HasValue && _offer?.IsSharedWithPartnerBrokerages == true)
        {
            try
            {
                if (_serverClient is null)
                {
                    throw new InvalidOperationException();
                }
                await _serverClient.WithdrawSharedResaleAsync(_offerId.Value);
            }
            catch
            {
                MessageBox.Show(
                    this,
                    ResaleSharingText.Get("error", MainWindow.CurrentLanguageCode),
                    Title);
                return false;
            }
        }
        Core.Entities.PropertyResaleOffer offer;
        if (_offerId.HasValue)
        {
            offer = await _database.PropertyResaleOffers.SingleAsync(item => item.Id == _offerId.Value && item.BrokerageCompanyId == _companyId);
        }
        else
        {
            offer = new Core.Entities.PropertyResaleOffer
            {
                Id = offerId,
                BrokerageCompanyId = _companyId,
                CreatedByUserAccountId = Security.AppSession.UserId
            };
            _database.PropertyResaleOffers.Add(offer);
        }
        offer.PropertyUnitId = property.Id;
        offer.SellerName = SellerNameTextBox.Text.Trim();
        offer.SellerPhone = SellerPhoneTextBox.Text.Trim();
        offer.SellerEmail = SellerEmailTextBox.Text.Trim();
        offer.SellerAddress = SellerAddressTextBox.Text.Trim();
        offer.AskingPrice = askingPrice;
        // Falls back to "EGP" when no currency is selected.
        offer.CurrencyCode = CurrencyComboBox.SelectedItem?.ToString() ?? "EGP";
        offer.BrokerageCommissionType = commissionType.Type;
        offer.BrokerageCommissionValue = commissionValue;
        offer.AgentSharePercent = agentShare;
        // An offer flagged for ownership review is always stored inactive at first, whatever the
        // Active checkbox says.
        offer.IsActive = !ownershipNeedsReview && ActiveCheckBox.IsChecked == true;
        offer.Notes = NotesTextBox.Text.Trim();
        offer.UpdatedAtUtc = DateTime.UtcNow;

        if (_offerId.HasValue)
        {
            // Only completed sales with a final price and no commission yet received or paid are
            // recalculated; settled transactions keep their amounts.
            var transactions = await _database.ResaleOfferInterests.Where(item =>
                item.PropertyResaleOfferId == offer.Id && item.CompletedAtUtc != null &&
                item.FinalSalePrice != null && item.BrokerageCommissionReceivedAtUtc == null &&
                item.AgentCommissionPaidAtUtc == null).ToListAsync();
            foreach (var transaction in transactions)
            {
                // Worked example: at 3 percent with a final price of 1,000,000, the brokerage
                // amount is 30,000, and with a 40 percent agent share the agent amount is 12,000.
                // A fixed amount is used as is, whatever the price. The result is never below
                // zero.
                var brokerageAmount = commissionType.Type != Core.Enums.AdjustmentType.Percentage
                    ? commissionValue
                    : transaction.FinalSalePrice!.Value * commissionValue / 100;
                transaction.BrokerageCommissionAmount = Math.Max(0, brokerageAmount);
                transaction.AgentCommissionAmount = transaction.BrokerageCommissionAmount!.Value *
                    agentShare / 100;
                transaction.UpdatedAtUtc = DateTime.UtcNow;
            }
        }

        await _database.SaveChangesAsync();
        // Recording the id here makes OpenFiles_Click and any later save reuse this offer.
        _offerId = offer.Id;
        _offer = offer;
        if (ownershipNeedsReview)
        {
            // The offer must already be saved, because the validation refers to it by offerId. An
            // empty session user id is passed as null.
            var decision = await Data.Ownership.PropertyOwnershipService.ValidateResaleSellerAsync(
                _database,
                property.Id,
                offerId,
                SellerNameTextBox.Text,
                _companyId,
                Security.AppSession.UserId == Guid.Empty ? null : Security.AppSession.UserId,
                ExternalOwnershipNoteTextBox.Text.Trim());
            // When the validation accepts the seller, the Active checkbox value is restored and
            // saved, with no warning shown.
            if (decision.IsAccepted)
            {
                offer.IsActive = ActiveCheckBox.IsChecked == true;
                offer.UpdatedAtUtc = DateTime.UtcNow;
                await _database.SaveChangesAsync();
                return true;
            }

            await _database.SaveChangesAsync();
            var attachmentsPresent = await _database.ResaleOfferFiles.AnyAsync(file =>
                file.PropertyResaleOfferId == offer.Id &&
                file.Category == PropertyFileCategory.OwnershipProof);
            // Without a server client the set holds the offer id, so its count is non-zero and the
            // message says the case is queued locally. An empty set from the upload gives the
            // message that the case was submitted.
            var openConflictIds = _serverClient is null
                ? new HashSet<Guid> { offer.Id }
                : await Infrastructure.OwnershipConflictSynchronizationService
                    .UploadPendingAsync(_database, _serverClient);
            var submissionText = openConflictIds.Count == 0
                ? UiTranslator.Text("Der Prüfungsfall wurde an die Plattformverwaltung übermittelt.")
                : UiTranslator.Text("Der Prüfungsfall ist lokal vorgemerkt und wird bei erreichbarem Server automatisch übertragen.");
            // Checks for files in the OwnershipProof category on this offer, so the message says
            // whether proof was sent or can be added later.
            var proofText = attachmentsPresent
                ? UiTranslator.Text("Der Eigentumsnachweis wurde mitgesendet.")
                : UiTranslator.Text("Ein Eigentumsnachweis kann später über Dokumente nachgereicht werden. Bis dahin übernimmt die Plattformverwaltung die weitere Klärung.");
            MessageBox.Show(
                UiTranslator.Text("Das Weiterverkaufsangebot wurde inaktiv gespeichert. Es kann erst nach Klärung des Eigentümers veröffentlicht oder abgeschlossen werden.")
                    + Environment.NewLine + Environment.NewLine
                    + submissionText + Environment.NewLine + proofText,
                UiTranslator.Text("Eigentümerprüfung erforderlich"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        return true;
    }

    /// <summary>
    /// The comment below refers to the shared DecimalInput parser; the current culture is passed so
    /// locale-formatted input parses as well.
    /// </summary>
    private static bool TryParseDecimal(string text, out decimal value)
    {
        // "1234.5" is still accepted where the comma is the decimal separator.
        return Infrastructure.DecimalInput.TryParse(text, CultureInfo.CurrentCulture, out value);
    }

    /// <summary>
    /// ToString returns the label, so the combo box shows project, unit number and city.
    /// </summary>
    private sealed record PropertyOption(Guid Id, Guid ProjectId, string ProjectName, string UnitNumber, string Label, string RegisteredOwnerName, string RegisteredOwnerEmail)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// A null Id stands for the "all projects" entry that ApplyPropertyFilter treats as no filter.
    /// </summary>
    private sealed record ProjectOption(Guid? Id, string Name)
    {
        public override string ToString() => Name;
    }

    /// <summary>
    /// Pairs the translated label with the commission type that SaveOfferAsync stores and uses for
    /// the calculation.
    /// </summary>
    private sealed record CommissionTypeOption(string Label, AdjustmentType Type)
    {
        public override string ToString() => Label;
    }
}
