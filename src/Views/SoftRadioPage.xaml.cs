/*
 * Shows a page for choosing a group, listening to it and transmitting while a button or key is
 * held. On load the combo box gets the echo-test item followed by the public groups from the
 * portal, and each item's Tag holds the group number that SelectedTg reads. VoiceService events
 * reach the controls through OnUi. Mouse and keyboard push-to-talk handlers share BeginPtt and
 * EndPtt. The _txHeld and _byKey flags decide which release ends a transmission and make repeated
 * ends harmless.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TelreVio.Services;

namespace TelreVio.Views;

/// <summary>
/// Программный приём и передача без модема.
/// Список групп подгружается с портала.
/// </summary>
public partial class SoftRadioPage : Page
{
    // Бренд для окраски надписи «говорит».
    private const string Brand = "#FF4A1C";
    /// <summary>
    /// Grey used for the idle "silence" text.
    /// </summary>
    private const string Muted = "#888888";
    /// <summary>
    /// Owned by this page and disposed on Unloaded.
    /// </summary>
    private readonly VoiceService _vs = new();
    /// <summary>
    /// Set by BeginPtt and cleared by EndPtt, so a second press or release is ignored.
    /// </summary>
    private bool _txHeld;     // PTT зажат
    /// <summary>
    /// Lets key-up and focus loss end only a keyboard-started transmission, and lets mouse-leave
    /// ignore one.
    /// </summary>
    private bool _byKey;      // зажат с клавиатуры (а не мышью)

    public SoftRadioPage()
    {
        InitializeComponent();
        PageHost.BindToViewport(RootGrid);
        // OnUi runs the handler at once on the dispatcher thread and queues it otherwise, so these
        // events may be raised from any thread.
        _vs.TalkerChanged += who => OnUi(() => ShowTalker(who));
        // Status goes through A11y.Live, so each message is also announced as a polite live
        // region.
        _vs.Status += msg => OnUi(() => A11y.Live(StatusText, msg));
        _vs.ListenChanged += on => OnUi(() =>
        {
            ListenBtn.Content = on ? "Стоп" : "Слушать эфир";
            ListenState.Text = on ? "Приём включён" : "Приём выключен";
        });

        Loaded += async (_, _) => await LoadTgAsync();
        // Wrapped so a failure while disposing does not escape the Unloaded event.
        Unloaded += (_, _) => { try { _vs.Dispose(); } catch { } };
    }

    // ---- данные ----
    private int SelectedTg => (TgBox.SelectedItem as ComboBoxItem)?.Tag is int n ? n : 0;

    /// <summary>
    /// Skips entries marked is_private, entries whose number is missing or non-positive (Int gives
    /// 0), and a second 9990. For example, {"number":7,"name":"Test"} becomes "Группа 7, Test" with
    /// Tag 7.
    /// </summary>
    private async Task LoadTgAsync()
    {
        // Впереди всегда: через эхотест сразу слышно себя, для проверки.
        TgBox.Items.Add(new ComboBoxItem { Content = "Эхотест, группа 9990: слышно себя", Tag = 9990 });
        try
        {
            // Any failure here lands in the catch below, which leaves only the echo-test item.
            var d = await App.Portal.GetJsonAsync("/app/v1/talkgroups");
            if (d is JsonElement je && je.ValueKind == JsonValueKind.Array)
                foreach (var tg in je.EnumerateArray())
                {
                    if (Bool(tg, "is_private")) continue;
                    int n = Int(tg, "number"); string name = Str(tg, "name");
                    if (n <= 0 || n == 9990) continue;
                    TgBox.Items.Add(new ComboBoxItem { Content = $"Группа {n}" + (name.Length > 0 ? ", " + name : ""), Tag = n });
                }
        }
        catch { /* остаётся эхотест */ }
        // Picks the first portal group when there is one, and otherwise the echo test at index 0.
        // With three groups loaded, Count is 4 and index 1 is selected.
        TgBox.SelectedIndex = TgBox.Items.Count > 1 ? 1 : 0;
    }

    // ---- приём ----
    private async void Listen_Click(object sender, RoutedEventArgs e)
    {
        // The same button toggles listening off.
        if (_vs.Listening) { _vs.StopListen(); return; }
        int tg = SelectedTg;
        if (tg <= 0) { StatusText.Text = "Выберите группу."; return; }
        // Disabled while starting, so a second click cannot begin another start.
        ListenBtn.IsEnabled = false;
        try { await _vs.StartListenAsync(tg); }
        finally { ListenBtn.IsEnabled = true; }
    }

    /// <summary>Смена группы при работающем приёме: перезаход в новую без ручной остановки.</summary>
    private async void Tg_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Acts only while listening. It restarts reception on the newly selected group.
        if (_vs.Listening && SelectedTg > 0) { _vs.StopListen(); await _vs.StartListenAsync(SelectedTg); }
    }

    // ---- передача: зажатие мышью или клавишей ----
    private void Ptt_Down(object sender, MouseButtonEventArgs e)
    {
        // Marks the press handled so it is not routed further.
        e.Handled = true;
        // Capture is taken only if transmission really began, so the later button-up comes to
        // PttBtn.
        if (BeginPtt()) PttBtn.CaptureMouse();
    }
    private async void Ptt_Up(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        await EndPtt();
    }
    private async void Ptt_Leave(object sender, MouseEventArgs e)
    {
        // Курсор ушёл от зажатой кнопки: передачу нельзя оставлять незавершённой.
        if (_txHeld && !_byKey) await EndPtt();
    }

    // Пробел или Enter на кнопке: пока клавиша зажата, идёт передача.
    private void Ptt_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter and Space are used. Other keys pass through unhandled.
        if (e.Key is not (Key.Enter or Key.Space)) return;
        e.Handled = true;
        // Auto-repeat KeyDowns are ignored, and so is a key pressed while a mouse transmission is
        // active.
        if (e.IsRepeat || _txHeld) return;
        if (BeginPtt()) _byKey = true;
    }
    private async void Ptt_KeyUp(object sender, KeyEventArgs e)
    {
        if (e.Key is not (Key.Enter or Key.Space)) return;
        e.Handled = true;
        // Releasing the key leaves a mouse-started transmission running.
        if (_byKey) await EndPtt();
    }
    /// 'KeyUp' может не прийти, если фокус увели (окно потеряло активность или Alt+Tab): иначе передача залипнет навсегда.
    private async void Ptt_LostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (_byKey) await EndPtt();
    }

    /// Возвращает true, если передача действительно началась (группа выбрана, не идёт зажим). Разделено с отпусканием, чтобы мышь и клавиатура не дублировали код.
    private bool BeginPtt()
    {
        if (_txHeld) return false;
        if (SelectedTg <= 0) { StatusText.Text = "Выберите группу."; return false; }
        _txHeld = true;
        PttTone.Press();                         // тон «можно говорить» раньше захвата микрофона
        _vs.StartPtt();
        PttBtn.Background = Brush("#33FF4A1C");
        PttIcon.Symbol = Wpf.Ui.Controls.SymbolRegular.MicOff24;
        PttText.Text = "Идёт передача, отпустите для окончания";
        return true;
    }

    private async Task EndPtt()
    {
        // Makes EndPtt idempotent when button-up, leave and focus loss all arrive.
        if (!_txHeld) return;
        // Flags are cleared before any await, so a re-entrant call returns at once and a new press
        // can start.
        _txHeld = false; _byKey = false;
        try { PttBtn.ReleaseMouseCapture(); } catch { }
        PttBtn.Background = Brush("#22FF4A1C");
        PttIcon.Symbol = Wpf.Ui.Controls.SymbolRegular.Mic24;
        PttText.Text = "Нажмите и говорите";
        PttTone.Release();
        // Awaited last, after the controls are reset. It uses whichever group is selected at
        // release time.
        await _vs.StopPttAsync(SelectedTg, 2);
    }

    private void ShowTalker(string who)
    {
        // A null or empty name means nobody is talking.
        if (string.IsNullOrEmpty(who))
        {
            AirText.Text = "Тишина в эфире";
            AirText.Foreground = Brush(Muted);
            AirTile.Background = Brush("#14808080");
        }
        else
        {
            AirText.Text = "Говорит " + who;
            AirText.Foreground = Brush(Brand);
            AirTile.Background = Brush("#22FF4A1C");
        }
    }

    private void OnUi(Action a) { if (Dispatcher.CheckAccess()) a(); else Dispatcher.BeginInvoke(a); }

    // ---- JSON и кисти ----
    private static System.Windows.Media.Brush Brush(string hex)
    {
        // Accepts "#RRGGBB" or "#AARRGGBB" strings. Anything unparsable falls back to gray.
        try { return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex)!); }
        catch { return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray); }
    }
    private static string Str(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    /// <summary>
    /// Gives 0 for a missing key, a non-number, or a number outside Int32 range.
    /// </summary>
    private static int Int(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var x) ? x : 0;
    /// <summary>
    /// True only for a JSON literal true. A string "true" or the number 1 gives false.
    /// </summary>
    private static bool Bool(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;
}
