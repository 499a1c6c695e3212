/*
 * Shows one shared resale offer and lets a user with manage rights change who it is shared with.
 * The constructor builds only the window frame, and Load fills the content panel with the offer's
 * details, an audience picker and one check box per partner, recording each box with its id in
 * choices. Save reads the picker and those boxes back and sends a single share request. Passing
 * fromLocal sets source, which makes Load use the server's partner list with real ids and makes
 * Save take the property values from that offer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Syvania.Client.Infrastructure;
using Syvania.Core.Services;
using Syvania.Core.Synchronization;

namespace Syvania.Client;

public sealed class ResaleSharingWindow : Window
{
    private readonly SyvaniaServerClient server;
    /// <summary>
    /// Set only when the window is opened with fromLocal; whether it is null chooses the branches
    /// in Load and the property values in Save.
    /// </summary>
    private readonly ResaleSharedOffer? source;
    private readonly string? seller;
    /// <summary>
    /// Starts as the constructor's selected offer, and Load fetches it only when that is null.
    /// </summary>
    private ResaleSharedOffer? current;
    private readonly StackPanel content = new() { Margin = new(22) };
    private readonly ComboBox audience = new() { MinHeight = 42, Margin = new(0, 10, 0, 10) };
    private readonly StackPanel partners = new();
    private readonly Button save;
    /// <summary>
    /// Pairs each partner check box with the id Save sends for it; Load rebuilds it.
    /// </summary>
    private readonly List<(Guid Id, CheckBox Box)> choices = [];

    /// <summary>
    /// Looks up interface text by key in the language MainWindow currently reports.
    /// </summary>
    private string T(string key) => ResaleSharingText.Get(key, MainWindow.CurrentLanguageCode);

    public ResaleSharingWindow(SyvaniaServerClient client, ResaleSharedOffer? selected, bool fromLocal = false, string? sellerName = null)
    {
        server = client;
        source = fromLocal ? selected : null;
        current = selected;
        seller = sellerName;
        Title = T("title");
        Width = 700; Height = 650; MinWidth = 440; MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "AppBackgroundBrush");
        SetResourceReference(ForegroundProperty, "PrimaryTextBrush");
        var footer = new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new(16) };
        save = new() { Content = T("save"), MinHeight = 42, Padding = new(18, 5, 18, 5) };
        var close = new Button { Content = T("close"), MinHeight = 42, Margin = new(10, 0, 0, 0), Padding = new(18, 5, 18, 5) };
        save.Click += Save;
        close.Click += (_, _) => Close();
        footer.Children.Add(save);
        footer.Children.Add(close);
        DockPanel.SetDock(footer, System.Windows.Controls.Dock.Bottom);
        var root = new DockPanel();
        root.Children.Add(footer);
        root.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, Content = content });
        Content = root;
        // The constructor makes no server calls; offer and partner data are loaded once the window
        // has loaded.
        Loaded += Load;
    }

    private async void Load(object sender, RoutedEventArgs e)
    {
        try
        {
            current ??= await server.GetSharedResaleAsync(source!.Id);
            // Only the local mode needs the server's partner list; otherwise partners come from
            // the offer's own names.
            var partnerItems = source is not null ? await server.PartnersAsync() : [];
            content.Children.Clear();
            var item = current.Property;
            // Without manage rights a note leads the panel, and Save returns without sending
            // anything.
            if (!current.CanManage) content.Children.Add(Label(T("no_rights_detail"), 13));
            content.Children.Add(Label($"{T("property")}: {item.Project} · {item.Unit}", 17));
            content.Children.Add(Label($"{T("price")}: {item.AskingPrice:N0} {item.Currency}"));
            content.Children.Add(Label($"{T("owner")}: {current.Company}"));
            content.Children.Add(Label($"{T("audience")}: {T(AudienceKey(current.Audience))}"));
            if (current.Audience == ResaleAudience.SelectedBrokerages) content.Children.Add(Label($"{T("partners")}: {string.Join(", ", current.Partners)}", 13));
            // Index 0 is AllBrokerages and index 1 is SelectedBrokerages; Save maps SelectedIndex
            // back to the enum.
            audience.ItemsSource = new[] { T(AudienceKey(ResaleAudience.AllBrokerages)), T(AudienceKey(ResaleAudience.SelectedBrokerages)) };
            audience.SelectedIndex = current.Audience == ResaleAudience.SelectedBrokerages ? 1 : 0;
            // The partner list is visible only while SelectedBrokerages is selected.
            audience.SelectionChanged += (_, _) => partners.Visibility = audience.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
            content.Children.Add(audience);
            partners.Visibility = audience.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
            if (source is not null)
            {
                // When no seller name was given, the owner label text is shown in its place.
                content.Children.Add(new TextBlock { Text = $"{T("seller")}: {seller ?? T("owner")}", FontSize = 17, TextWrapping = TextWrapping.Wrap, Margin = new(0, 12, 0, 4) });
                content.Children.Add(new TextBlock { Text = $"{T("login_as")} {seller ?? T("owner")}", FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 8) });
            }
            content.Children.Add(new TextBlock { Text = T("partners"), FontSize = 17, Margin = new(0, 12, 0, 8) });
            content.Children.Add(partners);
            // Cleared before filling so that choices holds only the boxes created in this pass.
            choices.Clear();
            if (source is not null)
            {
                if (partnerItems.Length == 0) partners.Children.Add(Label(T("no_verified_match"), 13));
                foreach (var partner in partnerItems)
                {
                    // A box starts ticked when the server marks that partner as already chosen for
                    // sharing.
                    var box = new CheckBox { Content = partner.CompanyName, IsChecked = partner.SelectedForSharing, Margin = new(0, 5, 0, 5) };
                    choices.Add((partner.Id, box));
                    partners.Children.Add(box);
                }
            }
            else
            {
                if (current.Partners.Length == 0) partners.Children.Add(Label(T("no_matching_partner"), 13));
                else
                {
                    // When the offer already names partners, the picker is forced to AllBrokerages
                    // and locked, so the partner list stays collapsed.
                    audience.SelectedIndex = 0;
                    audience.IsEnabled = false;
                }
                foreach (var partner in current.Partners)
                {
                    // The loop walks current.Partners itself, so Contains is true for every name
                    // and every box here starts ticked.
                    var box = new CheckBox { Content = partner, IsChecked = current.Audience == ResaleAudience.AllBrokerages || current.Partners.Contains(partner), Margin = new(0, 5, 0, 5) };
                    // These entries carry names only, so Guid.Empty stands in for the id. Save
                    // sends these ids only when SelectedBrokerages is selected.
                    choices.Add((Guid.Empty, box));
                    partners.Children.Add(box);
                }
            }
        }
        catch
        {
            // Any failure while loading, including fetching the offer, shows open_failed and
            // closes the window.
            MessageBox.Show(this, T("open_failed"), Title);
            Close();
        }
    }

    /// <summary>
    /// Maps an audience to its text key; any value other than the two brokerage options reads as
    /// private.
    /// </summary>
    private static string AudienceKey(ResaleAudience value) => value switch
    {
        ResaleAudience.SelectedBrokerages => "selected",
        ResaleAudience.AllBrokerages => "all",
        _ => "private"
    };

    /// <summary>
    /// Builds a wrapping text line with a bottom gap; size defaults to 14.
    /// </summary>
    private TextBlock Label(string value, double size = 14) => new() { Text = value, TextWrapping = TextWrapping.Wrap, FontSize = size, Margin = new(0, 0, 0, 12) };

    /// <summary>
    /// Does nothing when no offer is loaded or the user lacks manage rights. SelectedBrokerages needs at least
    /// one ticked partner, while AllBrokerages always sends an empty id list.
    /// </summary>
    private async void Save(object sender, RoutedEventArgs e)
    {
        var selected = current;
        if (selected is null || !selected.CanManage) return;
        // Collects the ticked ids only for SelectedBrokerages. For example, with two of three
        // boxes ticked, ids holds those two ids in display order.
        var ids = audience.SelectedIndex == 1 ? choices.Where(x => x.Box.IsChecked == true).Select(x => x.Id).ToArray() : [];
        if (audience.SelectedIndex == 1 && ids.Length == 0) { MessageBox.Show(this, T("pick"), Title); return; }
        // Turned off during the request so a second click cannot send it again; finally turns it
        // back on after either outcome.
        save.IsEnabled = false;
        try
        {
            // The offer id and revision come from current, while unit id, price and currency come
            // from the local offer when there is one; seller is passed on as given, possibly null.
            await server.ShareResaleAsync(new(selected.Id, (source?.Property ?? selected.Property).PropertyUnitId, selected.Revision, (source?.Property ?? selected.Property).AskingPrice, (source?.Property ?? selected.Property).Currency, audience.SelectedIndex == 1 ? ResaleAudience.SelectedBrokerages : ResaleAudience.AllBrokerages, ids, seller));
            // Setting DialogResult closes the window when it was opened with ShowDialog.
            DialogResult = true;
        }
        catch (Exception exception)
        {
            // A ResaleSharingException's code is used directly as the text key, so each code gets
            // its own message; any other error shows the generic one.
            MessageBox.Show(this, T(exception is ResaleSharingException sharing ? sharing.Code : "error"), Title);
        }
        finally { save.IsEnabled = true; }
    }
}
