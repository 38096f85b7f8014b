using System.Windows;

namespace editorwpf
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Opens the main window on start-up instead of a StartupUri.
        /// </summary>
        private void app_startup(object sender, StartupEventArgs e)
        {
            MainWindow mainwindow = new MainWindow();
            // An expired test version has closed its window already, and the program ends.
            if (mainwindow.testtime_expired())
            {
                Shutdown();
                return;
            }
            mainwindow.Show();
        }
    }
}
