/*
 * Holds settings for an analog radio link and a static helper that builds avatar and talkgroup
 * logo URLs, loads the images in the background and draws round badges. Get returns a cached image
 * or null, and starts at most one FetchAsync per URL at a time. The fetch decodes the bitmap, then
 * on the UI dispatcher stores the result (null on failure too) and raises Loaded so callers can
 * redraw and call Get again. TgLogoUrl(int) only works after LoadTgLogosAsync has filled the stamp
 * table.
 */
using System.Net.WebSockets;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using NAudio.Wave;
using Wpf.Ui.Controls;

namespace TelreVio.Services;

public sealed class AnalogConfig
{
    /// <summary>
    /// Starts at 0 rather than -1, unlike OutDevice.
    /// </summary>
    public int InDevice;        // WaveIn-индекс входа; -1 = системный дефолт
    public int OutDevice = -1;  // WaveOut-индекс выхода; -1 = системный дефолт
    public string PttMode = "vox";  // "vox" | "port"
    public string PttPort = "";
    public string PttSignal = "rts";  // rts | dtr
    public double SqlThreshold = 0.05;
    public int HangMs = 800;
    public int PrerollMs = 250;
    public int Tg = 9;       // групповой вызов по умолчанию
    public int Slot = 2;     // TS по умолчанию
}

// Аватар пользователя: /avatars/<userId>.jpg, ?v= от даты обновления сбрасывает кэш.
// Кэшируем по URL, грузим в фоне.
public static class Avatars
{
    /// <summary>
    /// A request that runs past the 15-second timeout throws, and FetchAsync then caches null.
    /// </summary>
    private static readonly System.Net.Http.HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// A null value means a fetch finished without an image; it stays cached, so that URL is never
    /// requested again.
    /// </summary>
    private static readonly Dictionary<string, ImageSource?> Cache = new();
    /// <summary>
    /// Holds the URLs with a fetch in flight, so repeated Get calls for the same URL do not start
    /// duplicate requests.
    /// </summary>
    private static readonly HashSet<string> Fetching = new();

    /// <summary>
    /// Raised on the dispatcher, and only after an image loaded successfully.
    /// </summary>
    public static event Action? Loaded;

    public static string UserUrl(int userId, string? updated)
        => Constants.Api + "/avatars/" + userId + ".jpg" + Ver(updated);

    /// <summary>
    /// Returns null until LoadTgLogosAsync has loaded a list that contains tg.
    /// </summary>
    public static string? TgLogoUrl(int tg)
    {
        // Без известной даты обновления картинки нет — null.
        if (!TgLogoStamp.TryGetValue(tg, out var stamp)) return null;
        return Constants.Api + "/tglogos/" + tg + ".jpg" + Ver(stamp);
    }

    // Тематическая картинка из ряда цели: url + кэш-ключ в query.
    // null — нет даты, картинки нет.
    public static string? TgLogoUrl(int tg, string? logoUpdatedAt)
    {
        if (string.IsNullOrEmpty(logoUpdatedAt)) return null;
        return Constants.Api + "/tglogos/" + tg + ".jpg" + Ver(logoUpdatedAt);
    }

    // Даты обновления тематических картинок по номеру группы; список подтягиваем
    // одним запросом не чаще раза в 10 минут.
    private static readonly Dictionary<int, string> TgLogoStamp = new();
    /// <summary>
    /// MinValue makes the first call always load.
    /// </summary>
    private static DateTime _tgLoadedAt = DateTime.MinValue;

    public static async Task LoadTgLogosAsync()
    {
        // The time is stamped before the request, so calls made during the await also return at
        // once.
        if (DateTime.UtcNow - _tgLoadedAt < TimeSpan.FromMinutes(10)) return;
        _tgLoadedAt = DateTime.UtcNow;
        try
        {
            var arr = await App.Portal.GetJsonAsync("/app/v1/talkgroups");
            // Entries without an integer number or a string logo_updated_at are skipped; old
            // stamps are overwritten but never removed.
            if (arr is { ValueKind: System.Text.Json.JsonValueKind.Array } a)
                foreach (var t in a.EnumerateArray())
                    if (t.TryGetProperty("number", out var n) && n.TryGetInt32(out var tg)
                        && t.TryGetProperty("logo_updated_at", out var l)
                        && l.ValueKind == System.Text.Json.JsonValueKind.String)
                        TgLogoStamp[tg] = l.GetString() ?? "";
        }
        catch { _tgLoadedAt = DateTime.MinValue; } // повторим при следующем открытии
    }

    /// <summary>
    /// Cache-busting value taken from the string hash, e.g. hash -123456789 gives abs 123456789, %
    /// 100000 gives "?v=56789"; string hashes in .NET differ between process runs.
    /// </summary>
    private static string Ver(string? s)
        => string.IsNullOrEmpty(s) ? "" : $"?v={Math.Abs(s.GetHashCode()) % 100000}";

    public static ImageSource? Get(string? url)
    {
        if (string.IsNullOrEmpty(url)) return null;
        if (Cache.TryGetValue(url, out var img)) return img;
        // Add returns false while a fetch for this URL is already running; the task is not
        // awaited.
        if (Fetching.Add(url)) _ = FetchAsync(url);
        return null;
    }

    private static async Task FetchAsync(string url)
    {
        ImageSource? img = null;
        try
        {
            var r = await Http.GetAsync(url);
            if (r.IsSuccessStatusCode)
            {
                var bytes = await r.Content.ReadAsByteArrayAsync();
                var bmp = new BitmapImage();
                using var ms = new MemoryStream(bytes);
                bmp.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the MemoryStream can be
                // disposed when the method ends.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                // Decodes at 96 pixels wide; the height is scaled to keep the aspect ratio.
                bmp.DecodePixelWidth = 96;
                bmp.StreamSource = ms;
                bmp.EndInit();
                // Freezing lets the bitmap, built off the UI thread, be used by UI elements.
                bmp.Freeze();
                img = bmp;
            }
        }
        catch { }
        // Cache and Fetching are changed only inside this dispatcher callback.
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            Cache[url] = img;
            Fetching.Remove(url);
            if (img is not null) Loaded?.Invoke();
        });
    }

    // Круглый элемент размера size: аватар или цветной бейдж номера группы,
    // без номера — иконка группы.
    public static FrameworkElement Circle(ImageSource? img, double size, string bgHex,
                                          string? groupNumber = null)
    {
        FrameworkElement inner;
        // With an image, bgHex and groupNumber are ignored.
        if (img is not null)
        {
            var brush = new ImageBrush(img) { Stretch = System.Windows.Media.Stretch.UniformToFill };
            return new Ellipse
            {
                Width = size,
                Height = size,
                Fill = brush,
                VerticalAlignment = VerticalAlignment.Center
            };
        }
        if (groupNumber is null)
        {
            inner = new SymbolIcon
            {
                Symbol = SymbolRegular.People24,
                Filled = true,
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = size * 0.55,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }
        else
        {
            inner = new System.Windows.Controls.TextBlock
            {
                Text = groupNumber,
                Foreground = System.Windows.Media.Brushes.White,
                FontWeight = FontWeights.Bold,
                FontSize = groupNumber.Length > 3 ? size * 0.26 : size * 0.33,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }
        return new System.Windows.Controls.Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size / 2),
            Background = BrushOf(bgHex),
            Child = inner,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// A null or unparsable colour string falls back to gray.
    /// </summary>
    private static System.Windows.Media.Brush BrushOf(string hex)
    {
        try
        {
            var c = System.Windows.Media.ColorConverter.ConvertFromString(hex);
            if (c is System.Windows.Media.Color color) return new System.Windows.Media.SolidColorBrush(color);
        }
        catch { }
        return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray);
    }
}
