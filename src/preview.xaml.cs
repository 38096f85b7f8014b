/*
 * A WPF control that shows the preview image beside check boxes for show preview, show alpha and
 * supersampling, and a zoom combo box. It keeps its own copy of each setting. The set_* methods
 * called from code store a value and update the matching control. The click handlers store the
 * user's choice and, for alpha, supersampling and zoom, call MainController. Zoom is kept as one
 * of eight steps, which map to permille values 125 to 2000 and to combo indices 0 to 7.
 * set_main_controller must be called before the user changes alpha, supersampling or zoom, because
 * those handlers call main_controller_ directly.
 */
using editorwpf.controllers;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace editorwpf
{
    /// <summary>
    /// Interaction logic for PreView.xaml
    /// </summary>
    public partial class PreView : UserControl
    {
        /// <summary>
        /// PREVIEW_PERCENT_COUNT counts the steps and is not a zoom level. preview_permille maps
        /// it, like any value outside the list, to 1000.
        /// </summary>
        private enum e_preview_percent
        {
            PREVIEW_PERCENT_125,
            PREVIEW_PERCENT_250,
            PREVIEW_PERCENT_500,
            PREVIEW_PERCENT_750,
            PREVIEW_PERCENT_1000,
            PREVIEW_PERCENT_1250,
            PREVIEW_PERCENT_1500,
            PREVIEW_PERCENT_2000,

            PREVIEW_PERCENT_COUNT
        }

        private MainController main_controller_;
        private bool show_preview_ = true;
        private bool show_alpha_ = false;
        private bool supersampling_ = false;
        /// <summary>
        /// Starts at 1000 permille, which is combo index 4.
        /// </summary>
        private e_preview_percent preview_percent_ = e_preview_percent.PREVIEW_PERCENT_1000;

        /// <summary>
        /// Becomes true in OnInitialized. Until then the check-box updaters change only the fields,
        /// and zoom selection events are ignored, including any raised while InitializeComponent
        /// applies the XAML.
        /// </summary>
        private bool initialized_ = false;

        /// <summary>
        /// Stays true while update_preview_zoom_combobox writes SelectedIndex, so the
        /// SelectionChanged event that write raises is not handled as a user choice and does not
        /// trigger a redraw.
        /// </summary>
        private bool ignore_combobox_zoom_selected_event_ = false;

        public PreView()
        {
            InitializeComponent();
        }

        internal void set_main_controller(MainController main_controller)
        {
            this.main_controller_ = main_controller;
        }

        internal void set_preview_image(BitmapSource source)
        {
            img_preview.Source = source;
        }

        internal void show_preview_image()
        {
            img_preview.Visibility = System.Windows.Visibility.Visible;
        }

        internal void hide_preview_image()
        {
            img_preview.Visibility = System.Windows.Visibility.Hidden;
        }

        internal bool show_preview()
        {
            return this.show_preview_;
        }

        /// <summary>
        /// Unlike the alpha and supersampling click handlers, this does not notify the main
        /// controller.
        /// </summary>
        internal void set_show_preview(bool show_preview)
        {
            this.show_preview_ = show_preview;
            update_checkbox_showpreview();
        }

        internal bool show_alpha()
        {
            return this.show_alpha_;
        }

        internal void set_show_alpha(bool show_alpha)
        {
            this.show_alpha_ = show_alpha;
            update_checkbox_showalpha();
        }

        internal bool supersampling()
        {
            return this.supersampling_;
        }

        internal void set_supersampling(bool supersampling)
        {
            this.supersampling_ = supersampling;
            update_checkbox_supersampling();
        }

        internal uint preview_permille()
        {
            switch (preview_percent_)
            {
                case e_preview_percent.PREVIEW_PERCENT_125: return 125;
                case e_preview_percent.PREVIEW_PERCENT_250: return 250;
                case e_preview_percent.PREVIEW_PERCENT_500: return 500;
                case e_preview_percent.PREVIEW_PERCENT_750: return 750;
                case e_preview_percent.PREVIEW_PERCENT_1000: return 1000;
                case e_preview_percent.PREVIEW_PERCENT_1250: return 1250;
                case e_preview_percent.PREVIEW_PERCENT_1500: return 1500;
                case e_preview_percent.PREVIEW_PERCENT_2000: return 2000;
                default: return 1000;
            }
        }

        /// <summary>
        /// Rounds up to the nearest step: 0 becomes 125, 600 becomes 750, 1001 becomes 1250, and
        /// anything above 1500, e.g. 3000, becomes 2000.
        /// </summary>
        internal void set_preview_permille(uint val)
        {
            if (val <= 125)
            {
                preview_percent_ = e_preview_percent.PREVIEW_PERCENT_125;
            }
            else if (val <= 250)
            {
                preview_percent_ = e_preview_percent.PREVIEW_PERCENT_250;
            }
            else if (val <= 500)
            {
                preview_percent_ = e_preview_percent.PREVIEW_PERCENT_500;
            }
            else if (val <= 750)
            {
                preview_percent_ = e_preview_percent.PREVIEW_PERCENT_750;
            }
            else if (val <= 1000)
            {
                preview_percent_ = e_preview_percent.PREVIEW_PERCENT_1000;
            }
            else if (val <= 1250)
            {
                preview_percent_ = e_preview_percent.PREVIEW_PERCENT_1250;
            }
            else if (val <= 1500)
            {
                preview_percent_ = e_preview_percent.PREVIEW_PERCENT_1500;
            }
            else
            { 
                preview_percent_ = e_preview_percent.PREVIEW_PERCENT_2000;
            }

            update_preview_zoom_combobox();
        }

        /// <summary>
        /// The flag is set only after the base class has run, so the named controls exist by then.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            initialized_ = true;
        }

        /// <summary>
        /// Marks mouse-wheel events over the image as handled, so they are not routed further up
        /// the element tree.
        /// </summary>
        private void img_mousewheel(object sender, MouseWheelEventArgs e)
        {
            e.Handled = true;
        }

        private void checkbox_showpreview_clicked(
            object sender,
            RoutedEventArgs e)
        {
            CheckBox check_box = sender as CheckBox;
            // IsChecked is nullable for three-state boxes, and null counts as unchecked. Show
            // preview is only stored, with no call to the controller.
            this.show_preview_ = check_box.IsChecked ?? false;
        }

        private void checkbox_showalpha_clicked(
            object sender, 
            RoutedEventArgs e)
        {
            CheckBox check_box = sender as CheckBox;
            this.show_alpha_ = check_box.IsChecked ?? false;
            // The field is updated before the controller is told, so show_alpha() already returns
            // the new value during the call.
            this.main_controller_.preview_showalpha_changed(show_alpha_);
        }

        private void checkbox_supersampling_clicked(
            object sender, 
            RoutedEventArgs e)
        {
            CheckBox check_box = sender as CheckBox;
            this.supersampling_ = check_box.IsChecked ?? false;
            this.main_controller_.preview_supersampling_changed(supersampling_);
        }

        private void combobox_zoom_selectionchanged(
            object sender, 
            RoutedEventArgs e)
        {
            // Ignores selection changes raised before OnInitialized.
            if (!this.initialized_)
            {
                return;
            }

            // Swallows the one event caused by update_preview_zoom_combobox and clears the flag.
            if (this.ignore_combobox_zoom_selected_event_ == true)
            {
                this.ignore_combobox_zoom_selected_event_ = false;
                return;
            }

            // Starts from the current step, so an index outside 0 to 7, such as -1 when nothing is
            // selected, keeps the current zoom and returns early below.
            e_preview_percent new_percent = this.preview_percent_;

            ComboBox combo = sender as ComboBox;
            switch (combo.SelectedIndex)
            {
                case 0: new_percent = e_preview_percent.PREVIEW_PERCENT_125; break;
                case 1: new_percent = e_preview_percent.PREVIEW_PERCENT_250; break;
                case 2: new_percent = e_preview_percent.PREVIEW_PERCENT_500; break;
                case 3: new_percent = e_preview_percent.PREVIEW_PERCENT_750; break;
                case 4: new_percent = e_preview_percent.PREVIEW_PERCENT_1000; break;
                case 5: new_percent = e_preview_percent.PREVIEW_PERCENT_1250; break;
                case 6: new_percent = e_preview_percent.PREVIEW_PERCENT_1500; break;
                case 7: new_percent = e_preview_percent.PREVIEW_PERCENT_2000; break;
            }

            // Choosing the step that is already active does not trigger a redraw.
            if (new_percent == this.preview_percent_)
            {
                return;
            }

            this.preview_percent_ = new_percent;
            // The field is set before the redraw, so preview_permille() reports the new zoom
            // during it.
            this.main_controller_.redraw_preview();
        }

        private void update_preview_zoom_combobox()
        {
            this.ignore_combobox_zoom_selected_event_ = true;

            // Index 4 (1000 permille) is the fallback for a value not in the list, such as
            // PREVIEW_PERCENT_COUNT.
            int combobox_idx = 4;
            switch (this.preview_percent_)
            {
                case e_preview_percent.PREVIEW_PERCENT_125: combobox_idx = 0; break;
                case e_preview_percent.PREVIEW_PERCENT_250: combobox_idx = 1; break;
                case e_preview_percent.PREVIEW_PERCENT_500: combobox_idx = 2; break;
                case e_preview_percent.PREVIEW_PERCENT_750: combobox_idx = 3; break;
                case e_preview_percent.PREVIEW_PERCENT_1000: combobox_idx = 4; break;
                case e_preview_percent.PREVIEW_PERCENT_1250: combobox_idx = 5; break;
                case e_preview_percent.PREVIEW_PERCENT_1500: combobox_idx = 6; break;
                case e_preview_percent.PREVIEW_PERCENT_2000: combobox_idx = 7; break;
            }

            combobox_zoom.SelectedIndex = combobox_idx;

            // Cleared again after the write, because setting the same index raises no
            // SelectionChanged; otherwise the next real user change would be swallowed.
            this.ignore_combobox_zoom_selected_event_ = false;
        }

        /// <summary>
        /// Like the other two check-box updaters, this writes to the control only after
        /// OnInitialized. Before that, only the field holds the value.
        /// </summary>
        private void update_checkbox_showalpha()
        {
            if (!this.initialized_)
            {
                return;
            }

            checkbox_showalpha.IsChecked = this.show_alpha_;
        }

        private void update_checkbox_showpreview()
        {
            if (!this.initialized_)
            {
                return;
            }

            checkbox_showpreview.IsChecked = this.show_preview_;
        }

        private void update_checkbox_supersampling()
        {
            if (!this.initialized_)
            {
                return;
            }

            checkbox_supersampling.IsChecked = this.supersampling_;
        }
    }
}
