using System.ComponentModel;
using System.Windows;
using DormeVel.ViewModels;
using DormeVel.Views;

namespace DormeVel;

/// <summary>
/// The app's window: the rail over the view model's navigation entries, the page host showing one
/// view per <see cref="AppPage"/>, and the start-up update screen over both.
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;
    private readonly Dictionary<AppPage, FrameworkElement> _pages = [];

    /// <param name="proceedPending">True while a sign-in finishes in the background: the window stays hidden.</param>
    public MainWindow(MainViewModel viewModel, bool proceedPending)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
        viewModel.PropertyChanged += OnViewModelChanged;
        ShowPage();
        ConnectWindowLife(proceedPending);
    }

    /// <summary>The tray, shortcuts, overlays and the window's life, hooked up where they are written.</summary>
    partial void ConnectWindowLife(bool proceedPending);

    /// <summary>Brings the window back from the tray, or from behind other windows.</summary>
    public void ShowFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.Page))
        {
            ShowPage();
        }
    }

    /// <summary>Shows the current page's view, made the first time it is opened.</summary>
    private void ShowPage()
    {
        var page = _viewModel.Page;
        if (!_pages.TryGetValue(page, out var view))
        {
            view = page switch
            {
                AppPage.Regions => new RegionsPage { DataContext = _viewModel.RegionEditor },
                AppPage.Sessions => new SessionsPage { DataContext = _viewModel.Sessions },
                AppPage.Build => new BuildPage { DataContext = _viewModel.Build },
                AppPage.Vendor => new VendorPage { DataContext = _viewModel.Vendor },
                AppPage.Rolls => new RollsPage { DataContext = _viewModel.Rolls },
                AppPage.Settings => new SettingsPage { DataContext = _viewModel.SettingsPage },
                AppPage.Feedback => new FeedbackPage { DataContext = _viewModel.Feedback },
                _ => new HomePage { DataContext = _viewModel },
            };
            _pages[page] = view;
        }
        PageHost.Content = view;
    }
}
