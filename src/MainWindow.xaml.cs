/*
 * Hosts the editor's main window: it starts the native engine, builds the views declared in XAML
 * and connects each of them to one shared MainController, which drives all project, file and
 * toolbar logic. Menu, toolbar and keyboard events are forwarded to that controller. The
 * controller in turn calls back into the window's internal helpers to enable or disable commands
 * and to show file dialogs, message boxes and the about dialog. On startup an expiry check can
 * close the window before any wiring happens. Closing the window always ends in cleanup of both
 * the controller and the engine.
 */
using editorwpf.controllers;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Globalization;
using System.ComponentModel;
using System;


namespace editorwpf
{
    public partial class MainWindow: Window
    {
        /// <summary>
        /// The single controller shared by every view; it is created together with the window, so
        /// it exists before the constructor and OnInitialized run.
        /// </summary>
        private MainController main_controller_ = new MainController();
        /// <summary>
        /// Set only in OnInitialized; once true, the constructor stops early and Window_Closing
        /// skips its unsaved-changes prompt.
        /// </summary>
        private bool testtime_expired_ = false;


        /// <summary>
        /// Engine.init runs before InitializeComponent, so the native engine is ready before
        /// OnInitialized asks the controller about expiry.
        /// </summary>
        public MainWindow()
        {
            Engine.init();
            InitializeComponent();
            // An expired test version has already closed the window and cleaned up in
            // OnInitialized, so nothing is initialized.
            if (testtime_expired_)
                return;
            // TBIMG_COUNT is the last enum member, so the array gets exactly one slot per image
            // (six) before load_toolbar_images fills them.
            toolbar_images_ = new BitmapImage[(int) e_tbimg.TBIMG_COUNT];
            load_toolbar_images();
            // Each view gets the controller first, then the controller gets every view and the
            // window; initialize runs last, once all references are set.
            nodeview.set_controller(main_controller_);
            preview.set_main_controller(main_controller_);
            propertiesview.set_main_controller(main_controller_);
            newnodeview.set_main_controller(main_controller_);
            main_controller_.set_node_view(nodeview);
            main_controller_.set_project_view(project_treeview);
            main_controller_.set_main_window(this);
            main_controller_.set_pre_view(preview);
            main_controller_.set_properties_view(propertiesview);
            main_controller_.set_newnode_view(newnodeview);
            main_controller_.initialize();
        }

        internal bool testtime_expired()
        {
            return testtime_expired_;
        }

        /// <summary>
        /// Called from Window_Closed; it releases the controller before the engine it depends on.
        /// </summary>
        internal void cleanup()
        {
            main_controller_.cleanup();
            Engine.cleanup();
        }

        /// <summary>
        /// OnInitialized is raised during InitializeComponent, so the expiry check happens before
        /// the constructor wires any views.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            // check if this is a test release
            int expire_y = 0, expire_m = 0, expire_d = 0;
            // The three zero values are output slots that the controller fills with the expiry
            // date when it reports expiry.
            if (main_controller_.testtime_expired(ref expire_y, ref expire_m, ref expire_d))
            {
                // The invariant culture fixes how the numbers are printed; the format has no
                // padding, so a month of 3 prints as 3, not 03.
                NumberFormatInfo info = CultureInfo.InvariantCulture.NumberFormat;
                string msg_format = "This test version has expired.\n\nIt only runs until {0}-{1}-{2}.";
                string msg = string.Format(info, msg_format, expire_y, expire_m, expire_d);

                show_messagebox(msg, "PEPTIG Editor: Test version expired");
                testtime_expired_ = true;
                // Close inside initialization triggers Closing, which returns early because of the
                // flag, and Closed, which runs cleanup.
                Close();
            }
        }

        /// <summary>
        /// Turns the pressed modifiers into the engine's bit mask by OR-ing one bit per key, so
        /// Ctrl+Shift sets both the ctrl and shift bits. The event is marked handled only when the
        /// controller's keyboard consumer reports that it used the key, which stops further
        /// routing.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            UInt32 modkey_mask = 0;
            ModifierKeys modkey_kombi = Keyboard.Modifiers;
            if (modkey_kombi.HasFlag(ModifierKeys.Shift))
                modkey_mask |= KeyboardEvent.modkey_mask_shift;
            if (modkey_kombi.HasFlag(ModifierKeys.Control))
                modkey_mask |= KeyboardEvent.modkey_mask_ctrl;
            if (modkey_kombi.HasFlag(ModifierKeys.Alt))
                modkey_mask |= KeyboardEvent.modkey_mask_alt;

            KeyboardEvent keyboard_event = new KeyboardEvent(e.Key, modkey_mask);
            if (main_controller_.invoke_kbevt_consumer(keyboard_event))
                e.Handled = true;
        }

        /// <summary>
        /// Alongside IsEnabled, the button's image is swapped between its normal and disabled
        /// bitmaps; the button content must be an Image for the cast to work.
        /// </summary>
        internal void endisable_newgraph_command(bool enable)
        {
            button_projectview_newgraph.IsEnabled = enable;
            ((System.Windows.Controls.Image)button_projectview_newgraph.Content).Source = enable ? toolbar_images_[(int) e_tbimg.TBIMG_NEWGRAPH] : toolbar_images_[(int) e_tbimg.TBIMG_NEWGRAPH_DISABLED];
        }

        internal void endisable_newasset_command(bool enable)
        {
            button_projectview_newasset.IsEnabled = enable;
            ((System.Windows.Controls.Image)button_projectview_newasset.Content).Source = enable ? toolbar_images_[(int) e_tbimg.TBIMG_NEWASSET] : toolbar_images_[(int) e_tbimg.TBIMG_NEWASSET_DISABLED];
        }

        /// <summary>
        /// This button keeps its image; only its enabled state changes.
        /// </summary>
        internal void endisable_properties_command(bool enable)
        {
            button_projectview_properties.IsEnabled = enable;
        }

        internal void endisable_delete_command(bool enable)
        {
            button_projectview_delete.IsEnabled = enable;
            ((System.Windows.Controls.Image)button_projectview_delete.Content).Source = enable ? toolbar_images_[(int) e_tbimg.TBIMG_DELETE] : toolbar_images_[(int) e_tbimg.TBIMG_DELETE_DISABLED];
        }

        /// <summary>
        /// ShowDialog returns a nullable bool, and both null and false (a cancelled dialog) give
        /// false. filepath_out is written only on success, so on cancel the caller keeps its old
        /// value.
        /// </summary>
        internal bool show_openfile_dialog(ref string filepath_out, string def_ext, string filter)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.DefaultExt = def_ext;
            dlg.Filter = filter;
            bool? ret = dlg.ShowDialog(this);
            if (ret == null)
                return false;
            if (ret != true)
                return false;
            filepath_out = dlg.FileName;
            return true;
        }

        /// <summary>
        /// Same contract as show_openfile_dialog, using a save dialog instead.
        /// </summary>
        internal bool show_savefile_dialog(ref string filepath_out, string def_ext, string filter)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.DefaultExt = def_ext;
            dlg.Filter = filter;
            bool? ret = dlg.ShowDialog(this);
            if (ret == null)
                return false;
            if (ret != true)
                return false;
            filepath_out = dlg.FileName;
            return true;
        }

        internal void show_messagebox(string message, string title)
        {
            MessageBox.Show(message, title);
        }

        /// <summary>
        /// The three expiry parts and the owner are set before initialize and the modal ShowDialog
        /// call, so the dialog has them when it is prepared and stays centred on and blocks this
        /// window.
        /// </summary>
        internal void show_about_dlg(int expire_year, int expire_month, int expire_day)
        {
            AboutDlg about_dlg = new AboutDlg();
            about_dlg.set_expire_year(expire_year);
            about_dlg.set_expire_month(expire_month);
            about_dlg.set_expire_day(expire_day);
            about_dlg.Owner = this;
            about_dlg.initialize();
            about_dlg.ShowDialog();
        }

        private void projectview_newgraph_clicked(object sender, RoutedEventArgs e)
        {
            main_controller_.projectview_clicked_newgraph();
        }

        private void projectview_newasset_clicked(object sender, RoutedEventArgs e)
        {
            main_controller_.projectview_clicked_newasset();
        }

        private void projectview_properties_clicked(object sender, RoutedEventArgs e)
        {
            main_controller_.projectview_clicked_properties();
        }

        private void projectview_delete_clicked(object sender, RoutedEventArgs e)
        {
            main_controller_.projectview_clicked_delete();
        }

        /// <summary>
        /// Setting e.Cancel keeps the window open when the user answers No to discarding unsaved
        /// changes.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // After expiry nothing was initialized, so the project is not queried for changes.
            if (testtime_expired_)
                return;

            if (main_controller_.project().dirty())
            {
                if (MessageBox.Show("The project has been changed.\r\nDo you really want to exit the program?", "", MessageBoxButton.YesNo) == MessageBoxResult.No)
                    e.Cancel = true;
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            cleanup();
        }

        /// <summary>
        /// A No answer leaves the current project untouched.
        /// </summary>
        private void MenuItem_New_Click(object sender, RoutedEventArgs e)
        {
            if (main_controller_.project().dirty())
            {
                if (MessageBox.Show("The project has been changed.\r\nDo you really want to create a new project?", "", MessageBoxButton.YesNo) == MessageBoxResult.No)
                    return;
            }
            main_controller_.file_new();
        }

        private void MenuItem_Open_Click(object sender, RoutedEventArgs e)
        {
            if (main_controller_.project().dirty())
            {
                if (MessageBox.Show("The project has been changed.\r\nDo you really want to load another file?", "", MessageBoxButton.YesNo) == MessageBoxResult.No)
                    return;
            }

            // The filter uses the dialog's "description|pattern" form and only lists .xml files;
            // no default extension is set.
            string def_ext = "";
            string filter = "PEPTIG project files (*.xml)|*.xml";
            string filepath = "";
            if (!show_openfile_dialog(ref filepath, def_ext, filter))
                return;

            main_controller_.file_open(filepath);
        }

        private void MenuItem_Save_Click(object sender, RoutedEventArgs e)
        {
            main_controller_.file_save();
        }

        private void MenuItem_SaveAs_Click(object sender, RoutedEventArgs e)
        {
            main_controller_.file_saveas();
        }

        private void MenuItem_PreviewImage2Clipboard_Click(object sender, RoutedEventArgs e)
        {
            main_controller_.file_previewimage2clipboard();
        }

        private void MenuItem_SavePreviewImage_Click(object sender, RoutedEventArgs e)
        {
            main_controller_.file_savepreviewimage();
        }

        private void MenuItem_Exit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void MenuItem_About_Click(object sender, RoutedEventArgs e)
        {
            main_controller_.help_about();
        }

        /// <summary>
        /// One bitmap per e_tbimg value, filled by load_toolbar_images.
        /// </summary>
        private BitmapImage[] toolbar_images_;
        /// <summary>
        /// Normal and disabled images sit next to each other; the endisable_ methods pick one of
        /// the two indices.
        /// </summary>
        private enum e_tbimg
        {
            TBIMG_NEWGRAPH = 0,
            TBIMG_NEWGRAPH_DISABLED,
            TBIMG_NEWASSET,
            TBIMG_NEWASSET_DISABLED,
            TBIMG_DELETE,
            TBIMG_DELETE_DISABLED,
            TBIMG_COUNT
        }
        /// <summary>
        /// Pack URIs load the images from resources built into the application, under the tbimg
        /// folder.
        /// </summary>
        private void load_toolbar_images()
        {
            toolbar_images_[(int) e_tbimg.TBIMG_NEWGRAPH         ] = new BitmapImage(new Uri("pack://application:,,,/tbimg/new-graph.png"));
            toolbar_images_[(int) e_tbimg.TBIMG_NEWGRAPH_DISABLED] = new BitmapImage(new Uri("pack://application:,,,/tbimg/new-graph-disabled.png"));
            toolbar_images_[(int) e_tbimg.TBIMG_NEWASSET         ] = new BitmapImage(new Uri("pack://application:,,,/tbimg/new-asset.png"));
            toolbar_images_[(int) e_tbimg.TBIMG_NEWASSET_DISABLED] = new BitmapImage(new Uri("pack://application:,,,/tbimg/new-asset-disabled.png"));
            toolbar_images_[(int) e_tbimg.TBIMG_DELETE           ] = new BitmapImage(new Uri("pack://application:,,,/tbimg/delete.png"));
            toolbar_images_[(int) e_tbimg.TBIMG_DELETE_DISABLED  ] = new BitmapImage(new Uri("pack://application:,,,/tbimg/delete-disabled.png"));
        }
    } // class MainWindow
} // namespace editorwpf
