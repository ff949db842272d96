/*
 * Lists the portal's groups as cards and filters them by search text. LoadAsync fetches the array
 * once, keeps a copy in _all and sets _hasData. Render rebuilds ListPanel from _all when the
 * search text changes, after an avatar pack loads, and after a refresh. BuildCard lays out each
 * group as icon, title with description, and slot with status. _hasData gates every Render call,
 * so _all is never enumerated before a successful load.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TelreVio.Services;

namespace TelreVio.Views;

public partial class TalkgroupsPage : Page
{
    /// <summary>
    /// Holds a Clone, so it stays usable after the response is gone. Until the first successful
    /// load it is default, and enumerating it would throw.
    /// </summary>
    private JsonElement _all;
    /// <summary>
    /// Cleared by Refresh, so search and avatar redraws skip rendering while a reload runs.
    /// </summary>
    private bool _hasData;

    /// <summary>
    /// Icons, chips and status labels use these colours, and Chip derives a tinted background from
    /// them.
    /// </summary>
    private const string Brand = "#FF4A1C";
    private const string Muted = "#888888";
    private const string Green = "#2FB344";
    private const string Amber = "#E0A100";

    public TalkgroupsPage()
    {
        InitializeComponent();
        // страница в режиме «ширина = низ прокрутки», карточки ужимались у правого края.
        PageHost.BindToViewport(RootGrid);
        // Fetches only the first time the page loads. Later visits reuse _all.
        Loaded += async (_, _) => { if (!_hasData) await LoadAsync(); };
        // Перерисовать после применения пакета аватарок.
        Action redraw = () => { if (_hasData) Render(SearchBox.Text); };
        // The same delegate instance is added on Loaded and removed on Unloaded, so the page stays
        // subscribed to the static event only while shown.
        Loaded += (_, _) => Avatars.Loaded += redraw;
        Unloaded += (_, _) => Avatars.Loaded -= redraw;
    }

    private async Task LoadAsync()
    {
        // The placeholder stays visible until the fetch ends either way.
        ListPanel.Children.Clear();
        ListPanel.Children.Add(new TextBlock { Text = "Загрузка…", Foreground = Brush(Muted) });
        JsonElement? d;
        // An exception becomes null and takes the error-message path below.
        try { d = await App.Portal.GetJsonAsync("/app/v1/talkgroups"); }
        catch { d = null; }
        ListPanel.Children.Clear();
        if (d is not JsonElement je || je.ValueKind != JsonValueKind.Array)
        {
            ListPanel.Children.Add(new TextBlock { Text = "Не удалось загрузить группы. Проверьте связь и нажмите «Обновить».", Foreground = Brush(Muted) });
            return;
        }
        _all = je.Clone();
        _hasData = true;
        Render(SearchBox.Text);
    }

    private void Render(string filter)
    {
        ListPanel.Children.Clear();
        // Matching is case-insensitive and substring-based on both name and number. For example,
        // "12" matches group 9120 and any name containing "12".
        filter = (filter ?? "").Trim().ToLowerInvariant();
        int shown = 0;
        foreach (var tg in _all.EnumerateArray())
        {
            if (filter.Length > 0)
            {
                string name = Str(tg, "name").ToLowerInvariant();
                string num = Int(tg, "number").ToString();
                if (!name.Contains(filter) && !num.Contains(filter)) continue;
            }
            // A card that fails to build is logged and skipped, so shown counts only cards
            // actually added.
            try { ListPanel.Children.Add(BuildCard(tg)); shown++; }
            catch (Exception ex) { ModemBridge.FileLog("BuildTgCard: " + ex); }
        }
        // Says "nothing found" when a filter excluded everything, and "no groups yet" when the
        // array is empty.
        if (shown == 0)
            ListPanel.Children.Add(new TextBlock
            {
                Text = filter.Length > 0 ? "Ничего не найдено." : "Групп пока нет.",
                Foreground = Brush(Muted), Margin = new System.Windows.Thickness(0, 8, 0, 0),
            });
    }

    private UIElement BuildCard(JsonElement tg)
    {
        int number = Int(tg, "number");
        string name = Str(tg, "name");
        string desc = Str(tg, "description");
        int slot = Int(tg, "slot");
        bool priv = Bool(tg, "is_private");
        bool premium = Bool(tg, "premium");
        bool locked = Bool(tg, "locked");
        // Usable unless can_use is present and literally false. A missing key or any other value
        // counts as usable.
        bool canUse = !tg.TryGetProperty("can_use", out var cu) || cu.ValueKind != JsonValueKind.False;

        var card = new Border
        {
            Background = Brush("#11808080"),
            BorderBrush = Brush("#22808080"),
            BorderThickness = new System.Windows.Thickness(1),
            CornerRadius = new System.Windows.CornerRadius(10),
            Padding = new System.Windows.Thickness(12, 10, 12, 10),
            Margin = new System.Windows.Thickness(0, 0, 0, 8),
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Иконка: логотип с сайта, при его отсутствии - номер группы.
        var ico = Avatars.Circle(Avatars.Get(Avatars.TgLogoUrl(number, Str(tg, "logo_updated_at"))),
            44, locked || !canUse ? Muted : Brand, number.ToString());
        // The icon above falls back to the group number as its text, and its colour turns muted
        // when the group is locked or unusable.
        Grid.SetColumn(ico, 0);
        grid.Children.Add(ico);

        var mid = new StackPanel { Margin = new System.Windows.Thickness(12, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal };
        // Shows "42  Name" when a name exists, otherwise "Группа 42".
        titleRow.Children.Add(new TextBlock
        {
            Text = name.Length > 0 ? $"{number}  {name}" : $"Группа {number}",
            FontWeight = System.Windows.FontWeights.SemiBold,
            FontSize = 15,
            VerticalAlignment = VerticalAlignment.Center,
        });
        if (priv) titleRow.Children.Add(Chip("приватная", Amber));
        if (premium) titleRow.Children.Add(Chip("платная", Brand));
        mid.Children.Add(titleRow);
        // The description is added only when non-empty and is cut with an ellipsis instead of
        // wrapping.
        if (desc.Length > 0)
            mid.Children.Add(new TextBlock
            {
                Text = desc,
                Foreground = Brush(Muted),
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new System.Windows.Thickness(0, 2, 0, 0),
            });
        Grid.SetColumn(mid, 1);
        grid.Children.Add(mid);

        var right = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // Slot 1 shows TS1. Any other value, including a missing slot (0), shows TS2.
        right.Children.Add(new TextBlock
        {
            Text = slot == 1 ? "TS1" : "TS2",
            FontSize = 12,
            FontWeight = System.Windows.FontWeights.SemiBold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Foreground = Brush(Muted),
        });
        // Only one status label is shown, with priority locked, then unusable, then member count.
        // A locked group shows "платная" in amber.
        if (locked)
            right.Children.Add(new TextBlock
            {
                Text = "платная",
                FontSize = 11,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Foreground = Brush(Amber),
            });
        else if (!canUse)
            right.Children.Add(new TextBlock
            {
                Text = "недоступна",
                FontSize = 11,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Foreground = Brush(Muted),
            });
        else if (tg.TryGetProperty("member_count", out var mc) && mc.ValueKind == JsonValueKind.Number)
            right.Children.Add(new TextBlock
            {
                Text = $"{mc.GetInt32()} уч.",
                FontSize = 11,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Foreground = Brush(Muted),
            });
        Grid.SetColumn(right, 2);
        grid.Children.Add(right);

        card.Child = grid;
        return card;
    }

    /// <summary>
    /// Prefixes the colour with alpha 22. For example, "#E0A100" gives background "#22E0A100" and
    /// text in the full colour.
    /// </summary>
    private static Border Chip(string text, string hex)
    {
        var b = new Border
        {
            Margin = new System.Windows.Thickness(8, 0, 0, 0),
            CornerRadius = new System.Windows.CornerRadius(6),
            Padding = new System.Windows.Thickness(6, 1, 6, 1),
            VerticalAlignment = VerticalAlignment.Center,
            Background = Brush("#22" + hex.TrimStart('#')),
        };
        b.Child = new TextBlock
        {
            Text = text,
            FontSize = 10.5,
            Foreground = Brush(hex),
            FontWeight = System.Windows.FontWeights.SemiBold
        };
        return b;
    }

    /// <summary>
    /// Typing before data arrives does nothing. LoadAsync later renders with whatever text is in
    /// the box.
    /// </summary>
    private void Search_Changed(object sender, TextChangedEventArgs e)
    {
        if (_hasData) Render(SearchBox.Text);
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        RefreshBtn.IsEnabled = false;
        // Stops redraws during the reload. If the load fails, it stays false and the old data is
        // not shown again.
        _hasData = false;
        try { await LoadAsync(); }
        finally { RefreshBtn.IsEnabled = true; }
    }

    private static System.Windows.Media.Brush Brush(string hex)
    {
        try { return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex)!); }
        catch { return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray); }
    }
    private static string Str(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    private static int Int(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var x) ? x : 0;
    /// <summary>
    /// True only for a JSON literal true. Strings and numbers give false.
    /// </summary>
    private static bool Bool(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;
}
