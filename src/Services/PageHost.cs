using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TelreVio.Services;

/// <summary>Размещение страниц в прокручиваемой области главного окна.</summary>
public static class PageHost
{
    /// <summary>
    /// Когда корень страницы загружен, его ширина (вместе с полями) следует за шириной видимой
    /// части ScrollViewer, который показывает страницу: карточки кончаются у правого края.
    /// </summary>
    public static void BindToViewport(FrameworkElement root)
    {
        ScrollViewer? sv = null;
        void Fit(object? s, ScrollChangedEventArgs? e)
        {
            if (sv != null)
                root.Width = Math.Max(0, sv.ViewportWidth - root.Margin.Left - root.Margin.Right);
        }
        root.Loaded += (_, _) =>
        {
            DependencyObject? p = root;
            while (p != null && p is not ScrollViewer) p = VisualTreeHelper.GetParent(p);
            sv = p as ScrollViewer;
            if (sv == null) return;
            sv.ScrollChanged += Fit;
            Fit(null, null);
        };
        // Страница создаётся заново при каждом переходе: старая отписывается.
        root.Unloaded += (_, _) => { if (sv != null) sv.ScrollChanged -= Fit; };
    }
}
