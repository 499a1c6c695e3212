using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Syvania.Core.Communication;
using Syvania.Core.Services;

namespace Syvania.Client.Controls;

/// <summary>The dashboard's inventory chart: one bar per status bucket with its count and share.</summary>
public sealed class InventoryChart : StackPanel
{
    public void SetSnapshot(DashboardInventory? inventory, string language)
    {
        Children.Clear();
        if (inventory is null || inventory.Total == 0)
        {
            Children.Add(new TextBlock { Text = DashboardText.Get("emptyInventory", language), TextWrapping = TextWrapping.Wrap });
            return;
        }
        Children.Add(new TextBlock { Text = $"{DashboardText.Get("total", language)}: {inventory.Total}", FontWeight = FontWeights.SemiBold });
        foreach (var bucket in inventory.Buckets)
            Children.Add(Bar.Create(DashboardText.Get(bucket.Key, language), bucket.Count, (double)bucket.Percentage / 100, $"{bucket.Count} · {bucket.Percentage:0.#} %"));
    }
}

/// <summary>A list of labelled bars, each scaled to the largest count.</summary>
public sealed class DistributionChart : StackPanel
{
    public void SetRows(IReadOnlyList<DashboardDistributionRow>? rows, string language)
    {
        Children.Clear();
        if (rows is null || rows.Count == 0)
        {
            Children.Add(new TextBlock { Text = DashboardText.Get("noChartData", language), TextWrapping = TextWrapping.Wrap });
            return;
        }
        var largest = Math.Max(1, rows.Max(row => row.Count));
        foreach (var row in rows)
            Children.Add(Bar.Create(row.Label, row.Count, (double)row.Count / largest, row.Count.ToString()));
    }
}

internal static class Bar
{
    public static FrameworkElement Create(string label, int count, double share, string value)
    {
        var grid = new Grid { Margin = new Thickness(0, 3, 0, 3) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = new TextBlock { Text = label, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = label };
        var track = new Border { Height = 12, Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        track.SetResourceReference(Border.BackgroundProperty, "SurfaceMutedBrush");
        var fill = new Rectangle { HorizontalAlignment = HorizontalAlignment.Left };
        fill.SetResourceReference(Shape.FillProperty, "CardAccentBrush");
        track.Child = fill;
        track.SizeChanged += (_, args) => fill.Width = Math.Clamp(share, 0, 1) * args.NewSize.Width;
        var number = new TextBlock { Text = value };
        Grid.SetColumn(track, 1);
        Grid.SetColumn(number, 2);
        grid.Children.Add(text);
        grid.Children.Add(track);
        grid.Children.Add(number);
        return grid;
    }
}

/// <summary>The newest conversations on the dashboard; raises OpenThread or OpenAll when clicked.</summary>
public sealed class RecentMessagesPanel : StackPanel
{
    public event Action? OpenAll;
    public event Action<Guid>? OpenThread;

    /// <summary>Shows a state text (denied, test_unavailable, recent_loading, error) instead of messages.</summary>
    public void SetState(string language, string stateKey)
    {
        Children.Clear();
        Children.Add(Title(language));
        Children.Add(new TextBlock { Text = CommunicationUiText.Get(stateKey, language), TextWrapping = TextWrapping.Wrap });
    }

    public void ShowMessages(IReadOnlyList<RecentCommunicationMessage> messages, string language)
    {
        Children.Clear();
        Children.Add(Title(language));
        if (messages.Count == 0)
            Children.Add(new TextBlock { Text = CommunicationUiText.Get("recent_empty", language), TextWrapping = TextWrapping.Wrap });
        foreach (var message in messages)
        {
            var button = new Button
            {
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 2, 0, 2),
                Content = new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = RecentCommunicationPresentation.Heading(message, language), FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis },
                        new TextBlock { Text = RecentCommunicationPresentation.Preview(message, language), TextTrimming = TextTrimming.CharacterEllipsis }
                    }
                }
            };
            var threadId = message.Thread.Id;
            button.Click += (_, _) => OpenThread?.Invoke(threadId);
            Children.Add(button);
        }
        var all = new Button { Content = CommunicationUiText.Get("recent_open", language), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
        all.Click += (_, _) => OpenAll?.Invoke();
        Children.Add(all);
    }

    private static TextBlock Title(string language) =>
        new() { Text = CommunicationUiText.Get("recent_title", language), FontWeight = FontWeights.SemiBold, FontSize = 16, Margin = new Thickness(0, 0, 0, 6) };
}

/// <summary>The panel that holds the dashboard's widget tiles.</summary>
public sealed class DashboardWidgetPanel : WrapPanel
{
}

/// <summary>
/// One widget tile: its action button and, while arranging, the tile accepts drops. Dispose
/// detaches the button so a discarded tile holds no reference to it.
/// </summary>
public sealed class DashboardWidgetTile : StackPanel, IDisposable
{
    private Button? _button;

    public DashboardWidgetTile(Button button, bool arranging, string removeHint, string removeLabel, Action remove)
    {
        _button = button;
        Width = 180;
        Margin = new Thickness(0, 0, 10, 10);
        AllowDrop = arranging;
        ToolTip = arranging ? removeHint : null;
        Children.Add(button);
        if (!arranging)
        {
            var item = new MenuItem { Header = removeLabel };
            item.Click += (_, _) => remove();
            ContextMenu = new ContextMenu { Items = { item } };
        }
    }

    public void Dispose()
    {
        if (_button is null) return;
        Children.Remove(_button);
        _button = null;
    }
}
