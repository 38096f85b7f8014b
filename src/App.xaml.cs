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
            mainwindow.Show();
        }
    }
}
