using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace TelreVio.Services;

/// <summary>
/// Обвязка доступности. Wpf.Ui рисует кнопки шаблонов без названий
/// (показ пароля, очистка поля, кнопки окна, кнопка меню), и экранный
/// диктор их не озвучивает. Поэтому названия проставляются кодом.
/// </summary>
public static class A11y
{
    // Названия по имени фрагмента шаблона.
    private static readonly Dictionary<string, string> PartNames = new()
    {
        ["RevealButton"] = "Показать пароль",              // PasswordBox
        ["ClearButton"] = "Очистить поле",                 // TextBox
        ["PART_CloseButton"] = "Закрыть",
        ["PART_MinimizeButton"] = "Свернуть",
        ["PART_MaximizeButton"] = "Развернуть",
        ["PART_RestoreButton"] = "Восстановить",
        // Кнопка сворачивания левого меню.
        ["PART_ToggleButton"] = "Показать или скрыть меню",
    };

    // Списки главного окна: и разделы, и профиль со сведениями.
    private static readonly Dictionary<string, string> ListNames = new()
    {
        ["PART_MenuItemsItemsControl"] = "Разделы программы",
        ["PART_FooterMenuItemsItemsControl"] = "Профиль и сведения о программе",
    };

    /// <summary>Проходит визуальное дерево и называет безымянные кнопки шаблонов и списки меню.</summary>
    public static void NameTree(DependencyObject root)
    {
        // Recurses through the whole subtree. Elements that already have a name keep it.
        int n = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is FrameworkElement fe &&
                string.IsNullOrEmpty(AutomationProperties.GetName(fe)))
            {
                // Buttons are matched against PartNames; other elements, and buttons whose name is
                // not there, are matched against ListNames.
                if (fe is ButtonBase bb && PartNames.TryGetValue(bb.Name, out var pn))
                    AutomationProperties.SetName(bb, pn);
                else if (ListNames.TryGetValue(fe.Name, out var ln))
                    AutomationProperties.SetName(fe, ln);
            }
            NameTree(child);
        }
    }

    /// <summary>Подписаться на загрузку кнопок и полей ввода: при загрузке им даются названия.</summary>
    public static void Install()
    {
        // Class handlers apply to every button and text box in the application. Calling Install
        // twice adds duplicate handlers, which do nothing extra because named buttons are skipped.
        EventManager.RegisterClassHandler(typeof(ButtonBase),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler((s, _) =>
            {
                if (s is ButtonBase b) NamePart(b);
            }));
        EventManager.RegisterClassHandler(typeof(System.Windows.Controls.TextBox),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler((s, _) =>
            {
                if (s is Control c) NameTemplateParts(c);
            }));
    }

    private static void NamePart(ButtonBase b)
    {
        if (!string.IsNullOrEmpty(AutomationProperties.GetName(b))) return; // своё не трогать
        if (PartNames.TryGetValue(b.Name, out var name))
            AutomationProperties.SetName(b, name);
    }

    /// <summary>Называет кнопки внутри шаблона поля ввода.</summary>
    private static void NameTemplateParts(Control c)
    {
        // Applies the template first, so its parts exist before FindName looks them up.
        c.ApplyTemplate();
        if (c.Template == null) return;
        foreach (var part in PartNames.Keys)
        {
            if (c.Template.FindName(part, c) is ButtonBase b)
                NamePart(b);
        }
    }

    /// <summary>
    /// Вывести текст и озвучить его как живую область; если живая область
    /// ещё не включена, она включается в вежливом режиме.
    /// </summary>
    public static void Live(TextBlock tb, string text)
    {
        tb.Text = text;
        // Switches to Polite only from Off, so a setting already chosen elsewhere is kept.
        if (AutomationProperties.GetLiveSetting(tb) == AutomationLiveSetting.Off)
            AutomationProperties.SetLiveSetting(tb, AutomationLiveSetting.Polite);
        Raise(tb);
    }

    /// <summary>
    /// Озвучить реплику в живой области (NVDA/Экранный диктор сообщают фразу сами).
    /// </summary>
    public static void Say(TextBlock liveRegion, string text)
    {
        // Сначала очистить, затем присвоить, чтобы повтор той же фразы
        // тоже менял текст.
        liveRegion.Text = "";
        liveRegion.Text = text;
        Raise(liveRegion);
    }

    /// <summary>
    /// Сообщить вспомогательным средствам об изменении живой области.
    /// </summary>
    private static void Raise(UIElement el)
    {
        try
        {
            // Reuses the element's existing peer and creates one only if none exists. The event
            // needs a peer.
            var peer = UIElementAutomationPeer.FromElement(el)
                    ?? UIElementAutomationPeer.CreatePeerForElement(el);
            if (peer == null) return;
            peer.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
        catch { /* вспомогательное средство не ломает работу окна */ }
    }
}
