/*
 * Lists catalog duplicate groups found by CatalogDuplicateDetector in a window and shows the
 * entries of the chosen group in a second grid. Loading runs once when the window opens and again
 * on each Refresh click, through LoadDuplicatesAsync. That method tries to reselect the group
 * whose key was passed to the constructor, and otherwise falls back to the first group. Every
 * change of selection, whether made by the user or by a reload, goes through ShowSelectedGroup to
 * fill the members grid and heading.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Syvania.Client.Infrastructure;
using Syvania.Client.Localization;
using Syvania.Data.Persistence;

namespace Syvania.Client;

public partial class CatalogDuplicatesWindow : Window
{
    private readonly ImmobilienDbContext _database;
    /// <summary>
    /// Optional group key compared ordinally against CatalogDuplicateGroup.Key on each load; null
    /// or unmatched keys fall back to the first group.
    /// </summary>
    private readonly string? _selectedGroupKey;

    public CatalogDuplicatesWindow(
        ImmobilienDbContext database,
        string? selectedGroupKey = null)
    {
        _database = database;
        _selectedGroupKey = selectedGroupKey;
        InitializeComponent();
        UiTranslator.Apply(this);
        // Loading is deferred to Loaded so the controls exist and the constructor stays
        // synchronous.
        Loaded += LoadWindow;
    }

    private async void LoadWindow(object sender, RoutedEventArgs e)
    {
        await LoadDuplicatesAsync();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await LoadDuplicatesAsync();
    }

    private async Task LoadDuplicatesAsync()
    {
        // The grid is disabled while detection runs and re-enabled in finally, even when detection
        // throws.
        GroupsGrid.IsEnabled = false;
        try
        {
            // Clearing tracked entities makes the detector read current database values instead of
            // instances cached by earlier queries on this shared context.
            _database.ChangeTracker.Clear();
            var groups = await CatalogDuplicateDetector.DetectAsync(_database);
            GroupsGrid.ItemsSource = groups;
            DuplicateCountText.Text = groups.Count.ToString();

            // With groups A and B and key "B", B is selected; with key "C" or null, A is selected;
            // with no groups, the selection becomes null.
            var selected = groups.FirstOrDefault(group =>
                string.Equals(group.Key, _selectedGroupKey, StringComparison.Ordinal))
                ?? groups.FirstOrDefault();
            GroupsGrid.SelectedItem = selected;
            if (GroupsGrid.SelectedItem is not null)
                GroupsGrid.ScrollIntoView(GroupsGrid.SelectedItem);
            // Called directly because assigning the same or a null selection may raise no
            // SelectionChanged event.
            ShowSelectedGroup();
        }
        catch (Exception error)
        {
            MembersGrid.ItemsSource = null;
            // A dash replaces the count so a stale number is not shown after a failure.
            DuplicateCountText.Text = "–";
            MessageBox.Show(
                UiTranslator.Text("Die Katalog-Dubletten konnten nicht geprüft werden.")
                + Environment.NewLine + error.Message,
                UiTranslator.Text("Katalog-Dubletten"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            GroupsGrid.IsEnabled = true;
        }
    }

    private void GroupsGrid_SelectionChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        ShowSelectedGroup();
    }

    private void ShowSelectedGroup()
    {
        // Null or non-group selections clear the members grid and reset the heading without a
        // suffix.
        if (GroupsGrid.SelectedItem is not CatalogDuplicateGroup group)
        {
            MembersGrid.ItemsSource = null;
            DetailsHeadingText.Text = UiTranslator.Text(
                "Betroffene Katalogeinträge");
            return;
        }

        MembersGrid.ItemsSource = group.Members;
        DetailsHeadingText.Text =
            $"{UiTranslator.Text("Betroffene Katalogeinträge")}: " +
            $"{group.ProjectNames} · {group.UnitNumbers}";
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
