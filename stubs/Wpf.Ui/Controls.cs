// Заглушка библиотеки элементов WPF-UI (ни один доступный реестр её не раздаёт): только то,
// что берёт TelreVio, — Button, TextBox с подсказкой, SymbolIcon и три символа.
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]

namespace Wpf.Ui.Controls;

/// <summary>Кнопка в обычном оформлении WPF.</summary>
public class Button : System.Windows.Controls.Button { }

/// <summary>Поле ввода; PlaceholderText виден, пока поле пустое.</summary>
public class TextBox : System.Windows.Controls.TextBox
{
    public static readonly DependencyProperty PlaceholderTextProperty =
        DependencyProperty.Register(nameof(PlaceholderText), typeof(string), typeof(TextBox),
            new PropertyMetadata("", (d, _) => ((TextBox)d).ShowPlaceholder()));

    public string PlaceholderText
    {
        get => (string)GetValue(PlaceholderTextProperty);
        set => SetValue(PlaceholderTextProperty, value);
    }

    protected override void OnTextChanged(System.Windows.Controls.TextChangedEventArgs e)
    {
        base.OnTextChanged(e);
        ShowPlaceholder();
    }

    // Подсказка рисуется фоном поля, пока в нём нет текста.
    private void ShowPlaceholder()
    {
        if (Text.Length > 0 || PlaceholderText.Length == 0) { ClearValue(BackgroundProperty); return; }
        Background = new VisualBrush(new System.Windows.Controls.TextBlock
        {
            Text = PlaceholderText,
            Foreground = Brushes.Gray,
            Margin = new Thickness(3, 1, 0, 0),
        })
        { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Center };
    }
}

/// <summary>Символы, которые использует программа.</summary>
public enum SymbolRegular { Mic24, MicOff24, People24 }

/// <summary>Значок: знак символа из шрифта Segoe MDL2 Assets; Filled рисует его жирнее.</summary>
public class SymbolIcon : System.Windows.Controls.TextBlock
{
    public static readonly DependencyProperty SymbolProperty =
        DependencyProperty.Register(nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
            new PropertyMetadata(SymbolRegular.People24, (d, _) => ((SymbolIcon)d).ShowGlyph()));

    public static readonly DependencyProperty FilledProperty =
        DependencyProperty.Register(nameof(Filled), typeof(bool), typeof(SymbolIcon),
            new PropertyMetadata(false, (d, _) => ((SymbolIcon)d).ShowGlyph()));

    public SymbolIcon()
    {
        FontFamily = new FontFamily("Segoe MDL2 Assets");
        ShowGlyph();
    }

    public SymbolRegular Symbol
    {
        get => (SymbolRegular)GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }

    public bool Filled
    {
        get => (bool)GetValue(FilledProperty);
        set => SetValue(FilledProperty, value);
    }

    private void ShowGlyph()
    {
        Text = Symbol switch
        {
            SymbolRegular.Mic24 => "\uE720",
            SymbolRegular.MicOff24 => "\uEC54",
            _ => "\uE716",
        };
        FontWeight = Filled ? FontWeights.Bold : FontWeights.Normal;
    }
}
