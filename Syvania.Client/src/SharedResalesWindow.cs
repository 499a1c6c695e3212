/*
 * Lists shared resale offers page by page and opens the chosen one in ResaleSharingWindow. Refresh
 * asks the server for a page at the offset kept from the previous page and appends it to rows. The
 * next button stays enabled while the server reports a further offset. Open fetches the selected
 * offer again, shows it modally, and then restarts the list from the first page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Syvania.Client.Infrastructure;
using Syvania.Core.Services;
using Syvania.Core.Synchronization;

namespace Syvania.Client;

public sealed class SharedResalesWindow : Window
{
    private readonly SyvaniaServerClient server;
    /// <summary>
    /// Each row is shown through its Label property.
    /// </summary>
    private readonly ListBox list = new() { DisplayMemberPath = nameof(Row.Label), HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch };
    private readonly List<Row> rows = [];
    private readonly Button more;
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 10, 0, 10) };
    /// <summary>
    /// Null requests the first page; after each load it holds the server's next offset.
    /// </summary>
    private int? offset;
    /// <summary>
    /// Stops refreshes from overlapping, because button clicks start Refresh without awaiting it.
    /// </summary>
    private bool busy;

    private string T(string key) => ResaleSharingText.Get(key, MainWindow.CurrentLanguageCode);

    public SharedResalesWindow(SyvaniaServerClient client)
    {
        server = client;
        Title = T("title");
        Width = 900; Height = 650; MinWidth = 500; MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "AppBackgroundBrush");
        SetResourceReference(ForegroundProperty, "PrimaryTextBrush");
        var root = new DockPanel { Margin = new(22) };
        var top = new StackPanel();
        top.Children.Add(new TextBlock { Text = Title, FontSize = 24, Margin = new(0, 0, 0, 12) });
        var buttons = new WrapPanel();
        // Creates a button with the given text key, wires it to the action and adds it to the
        // button row.
        Button B(string key, Action action)
        {
            var button = new Button { Content = T(key), MinHeight = 42, Padding = new(18, 5, 18, 5), Margin = new(0, 0, 8, 0) };
            button.Click += (_, _) => action();
            buttons.Children.Add(button);
            return button;
        }
        B("refresh", () => Refresh(true));
        more = B("next", () => Refresh(false));
        B("details", () => Open());
        top.Children.Add(buttons);
        top.Children.Add(status);
        DockPanel.SetDock(top, System.Windows.Controls.Dock.Top);
        root.Children.Add(top);
        root.Children.Add(list);
        Content = root;
        list.MouseDoubleClick += async (_, _) => await Open();
        Loaded += async (_, _) => await Refresh(true);
    }

    private async Task Refresh(bool reset)
    {
        if (busy) return;
        busy = true;
        try
        {
            // A reset drops the offset and rows so the first page replaces the list; otherwise the
            // next page is appended.
            if (reset) { offset = null; rows.Clear(); }
            var page = await server.ListSharedResalesAsync(offset);
            rows.AddRange(page.Items.Select(x => new Row(x, $"{x.Property.Project} · {x.Property.Unit} · {x.Property.AskingPrice:N0} {x.Property.Currency} · {x.Company}")));
            offset = page.NextOffset;
            // rows is a plain List, which raises no change notifications, so the source is cleared
            // and set again to make the ListBox show the new items.
            list.ItemsSource = null;
            list.ItemsSource = rows;
            more.IsEnabled = page.NextOffset is not null;
            status.Text = rows.Count == 0 ? T("empty") : null;
        }
        catch { status.Text = T("error"); }
        finally { busy = false; }
    }

    private async Task Open()
    {
        // Does nothing when no row is selected.
        if (list.SelectedItem is not Row row) return;
        try
        {
            var selected = await server.GetSharedResaleAsync(row.Offer.Id);
            // Opened without fromLocal, so the dialog works from the fetched offer and its partner
            // names.
            new ResaleSharingWindow(server, selected) { Owner = this }.ShowDialog();
            // The list is reloaded from the start after the dialog closes, whatever its result.
            await Refresh(true);
        }
        catch { MessageBox.Show(this, T("error"), Title); await Refresh(true); }
    }

    /// <summary>
    /// Pairs an offer with its precomputed display text.
    /// </summary>
    private sealed record Row(ResaleSharedOffer Offer, string Label);
}
