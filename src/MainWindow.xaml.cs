using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using TelreVio.Services;
using TelreVio.Views;

namespace TelreVio;

/// <summary>Главное окно: список разделов и страница выбранного раздела.</summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        Title = $"{App.Name} {App.Ver}" + (Instance.Label == "" ? "" : " — " + Instance.Label);
        Loaded += (_, _) => A11y.NameTree(this);
        Sections.SelectedIndex = 0;
    }

    // Каждый переход создаёт новую страницу: SoftRadioPage освобождает свой VoiceService при выгрузке.
    private void Section_Changed(object sender, SelectionChangedEventArgs e)
        => Host.Navigate(Sections.SelectedIndex == 0 ? new SoftRadioPage() : new TalkgroupsPage());

    // Журнал переходов не нужен: старые страницы не держатся в памяти.
    private void Host_Navigated(object sender, NavigationEventArgs e)
    {
        while (Host.CanGoBack) Host.RemoveBackEntry();
    }
}
