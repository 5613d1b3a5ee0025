using DormeVel.Services;
using Velopack;

namespace DormeVel;

/// <summary>
/// The entry point: Velopack's hooks first, then crash reporting, then the single-instance guard
/// (a second launch asks the first to show itself and exits), then the app from App.xaml.
/// </summary>
public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        VelopackApp.Build()
            .OnRestarted(_ => UpdateService.StartedByUpdater = true)
            .Run();

        using var reporting = CrashReporting.Start();
        using var instance = SingleInstance.TryStart();
        if (instance is null)
        {
            return;
        }

        App.Instance = instance;
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
