using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace editorwpf
{
    /// <summary>
    /// AddAssetDlg.xaml
    /// </summary>
    public partial class AddAssetDlg : Window
    {
        string title_ = "";
        string filepath_ = "";

        public AddAssetDlg()
        {
            InitializeComponent();

            // The constructor runs before set_title and set_filepath can be called, so here both
            // fields are still empty; the setters apply their values to the window themselves.
            if (title_.Length != 0) Title = title_;

            // Filepath
            {
                textbox_file.MaxLength = 255;
                if (filepath_.Length != 0) textbox_file.Text = filepath_;

                radiobutton_file.IsEnabled = true;
                radiobutton_file.IsChecked = true;

                // Clipboard source is disabled
                radiobutton_clipboard.IsEnabled = false;
                radiobutton_clipboard.IsChecked = false;

                // OK button is active if there's something entered in textbox_file, disabled otherwise
                button_ok.IsEnabled = filepath_.Length != 0;
            }
        }

        internal void set_title(string title)
        {
            this.title_ = title;
            Title = title_;
        }

        internal void set_filepath(string filepath)
        {
            this.filepath_ = filepath;
            // Setting Text raises textbox_file_TextChanged, which enables OK for a non-empty path.
            textbox_file.Text = filepath_;
        }

        internal string entered_filepath()
        {
            return filepath_;
        }

        private void button_ok_Click(object sender, RoutedEventArgs e)
        {
            // The typed text is copied only on OK; after Cancel, entered_filepath returns the
            // set_filepath value or the last browsed file.
            this.filepath_ = textbox_file.Text;

            DialogResult = true;
        }

        private void button_cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void button_browse_file_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog();

            dlg.DefaultExt = "";
            dlg.Filter = "Image files (*.png,*.jpg,*.jpeg)|*.png;*.jpg;*.jpeg|PNG files (*.png)|*.png|JPEG files (*.jpg,*.jpeg)|*.jpg;*.jpeg";

            var ans = dlg.ShowDialog(this);

            // A null or false result means the dialog was dismissed; the current path stays as it
            // was.
            if (!ans.HasValue) return;
            if (!ans.Value) return;

            this.filepath_ = dlg.FileName;
            // Setting Text raises textbox_file_TextChanged, which sets button_ok again from the
            // same text.
            textbox_file.Text = this.filepath_;

            button_ok.IsEnabled = this.filepath_.Length != 0;
        }

        private void radiobutton_file_Click(object sender, RoutedEventArgs e)
        {
        }

        private void textbox_file_TextChanged(object sender, TextChangedEventArgs e)
        {
            var textbox = sender as TextBox;

            bool ok = textbox.Text.Length != 0;

            button_ok.IsEnabled = ok;
        }
    }
}
