/*
 * Shows and toggles a block on one real estate project, either for the user's own brokerage
 * through its ProjectBrokerAccess row or project-wide through the project's own block fields. The
 * role picks the scope. LoadWindow reads the current state and shows the stored reason in the
 * interface language, then UpdateState sets the labels from _isBlocked. Save_Click checks
 * permission again, flips the block, and writes it with ExecuteUpdateAsync or a new access row. It
 * then refreshes the reason's translations and stores the source language that the refresh
 * reports.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Syvania.Client.Infrastructure;
using Syvania.Client.Localization;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
using Syvania.Core.Services;
using Syvania.Data.Persistence;

namespace Syvania.Client;

public partial class ProjectBlockWindow : Window
{
    /// <summary>
    /// One context serves every query and update here; Save_Click clears its change tracker between
    /// steps because ExecuteUpdateAsync writes past tracked entities.
    /// </summary>
    private readonly ImmobilienDbContext _database;
    private readonly Guid _projectId;
    private readonly Guid _companyId;
    private readonly UserRole _role;
    /// <summary>
    /// The state as loaded; Save_Click always stores its opposite, so one save either blocks or
    /// unblocks.
    /// </summary>
    private bool _isBlocked;

    public ProjectBlockWindow(ImmobilienDbContext database, Guid projectId, Guid companyId, UserRole role)
    {
        _database = database;
        _projectId = projectId;
        _companyId = companyId;
        _role = role;

        InitializeComponent();
        // The queries run in Loaded, after InitializeComponent has created the controls they fill.
        Loaded += LoadWindow;
    }

    /// <summary>
    /// Brokerage administrators edit only their company's access row; every other role edits the
    /// project-wide block.
    /// </summary>
    private bool IsBrokerageScope => _role == UserRole.BrokerageAdministrator;

    private async void LoadWindow(object sender, RoutedEventArgs e)
    {
        // SingleAsync throws when no project has this id.
        var project = await _database.RealEstateProjects
            .AsNoTracking()
            .SingleAsync(p => p.Id == _projectId);
        ProjectNameText.Text = project.Name;

        if (IsBrokerageScope)
        {
            var access = await _database.ProjectBrokerAccesses
                .AsNoTracking()
                .FirstOrDefaultAsync(item => item.RealEstateProjectId == _projectId && item.BrokerageCompanyId == _companyId);
            // With no access row the project counts as not blocked for this brokerage, and the
            // reason box stays empty.
            _isBlocked = access?.IsBlockedByBrokerage == true;
            ReasonTextBox.Text = access is null
                ? string.Empty
                : await TranslatedReasonAsync(nameof(ProjectBrokerAccess), access.Id, nameof(ProjectBrokerAccess.BrokerageBlockReason), access.BrokerageBlockReason);
            // "und" is kept when no access row exists.
            _sourceLanguageCode = access?.BrokerageBlockReasonLanguageCode ?? "und";
            ScopeText.Text = UiTranslator.Text("Diese Sperre betrifft nur Ihr Maklerunternehmen. Das Projekt bleibt für andere Makler und für sämtliche Interessenten unverändert.");
        }
        else
        {
            _isBlocked = project.IsGloballyBlocked;
            ReasonTextBox.Text = await TranslatedReasonAsync(nameof(RealEstateProject), project.Id, nameof(RealEstateProject.GlobalBlockReason), project.GlobalBlockReason);
            _sourceLanguageCode = project.GlobalBlockReasonLanguageCode;
            ScopeText.Text = UiTranslator.Text("Diese Sperre wirkt projektweit. Exposés werden nicht gelöscht; Interessenten-Funktionen für dieses neue und ihre bestehenden Projekte bleiben verborgen.");
        }

        // Runs last because UpdateState reads the reason text set above.
        UpdateState();
    }

    /// <summary>
    /// Reads the stored translation for the interface language as the project list does, with a
    /// plain "ar" row standing in for "ar-EG"; without one the original reason is shown.
    /// </summary>
    private async Task<string> TranslatedReasonAsync(string entityType, Guid entityId, string fieldName, string original)
    {
        // The code is normalized first so it matches the stored LanguageCode values.
        var currentLanguage = LocalizedTextService.NormalizeLanguageCode(MainWindow.CurrentLanguageCode);
        var translation = await _database.LocalizedTextTranslations.AsNoTracking()
            .Where(item => item.EntityType == entityType && item.EntityId == entityId && item.FieldName == fieldName &&
                (item.LanguageCode == currentLanguage || (currentLanguage == "ar-EG" && item.LanguageCode == "ar")))
            .OrderByDescending(item => item.LanguageCode == currentLanguage)
            .FirstOrDefaultAsync();
        return translation?.Text ?? original;
    }

    private void UpdateState()
    {
        HeadingText.Text = UiTranslator.Text(_isBlocked ? "Projektsperre bearbeiten" : "Projekt sperren");
        StatusText.Text = UiTranslator.Text(_isBlocked
            ? "Das Projekt ist derzeit gesperrt."
            : "Das Projekt ist derzeit nicht gesperrt.");
        SaveButton.Content = UiTranslator.Text(_isBlocked ? "Sperre aufheben" : "Projekt sperren");
        StatusBorder.Background = _isBlocked
            ? new SolidColorBrush(Color.FromRgb(254, 226, 226))
            : new SolidColorBrush(Color.FromRgb(254, 243, 199));
        // The original-language note appears only for a blocked project with a non-blank reason;
        // otherwise the note about preparing translations on save is shown.
        TranslationStatusText.Text = _isBlocked && !string.IsNullOrWhiteSpace(ReasonTextBox.Text)
            ? UiTranslator.Text("Originalsprache") + ": " + LocalizedTextService.LanguageName(_sourceLanguageCode)
              + " · " + UiTranslator.Text("Der Text wird passend zur Oberflächensprache angezeigt.")
            : UiTranslator.Text("Beim Speichern werden Übersetzungen für alle Oberflächensprachen vorbereitet.");
    }
    /// <summary>
    /// "und" is the language code also written when a reason is cleared; loading sets it from the
    /// stored reason's language code.
    /// </summary>
    private string _sourceLanguageCode = "und";

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Project and company are read again at save time, so the check uses current data rather
        // than what the window loaded.
        var current = await _database.RealEstateProjects
            .AsNoTracking()
            .SingleOrDefaultAsync(p => p.Id == _projectId);
        var company = await _database.Companies
            .AsNoTracking()
            .SingleOrDefaultAsync(c => c.Id == _companyId);
        // Saving stops if the project is gone, the company is missing or inactive, or
        // ProjectBlockPolicy.CanManage refuses. The window then closes without a message.
        if (current is null || company?.IsActive != true
            || !ProjectBlockPolicy.CanManage(company.Type, _role, _companyId, current.OwnerCompanyId))
        {
            Close();
            return;
        }

        var reason = ReasonTextBox.Text.Trim();
        // Blocking needs a reason, while unblocking ignores the text and stores an empty reason
        // with "und".
        var newState = !_isBlocked;
        if (newState && string.IsNullOrWhiteSpace(reason))
        {
            MessageBox.Show(UiTranslator.Text("Bitte einen Sperrgrund angeben."), UiTranslator.Text("Projektsperre"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The button is not enabled again in this method; a rejected empty reason returns before
        // this line.
        SaveButton.IsEnabled = false;
        TranslationStatusText.Text = UiTranslator.Text("Sperrgrund und Übersetzungen werden gespeichert …");
        // One timestamp serves the block time, the creation time and the revision input.
        var now = DateTime.UtcNow;
        Guid translationEntityId;
        string translationEntityType;
        string translationFieldName;
        if (IsBrokerageScope)
        {
            var access = await _database.ProjectBrokerAccesses
                .AsNoTracking()
                .FirstOrDefaultAsync(item => item.RealEstateProjectId == _projectId && item.BrokerageCompanyId == _companyId);
            if (access is null)
            {
                // The tracker is cleared so that SaveChangesAsync inserts only the new access row.
                _database.ChangeTracker.Clear();
                var newAccess = new ProjectBrokerAccess
                {
                    RealEstateProjectId = _projectId,
                    BrokerageCompanyId = _companyId,
                    IsActive = true,
                    IsBlockedByBrokerage = newState,
                    BrokerageBlockReason = newState ? reason : string.Empty,
                    BrokerageBlockReasonLanguageCode = newState ? MainWindow.CurrentLanguageCode : "und",
                    BrokerageBlockedAtUtc = newState ? now : null,
                    CreatedAtUtc = now,
                    UpdatedAtUtc = now
                };
                _database.ProjectBrokerAccesses.Add(newAccess);
                await _database.SaveChangesAsync();
                // The new row's key gives the translation entity id.
                translationEntityId = newAccess.Id;
            }
            else
            {
                translationEntityId = access.Id;
                // NextRevision derives the new UpdatedAtUtc from the stored value and now; the
                // update goes straight to the database.
                var revision = ProjectBlockPolicy.NextRevision(access.UpdatedAtUtc, now);
                await _database.ProjectBrokerAccesses
                    .Where(item => item.Id == access.Id)
                    .ExecuteUpdateAsync(setters => setters
                        .SetProperty(item => item.IsBlockedByBrokerage, newState)
                        .SetProperty(item => item.BrokerageBlockReason, newState ? reason : string.Empty)
                        .SetProperty(item => item.BrokerageBlockReasonLanguageCode, newState ? MainWindow.CurrentLanguageCode : "und")
                        .SetProperty(item => item.BrokerageBlockedAtUtc, newState ? now : null)
                        .SetProperty(item => item.UpdatedAtUtc, revision));
            }
            translationEntityType = nameof(ProjectBrokerAccess);
            translationFieldName = nameof(ProjectBrokerAccess.BrokerageBlockReason);
        }
        else
        {
            // The project-wide branch derives its revision the same way, from the project's stored
            // UpdatedAtUtc.
            var revision = ProjectBlockPolicy.NextRevision(current.UpdatedAtUtc, now);
            translationEntityId = _projectId;
            translationEntityType = nameof(RealEstateProject);
            translationFieldName = nameof(RealEstateProject.GlobalBlockReason);
            await _database.RealEstateProjects
                .Where(project => project.Id == _projectId)
                .ExecuteUpdateAsync(setters => setters
                    .SetProperty(project => project.IsGloballyBlocked, newState)
                    .SetProperty(project => project.GlobalBlockReason, newState ? reason : string.Empty)
                    .SetProperty(project => project.GlobalBlockReasonLanguageCode, newState ? MainWindow.CurrentLanguageCode : "und")
                    .SetProperty(project => project.GloballyBlockedAtUtc, newState ? now : null)
                    .SetProperty(project => project.GloballyBlockedByCompanyId, newState ? _companyId : null)
                    .SetProperty(project => project.UpdatedAtUtc, revision));
        }

        // The rows were changed past the tracker, so it is cleared before RefreshAsync uses the
        // same context.
        _database.ChangeTracker.Clear();
        // On unblock the empty text is passed, with the interface language as the given language.
        var translationResult = await LocalizedTextService.RefreshAsync(
            _database, translationEntityType, translationEntityId, translationFieldName, newState ? reason : string.Empty, MainWindow.CurrentLanguageCode);

        // On block the language code stored a moment ago is replaced by the SourceLanguageCode
        // that RefreshAsync returns.
        if (newState)
        {
            if (IsBrokerageScope)
            {
                await _database.ProjectBrokerAccesses
                    .Where(item => item.Id == translationEntityId)
                    .ExecuteUpdateAsync(setters => setters.SetProperty(
                        item => item.BrokerageBlockReasonLanguageCode,
                        translationResult.SourceLanguageCode));
            }
            else
            {
                await _database.RealEstateProjects
                    .Where(item => item.Id == translationEntityId)
                    .ExecuteUpdateAsync(setters => setters.SetProperty(
                        item => item.GlobalBlockReasonLanguageCode,
                        translationResult.SourceLanguageCode));
            }
        }
        // Cleared again after these direct updates so the context holds no stale entities.
        _database.ChangeTracker.Clear();

        // The notice shows only for a new block where no translations were created and automatic
        // translation is unavailable, so the original text is shown until translations exist.
        if (newState && !translationResult.TranslationsCreated
            && !LocalizedTextService.IsAutomaticTranslationAvailable)
        {
            MessageBox.Show(
                UiTranslator.Text("Der Sperrgrund wurde gespeichert. Bis der zentrale Übersetzungsdienst aktiviert ist, wird bei fehlenden Übersetzungen der Originaltext angezeigt."),
                UiTranslator.Text("Automatische Übersetzung"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        // A true DialogResult tells the caller that a change was saved.
        DialogResult = true;
    }
}
