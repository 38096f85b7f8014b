/*
 * Shows an expiry date in the dialog's label. The three setters store year, month and day, and
 * initialize formats them once into the label text. The setters must therefore run before
 * initialize, or the fields' default of 0 is shown.
 */
using System.Globalization;
using System.Windows;

namespace editorwpf
{
    /// <summary>
    /// AboutDlg
    /// </summary>
    public partial class AboutDlg : Window
    {
        private int expire_year_;
        private int expire_month_;
        private int expire_day_;

        public AboutDlg()
        {
            InitializeComponent();
        }

        internal void initialize()
        {
            // Invariant formatting with no padding, so month 3 shows as 3, not 03.
            var text = string.Format(CultureInfo.InvariantCulture.NumberFormat,
                                     "This test version will expired on {0}-{1}-{2}.\n\n",
                                     expire_year_, expire_month_, expire_day_);

            label_expiretext.Content = text;
        }

        internal void set_expire_year(int expire_year)
        {
            this.expire_year_ = expire_year;
        }

        internal void set_expire_month(int expire_month)
        {
            this.expire_month_ = expire_month;
        }

        internal void set_expire_day(int expire_day)
        {
            this.expire_day_ = expire_day;
        }
    }
}
