using Caliburn.Micro;
using System.Windows;

namespace SolveVio
{
    /// <summary>
    /// Creates the shell and its window; once the window has its handle, the shell joins the USB
    /// port to it (ShellViewModel.OnViewLoaded).
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            ShellViewModel shell = new ShellViewModel();
            ShellView window = new ShellView { DataContext = shell };
            window.SourceInitialized += (s, args) => ((IViewAware)shell).AttachView(window, null);
            window.Show();
        }
    }
}
