/*
 * Startup sets up the instance from the command-line arguments, calls A11y.Install, then shows the
 * main window.
 */
using System.Windows;
using TelreVio.Services;

namespace TelreVio;

/// <summary>Запуск: экземпляр (портативный, профиль), доступность, главное окно.</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // This must run before MainWindow is created, because its constructor reads Instance.Label
        // for the title.
        Instance.Init(e.Args);
        A11y.Install();
        new MainWindow().Show();
    }
}
