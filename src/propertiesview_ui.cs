/*
 * Builds a properties panel for the current node from data supplied by an IPropViewController and
 * sends user edits back to it. refresh rebuilds the panel: the name row comes first, then one
 * expander per property group, each holding one labelled editor per property, chosen by property
 * type. Editors are pooled and reused across rebuilds, and for each editor kind a pair of lists
 * maps an editor's slot index to its group and property index, so event handlers can report which
 * property changed. While the name box or a numeric editor has focus, the view registers itself
 * with the MainController as focus filter, so Return and Escape reach key_down.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using editorwpf.controllers;

namespace editorwpf
{
    /// <summary>
    /// Interaction logic for PropertiesView.xaml
    /// </summary>
    public partial class PropertiesView : UserControl, IKeyboardEventConsumer
    {

        public PropertiesView()
        {
            InitializeComponent();
            // Label and expander text use an opaque light grey (221, 221, 221), and this one brush
            // is shared by every pooled label and expander.
            Color c = new Color();
            c.R = c.G = c.B = 221;
            c.A = 255;
            brush_foreground_ = new System.Windows.Media.SolidColorBrush(c);
            label_name_.Foreground = brush_foreground_;
            label_name_.Content = "Name";
            textbox_name_.GotFocus += textbox_name__GotFocus;
            textbox_name_.LostFocus += textbox_name__LostFocus;
            // The adapters forward FloatValControl and IntValControl callbacks to this view, and
            // one instance of each is shared by all pooled controls of that kind.
            floatval_observer_adapter_ = new FloatValObserverAdapter(this);
            intval_observer_adapter_ = new IntValObserverAdapter(this);
        }


        //////////
        //--------
        // interface to controllers

        internal void set_main_controller(MainController main_controller)
        {
            main_controller_ = main_controller;
        }

        internal void set_propview_controller(IPropViewController propview_controller)
        {
            propview_controller_ = propview_controller;
        }

        //--------
        // interface to controllers
        //////////


        public bool key_down(KeyboardEvent evt)
        {
            // Return commits the focused float editor, otherwise the focused int editor, otherwise
            // the name box. Escape cancels the focused editor or, when none has focus, restores
            // the name box text from the controller. Any other key returns false as unhandled.
            switch (evt.key_) {
                case Key.Return:
                    if (floatval_control_focussed_ != null) {
                        floatval_control_focussed_.editing_done();
                        return true;
                    }
                    if (intval_control_focussed_ != null) {
                        intval_control_focussed_.editing_done();
                        return true;
                    }
                    nameentry_done();
                    return true;
                case Key.Escape:
                    if (floatval_control_focussed_ != null) {
                        floatval_control_focussed_.cancel_editing();
                        return true;
                    }
                    if (intval_control_focussed_ != null) {
                        intval_control_focussed_.cancel_editing();
                        return true;
                    }
                    if (propview_controller_ == null) {
                        return true;
                    }
                    string node_name = propview_controller_.node_name();
                    textbox_name_.Text = node_name;
                    return true;
                default:
                    break;
            }
            return false;
        }


        //////////
        //--------
        // interface to main window

        internal void refresh()
        {
            // Rebuilds from scratch each time: hide_all detaches everything, then build_ui
            // reattaches pooled controls filled with current values.
            build_ui();
        }

        //--------
        // interface to main window
        //////////


        //////////
        //--------
        // observer implementations

        public void floatval_value_changed(float value, object user_data)
        {
            if (propview_controller_ == null) {
                return;
            }
            // user_data is the slot index given to the control in build_ui; for example, slot 2
            // maps through floatvalidx2groupidx_[2] and floatvalidx2propidx_[2] to the property it
            // edits.
            int idx = (int)user_data;
            uint group_idx = floatvalidx2groupidx_[idx];
            uint prop_idx = floatvalidx2propidx_[idx];
            propview_controller_.float_value_changed(group_idx, prop_idx, value);
        }

        public void floatval_edit_focussed(object user_data)
        {
            if (main_controller_ == null) {
                return;
            }
            int idx = (int)user_data;
            // Remembers which editor has focus, so Return and Escape in key_down act on it, and
            // becomes the focus filter so those keys are routed here.
            floatval_control_focussed_ = floatval_controls_[idx];
            main_controller_.set_focus_filter(this);
        }

        public void floatval_edit_blurred(object user_data)
        {
            if (main_controller_ == null) {
                return;
            }
            // Clearing the focused editor and the filter returns key handling to normal routing
            // through registrations.
            floatval_control_focussed_ = null;
            main_controller_.reset_focus_filter();
        }

        public void intval_value_changed(int value, object user_data)
        {
            if (propview_controller_ == null) {
                return;
            }
            int idx = (int)user_data;
            uint group_idx = intvalidx2groupidx_[idx];
            uint prop_idx = intvalidx2propidx_[idx];
            // The int editor's value is cast to uint for the controller's uint property.
            propview_controller_.uint_value_changed(group_idx, prop_idx, (uint)value);
        }

        public void intval_edit_focussed(object user_data)
        {
            if (main_controller_ == null) {
                return;
            }
            int idx = (int)user_data;
            intval_control_focussed_ = intval_controls_[idx];
            main_controller_.set_focus_filter(this);
        }

        public void intval_edit_blurred(object user_data)
        {
            if (main_controller_ == null) {
                return;
            }
            intval_control_focussed_ = null;
            main_controller_.reset_focus_filter();
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // build_ui clears Items and sets SelectedIndex, both of which can raise
            // SelectionChanged; this flag keeps those programmatic changes from being reported as
            // edits.
            if (ignore_all_change_events_) {
                return;
            }
            if (propview_controller_ == null) {
                return;
            }
            ComboBox combobox = sender as ComboBox;
            // Tag holds the combobox's slot index set in build_ui, which selects the group and
            // property from the combobox maps.
            int tag = (int)combobox.Tag;
            int new_selection_idx = combobox.SelectedIndex;
            propview_controller_.enum_value_changed(
                comboboxidx2groupidx_[tag],
                comboboxidx2propidx_[tag],
                (uint)new_selection_idx);
        }

        private void checkbox_Click(object sender, RoutedEventArgs e)
        {
            if (propview_controller_ == null) {
                return;
            }
            CheckBox checkbox = sender as CheckBox;
            int tag = (int)checkbox.Tag;
            bool? isChecked = checkbox.IsChecked;
            // An indeterminate (null) check state is reported as false.
            bool b = isChecked.HasValue ? isChecked.Value : false;
            propview_controller_.bool_value_changed(
                checkboxidx2groupidx_[tag],
                checkboxidx2propidx_[tag],
                b);
        }

        private void colorbutton_Click(object sender, RoutedEventArgs e)
        {
            if (propview_controller_ == null) {
                return;
            }
            Button button = sender as Button;
            int tag = (int)button.Tag;
            uint group_idx = colorbuttonidx2groupidx_[tag];
            uint prop_idx = colorbuttonidx2propidx_[tag];
            // The controller decides whether an edit starts, and only when it returns true is the
            // button repainted with the colour read back from the controller.
            bool colordlg_open_initiated = propview_controller_.prop_edit_triggered(group_idx, prop_idx);
            if (colordlg_open_initiated) {
                float r = 0.0f;
                float g = 0.0f;
                float b = 0.0f;
                float a = 1.0f;
                propview_controller_.prop_value_color(ref r, ref g, ref b, ref a, group_idx, prop_idx);
                Color c = new Color();
                // Each channel, expected in 0..1, is scaled and rounded to a byte; for example,
                // 0.5 gives 127.5 + 0.5 = 128, which truncates to 128.
                c.R = (byte)((r * 255.0f) + 0.5f);
                c.G = (byte)((g * 255.0f) + 0.5f);
                c.B = (byte)((b * 255.0f) + 0.5f);
                c.A = (byte)((a * 255.0f) + 0.5f);
                button.Background = new System.Windows.Media.SolidColorBrush(c);
            }
        }

        private void textbox_name__GotFocus(object sender, RoutedEventArgs e)
        {
            if (main_controller_ == null) {
                return;
            }
            // Becoming the focus filter lets Return and Escape typed in the name box reach
            // key_down.
            main_controller_.set_focus_filter(this);
        }

        private void textbox_name__LostFocus(object sender, RoutedEventArgs e)
        {
            // Leaving the name box also commits its text, so the name is stored even without
            // pressing Return.
            main_controller_.reset_focus_filter();
            nameentry_done();
        }

        //--------
        // observer implementations
        //////////


        private void build_ui()
        {
            // hide_all runs first, so with no controller or no node the panel is left empty.
            hide_all();
            if (propview_controller_ == null) {
                return;
            }
            if (!propview_controller_.has_node()) {
                return;
            }
            // Suppresses combobox SelectionChanged reports while values are loaded; the flag is
            // cleared at the end of the build.
            ignore_all_change_events_ = true;

            string node_name = propview_controller_.node_name();
            textbox_name_.Text = node_name;

            // Running slot counters, one per editor kind, that pick the next pooled control; after
            // the build each holds how many controls of that kind are in use.
            int next_label_idx = 0;
            int next_colorbutton_idx = 0;
            int next_combobox_idx = 0;
            int next_checkbox_idx = 0;
            int next_floatval_idx = 0;
            int next_intval_idx = 0;
            // Expander 0 always carries the node name at row 0, so group 0 places its properties
            // one row lower.
            Expander expander = get_expander(0);
            Grid expander_grid = (Grid)expander.Content;
            RowDefinition row_definition = new RowDefinition();
            row_definition.Height = new GridLength(25.0);
            expander_grid.RowDefinitions.Add(row_definition);
            Grid.SetRow(label_name_, 0);
            Grid.SetColumn(label_name_, 0);
            Grid.SetRow(textbox_name_, 0);
            Grid.SetColumn(textbox_name_, 1);
            expander_grid.Children.Add(label_name_);
            expander_grid.Children.Add(textbox_name_);
            for (uint prop_group_idx = 0, n = propview_controller_.prop_group_count();
                      prop_group_idx < n; ++prop_group_idx) {
                expander = get_expander((int)prop_group_idx);
                string group_name = propview_controller_.prop_group_name(prop_group_idx);
                expander.Header = group_name;
                expander_grid = (Grid)expander.Content;
                for (uint prop_idx = 0, m = propview_controller_.prop_count(prop_group_idx);
                          prop_idx < m; ++prop_idx) {
                    e_proptype proptype = propview_controller_.prop_type(prop_group_idx, prop_idx);
                    // Properties of the default type get no label, only an empty row from the
                    // default case below.
                    if (proptype != default(e_proptype)) {
                        string prop_name = propview_controller_.prop_name(prop_group_idx, prop_idx);
                        Label prop_label = get_label(next_label_idx);
                        prop_label.Content = prop_name;
                        // Row index example: in group 0, property 2 goes to row 3 because row 0
                        // holds the name; in any other group it goes to row 2.
                        Grid.SetRow(prop_label, (int)(prop_group_idx == 0 ? (prop_idx + 1) : prop_idx));
                        Grid.SetColumn(prop_label, 0);
                        expander_grid.Children.Add(prop_label);
                        ++next_label_idx;
                    }
                    row_definition = new RowDefinition();
                    switch (proptype) {
                        case e_proptype.UINT:
                            {
                                // Numeric editors get 48-unit rows, while colour, enum and bool
                                // editors get 25-unit rows.
                                row_definition.Height = new GridLength(48.0);
                                expander_grid.RowDefinitions.Add(row_definition);
                                IntValControl intval_control = get_intval_control(next_intval_idx);
                                // Missing bounds fall back to 0..1, and a missing value falls back
                                // to the minimum.
                                uint minval = 0;
                                if (!propview_controller_.prop_uint_minval(ref minval, prop_group_idx, prop_idx)) {
                                    minval = 0;
                                }
                                uint maxval = 1;
                                if (!propview_controller_.prop_uint_maxval(ref maxval, prop_group_idx, prop_idx)) {
                                    maxval = 1;
                                }
                                // Range and value are loaded between disable_event_firing and
                                // enable_event_firing. The slot index set as observer user data is
                                // what intval_value_changed later maps back to this property.
                                intval_control.disable_event_firing();
                                intval_control.set_range((int)minval, (int)maxval);
                                uint initial_val = 0;
                                if (!propview_controller_.prop_value_uint(ref initial_val, prop_group_idx, prop_idx)) {
                                    initial_val = minval;
                                }
                                intval_control.set_value((int)initial_val);
                                intval_control.enable_event_firing();
                                intvalidx2groupidx_[next_intval_idx] = prop_group_idx;
                                intvalidx2propidx_[next_intval_idx] = prop_idx;
                                intval_control.set_valchange_observer_userdata(next_intval_idx);
                                ++next_intval_idx;
                                Grid.SetRow(intval_control, (int)(prop_group_idx == 0 ? (prop_idx + 1) : prop_idx));
                                Grid.SetColumn(intval_control, 1);
                                expander_grid.Children.Add(intval_control);
                            }
                            break;
                        case e_proptype.RGB:
                            {
                                row_definition.Height = new GridLength(25.0);
                                expander_grid.RowDefinitions.Add(row_definition);
                                Button colorbutton = get_colorbutton(next_colorbutton_idx);
                                float r = 0.0f;
                                float g = 0.0f;
                                float b = 0.0f;
                                float a = 1.0f;
                                // A colour that the controller cannot supply is shown as opaque
                                // black.
                                if (!propview_controller_.prop_value_color(ref r, ref g, ref b, ref a, prop_group_idx, prop_idx)) {
                                    r = g = b = 0.0f;
                                    a = 1.0f;
                                }
                                Color c = new Color();
                                c.R = (byte)((r * 255.0f) + 0.5f);
                                c.G = (byte)((g * 255.0f) + 0.5f);
                                c.B = (byte)((b * 255.0f) + 0.5f);
                                c.A = (byte)((a * 255.0f) + 0.5f);
                                colorbutton.Background = new System.Windows.Media.SolidColorBrush(c);
                                colorbuttonidx2groupidx_[next_colorbutton_idx] = prop_group_idx;
                                colorbuttonidx2propidx_[next_colorbutton_idx] = prop_idx;
                                colorbutton.Tag = next_colorbutton_idx;
                                ++next_colorbutton_idx;
                                Grid.SetRow(colorbutton, (int)(prop_group_idx == 0 ? (prop_idx + 1) : prop_idx));
                                Grid.SetColumn(colorbutton, 1);
                                expander_grid.Children.Add(colorbutton);
                            }
                            break;
                        case e_proptype.FLOAT:
                            {
                                row_definition.Height = new GridLength(48.0);
                                expander_grid.RowDefinitions.Add(row_definition);
                                FloatValControl floatval_control = get_floatval_control(next_floatval_idx);
                                float minval = 0.0f;
                                if (!propview_controller_.prop_float_minval(ref minval, prop_group_idx, prop_idx)) {
                                    minval = 0.0f;
                                }
                                float maxval = 1.0f;
                                if (!propview_controller_.prop_float_maxval(ref maxval, prop_group_idx, prop_idx)) {
                                    maxval = 1.0f;
                                }
                                floatval_control.disable_event_firing();
                                // A 0..1 range, whether supplied or defaulted, puts the control
                                // into normalized mode instead of an explicit range.
                                if (minval == 0.0f && maxval == 1.0f) {
                                    floatval_control.set_normalized(true);
                                }
                                else {
                                    floatval_control.set_range(minval, maxval);
                                }
                                float initial_val = 0.0f;
                                if (!propview_controller_.prop_value_float(ref initial_val, prop_group_idx, prop_idx)) {
                                    initial_val = minval;
                                }
                                floatval_control.set_value(initial_val);
                                floatval_control.enable_event_firing();
                                floatvalidx2groupidx_[next_floatval_idx] = prop_group_idx;
                                floatvalidx2propidx_[next_floatval_idx] = prop_idx;
                                floatval_control.set_valchange_observer_userdata(next_floatval_idx);
                                ++next_floatval_idx;
                                Grid.SetRow(floatval_control, (int)(prop_group_idx == 0 ? (prop_idx + 1) : prop_idx));
                                Grid.SetColumn(floatval_control, 1);
                                expander_grid.Children.Add(floatval_control);
                            }
                            break;
                        case e_proptype.ENUM:
                            {
                                row_definition.Height = new GridLength(25.0);
                                expander_grid.RowDefinitions.Add(row_definition);
                                ComboBox combobox = get_combobox(next_combobox_idx);
                                // Pooled comboboxes keep items from earlier builds, so the list is
                                // cleared and refilled with this property's enum names.
                                combobox.Items.Clear();
                                for (uint enumval_idx = 0, enumval_count = propview_controller_.prop_enum_count(prop_group_idx, prop_idx); enumval_idx < enumval_count; ++enumval_idx) {
                                    string enumval_name = propview_controller_.prop_enum_name(prop_group_idx, prop_idx, enumval_idx);
                                    combobox.Items.Add(enumval_name);
                                }
                                uint sel_idx = 0;
                                if (!propview_controller_.prop_value_enum(ref sel_idx, prop_group_idx, prop_idx)) {
                                    sel_idx = 0;
                                }
                                // A missing selection falls back to the first entry.
                                combobox.SelectedIndex = (int)sel_idx;
                                comboboxidx2groupidx_[next_combobox_idx] = prop_group_idx;
                                comboboxidx2propidx_[next_combobox_idx] = prop_idx;
                                combobox.Tag = next_combobox_idx;
                                ++next_combobox_idx;
                                Grid.SetRow(combobox, (int)(prop_group_idx == 0 ? (prop_idx + 1) : prop_idx));
                                Grid.SetColumn(combobox, 1);
                                expander_grid.Children.Add(combobox);
                            }
                            break;
                        case e_proptype.BOOL:
                            {
                                row_definition.Height = new GridLength(25.0);
                                expander_grid.RowDefinitions.Add(row_definition);
                                CheckBox checkbox = get_checkbox(next_checkbox_idx);
                                // The bool arrives as text, and anything other than exactly
                                // "false" checks the box, so "False" or "0" shows as checked.
                                string value = propview_controller_.prop_value(prop_group_idx, prop_idx);
                                bool cb_checked = (value.Equals("false")) ? false : true;
                                checkbox.IsChecked = cb_checked;
                                checkboxidx2groupidx_[next_checkbox_idx] = prop_group_idx;
                                checkboxidx2propidx_[next_checkbox_idx] = prop_idx;
                                checkbox.Tag = next_checkbox_idx;
                                ++next_checkbox_idx;
                                Grid.SetRow(checkbox, (int)(prop_group_idx == 0 ? (prop_idx + 1) : prop_idx));
                                Grid.SetColumn(checkbox, 1);
                                expander_grid.Children.Add(checkbox);
                            }
                            break;
                        default:
                            // Other types still add a row, with default height, so that in each
                            // group the number of rows keeps pace with the property indices.
                            expander_grid.RowDefinitions.Add(row_definition);
                            break;
                    }
                }
                // Each group's expander is appended in group order after its rows are filled.
                StackPanel stackpanel = (StackPanel)Content;
                stackpanel.Children.Add(expander);
            }
            // Without property groups, the first expander still shows the name row.
            if (((StackPanel)Content).Children.Count == 0)
                ((StackPanel)Content).Children.Add(expander);
            ignore_all_change_events_ = false;
        }


        /// <summary>
        /// Returns the pooled expander at index, first creating as many as needed; for example,
        /// with 2 pooled and index 4, 4 - (2 - 1) = 3 are added, giving indices 2 to 4. New
        /// expanders start collapsed, with a grid of a 125-unit label column and a column taking
        /// the rest of the width.
        /// </summary>
        private Expander get_expander(int index)
        {
            int exp_count = expanders_.Count;
            if (index >= exp_count) {
                int add_count = index - (exp_count - 1);
                for (int add_idx = 0; add_idx < add_count; ++add_idx) {
                    Expander expander = new Expander();
                    expander.Foreground = this.brush_foreground_;
                    expander.IsExpanded = false;
                    Grid propgroup_grid = new Grid();
                    ColumnDefinition col0_defn = new ColumnDefinition();
                    col0_defn.Width = new GridLength(125.0);
                    propgroup_grid.ColumnDefinitions.Add(col0_defn);
                    ColumnDefinition col1_defn = new ColumnDefinition();
                    propgroup_grid.ColumnDefinitions.Add(col1_defn);
                    expander.Content = propgroup_grid;
                    expanders_.Add(expander);
                }
            }
            return expanders_[index];
        }


        private Label get_label(int index)
        {
            int labels_count = labels_.Count;
            if (index >= labels_count) {
                // Same growth rule as get_expander: the pool grows just far enough for index to
                // exist.
                int add_count = index - (labels_count - 1);
                for (int add_idx = 0; add_idx < add_count; ++add_idx) {
                    Label label = new Label();
                    label.Foreground = this.brush_foreground_;
                    labels_.Add(label);
                }
            }
            return labels_[index];
        }


        private Button get_colorbutton(int index)
        {
            int colorbuttons_count = colorbuttons_.Count;
            if (index >= colorbuttons_count) {
                int add_count = index - (colorbuttons_count - 1);
                for (int add_idx = 0; add_idx < add_count; ++add_idx) {
                    Button button = new Button();
                    // The handler and map entries are attached once, at creation, and the map
                    // lists grow in step with the pool, so slot i always has an entry.
                    button.Click += colorbutton_Click;
                    colorbuttons_.Add(button);
                    colorbuttonidx2groupidx_.Add(0);
                    colorbuttonidx2propidx_.Add(0);
                }
            }
            return colorbuttons_[index];
        }


        private FloatValControl get_floatval_control(int index)
        {
            int floatval_controls_count = floatval_controls_.Count;
            if (index >= floatval_controls_count) {
                int add_count = index - (floatval_controls_count - 1);
                for (int add_idx = 0; add_idx < add_count; ++add_idx) {
                    FloatValControl floatval_control = new FloatValControl();
                    // All pooled float editors report to the one shared adapter, and the editor's
                    // user data tells which one spoke.
                    floatval_control.set_valchange_observer(floatval_observer_adapter_);
                    floatval_controls_.Add(floatval_control);
                    floatvalidx2groupidx_.Add(0);
                    floatvalidx2propidx_.Add(0);
                }
            }
            return floatval_controls_[index];
        }


        private ComboBox get_combobox(int index)
        {
            int comboboxes_count = comboboxes_.Count;
            if (index >= comboboxes_count) {
                int add_count = index - (comboboxes_count - 1);
                for (int add_idx = 0; add_idx < add_count; ++add_idx) {
                    ComboBox combobox = new ComboBox();
                    // Hooked once per pooled combobox; the ignore_all_change_events_ flag, not
                    // unhooking, is what mutes it during builds.
                    combobox.SelectionChanged += ComboBox_SelectionChanged;
                    comboboxes_.Add(combobox);
                    comboboxidx2groupidx_.Add(0);
                    comboboxidx2propidx_.Add(0);
                }
            }
            return comboboxes_[index];
        }


        private CheckBox get_checkbox(int index)
        {
            int checkboxes_count = checkboxes_.Count;
            if (index >= checkboxes_count) {
                int add_count = index - (checkboxes_count - 1);
                for (int add_idx = 0; add_idx < add_count; ++add_idx) {
                    CheckBox checkbox = new CheckBox();
                    // Click, not Checked or Unchecked, is handled, so setting IsChecked in
                    // build_ui does not raise an edit.
                    checkbox.Click += checkbox_Click;
                    checkboxes_.Add(checkbox);
                    checkboxidx2groupidx_.Add(0);
                    checkboxidx2propidx_.Add(0);
                }
            }
            return checkboxes_[index];
        }


        private IntValControl get_intval_control(int index)
        {
            int intval_controls_count = intval_controls_.Count;
            if (index >= intval_controls_count) {
                int add_count = index - (intval_controls_count - 1);
                for (int add_idx = 0; add_idx < add_count; ++add_idx) {
                    IntValControl intval_control = new IntValControl();
                    // As with float editors, every pooled int editor shares one adapter and is
                    // told apart by its user data.
                    intval_control.set_valchange_observer(intval_observer_adapter_);
                    intval_controls_.Add(intval_control);
                    intvalidx2groupidx_.Add(0);
                    intvalidx2propidx_.Add(0);
                }
            }
            return intval_controls_[index];
        }


        /// <summary>
        /// Detaches all controls and rows from each pooled expander and removes the expanders from
        /// the panel, while the controls stay in the pools. Detaching is needed before build_ui
        /// re-adds a pooled control, since a WPF element can have only one parent.
        /// </summary>
        private void hide_all()
        {
            int expanders_count = expanders_.Count;
            for (int i = 0; i < expanders_count; ++i) {
                Expander expander = expanders_[i];
                Grid grid = (Grid)expander.Content;
                grid.Children.Clear();
                grid.RowDefinitions.Clear();
            }
            StackPanel stackpanel = (StackPanel)this.Content;
            stackpanel.Children.Clear();
        }


        /// <summary>
        /// Writes the name box text to the node through the controller, then has the main
        /// controller redraw the node view.
        /// </summary>
        private void nameentry_done()
        {
            if (propview_controller_ == null) {
                return;
            }
            string code_entry_name = textbox_name_.Text;
            propview_controller_.set_node_name(code_entry_name);
            main_controller_.redraw_nodeview();
        }


        //////////
        //--------
        // observer adapters

        private class FloatValObserverAdapter : FloatValControl.IValChangeObserver
        {
            /// <summary>
            /// The adapter forwards calls only while target_ is set; it is assigned once in the
            /// constructor.
            /// </summary>
            private PropertiesView target_;

            internal FloatValObserverAdapter(PropertiesView target)
            {
                target_ = target;
            }

            public void value_changed(float value, object user_data)
            {
                if (target_ == null) {
                    return;
                }
                target_.floatval_value_changed(value, user_data);
            }

            public void edit_focussed(object user_data)
            {
                if (target_ == null) {
                    return;
                }
                target_.floatval_edit_focussed(user_data);
            }

            public void edit_blurred(object user_data)
            {
                if (target_ == null) {
                    return;
                }
                target_.floatval_edit_blurred(user_data);
            }
        }

        private class IntValObserverAdapter : IntValControl.IValChangeObserver
        {
            private PropertiesView target_;

            internal IntValObserverAdapter(PropertiesView target)
            {
                target_ = target;
            }

            public void value_changed(int value, object user_data)
            {
                if (target_ == null) {
                    return;
                }
                target_.intval_value_changed(value, user_data);
            }

            public void edit_focussed(object user_data)
            {
                if (target_ == null) {
                    return;
                }
                target_.intval_edit_focussed(user_data);
            }

            public void edit_blurred(object user_data)
            {
                if (target_ == null) {
                    return;
                }
                target_.intval_edit_blurred(user_data);
            }
        }

        //--------
        // observer adapters
        //////////


        private MainController main_controller_ = null;
        private IPropViewController propview_controller_ = null;
        /// <summary>
        /// The name label and text box live outside the pools and are re-added to expander 0 on
        /// every build.
        /// </summary>
        private Label label_name_ = new Label();
        private TextBox textbox_name_ = new TextBox();
        private List<Expander> expanders_ = new List<Expander>();
        private List<Label> labels_ = new List<Label>();
        private List<Button> colorbuttons_ = new List<Button>();
        private List<FloatValControl> floatval_controls_ = new List<FloatValControl>();
        private List<ComboBox> comboboxes_ = new List<ComboBox>();
        private List<CheckBox> checkboxes_ = new List<CheckBox>();
        private List<IntValControl> intval_controls_ = new List<IntValControl>();
        /// <summary>
        /// Paired slot-to-property maps: entry i of each pair holds the group and property index of
        /// editor slot i of that kind. Only the get_* methods grow them.
        /// </summary>
        private List<uint> colorbuttonidx2groupidx_ = new List<uint>();
        private List<uint> colorbuttonidx2propidx_ = new List<uint>();
        private List<uint> floatvalidx2groupidx_ = new List<uint>();
        private List<uint> floatvalidx2propidx_ = new List<uint>();
        private List<uint> comboboxidx2groupidx_ = new List<uint>();
        private List<uint> comboboxidx2propidx_ = new List<uint>();
        private List<uint> checkboxidx2groupidx_ = new List<uint>();
        private List<uint> checkboxidx2propidx_ = new List<uint>();
        private List<uint> intvalidx2groupidx_ = new List<uint>();
        private List<uint> intvalidx2propidx_ = new List<uint>();
        /// <summary>
        /// The numeric editor holding focus, or null; the observer focus callbacks set and clear
        /// it, and key_down uses it.
        /// </summary>
        private FloatValControl floatval_control_focussed_;
        private IntValControl intval_control_focussed_;
        /// <summary>
        /// Checked only by the combobox handler; true only while build_ui loads values.
        /// </summary>
        bool ignore_all_change_events_ = false;
        private System.Windows.Media.Brush brush_foreground_;
        private FloatValObserverAdapter floatval_observer_adapter_;
        private IntValObserverAdapter intval_observer_adapter_;

    }
}
