using System.Windows;

namespace QuickSL.Desktop;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The main window is the only window the program starts with; closing it ends the program.
        var window = new MainWindow();
        MainWindow = window;
        window.Show();
    }
}
