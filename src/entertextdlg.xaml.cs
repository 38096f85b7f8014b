/*
 * Implements a modal prompt with a label, one text box, and OK and Cancel buttons. Callers set the
 * title, prompt and starting text before showing it, and the Loaded handler copies them into the
 * controls. After OK, entered_text() holds the box contents. OK is enabled only while the box is
 * not empty.
 */
using System.Windows;
using System.Windows.Controls;

namespace editorwpf
{
    public partial class EnterTextDlg : Window
    {
        private string title_ = "";
        private string text_ = "";
        private string entered_text_ = "";
        /// <summary>
        /// Stays true until loading finishes, so the Loaded handler sets the button state itself.
        /// </summary>
        private bool ignore_textchanged_ = true;

        public EnterTextDlg()
        {
            InitializeComponent();       
        }

        internal void set_title(string title)
        {
            title_ = title;
        }
        internal void set_text(string text)
        {
            text_ = text;
        }
        internal void set_entered_text(string entered_text)
        {
            entered_text_ = entered_text;
        }
        internal string entered_text()
        {
            return entered_text_;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Title = title_;
            label_text.Content = text_;
            if (entered_text_.Length > 0)
                textbox_value.Text = entered_text_;

            button_ok.IsEnabled = entered_text_.Length > 0;
            ignore_textchanged_ = false;
        }
        private void textbox_value_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (ignore_textchanged_)
                return;

            string text = textbox_value.Text;
            button_ok.IsEnabled = text.Length > 0;
        }
        private void ok_clicked(object sender, RoutedEventArgs e)
        {
            entered_text_ = textbox_value.Text;
            // Setting DialogResult closes a dialog shown with ShowDialog and becomes its return
            // value. Cancel leaves entered_text_ as it was set before showing.
            DialogResult = true;
        }
        private void cancel_clicked(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
