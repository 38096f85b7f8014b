/*
 * Groups every enabled generator and operator node type by category when the control is built, and
 * maps resource numbers to images packed into the application. When the category tree reports a
 * selection, selected_gen_category or selected_op_category fills the list view with one
 * icon-and-name item per type, storing the node type in the item's Tag. Typing in the filter box
 * replaces the tree and list with the matches the main controller returns. Escape or the cancel
 * button clears the text, and cancel_filtering rebuilds the tree through the category tree view
 * controller, so set_category_treeview_controller must be called before either is used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;

namespace editorwpf
{
    /// <summary>
    /// Interaction logic for newnodeview.xaml
    /// </summary>
    public partial class NewnodeView : UserControl, controllers.IKeyboardEventConsumer
    {
        public NewnodeView()
        {
            InitializeComponent();

            // init
            light_brush_ = new SolidColorBrush(new Color { A=255, R=221, G=221, B=221 });

            uint i;
            // One scratch Node is reused for every type: set_type switches it so category() and
            // type_is_disabled() can be queried, and delete() releases it once both loops are
            // done.
            Node node = new Node();

            // prepare gen category maps
            uint cats_count = Node.all_categories_count(true);
            // The outer list is indexed by category number, so one empty list per category must
            // exist before any type is added; category() has to return a value below cats_count.
            // Passing true counts generator categories.
            gencat_map_ = new List<List<uint>>((int)cats_count);
            for (i=0; i<cats_count; i++)
                gencat_map_.Add(new List<uint>());

            // The range is inclusive at both ends. Disabled types are skipped here, so they never
            // appear in any category list and selected_gen_category never shows them.
            for (i=Node.NODETYPE_GEN_FIRST; i<=Node.NODETYPE_GEN_LAST; i++)
            {
                node.set_type(i);
                if (node.type_is_disabled())
                    continue;

                gencat_map_[(int)node.category()].Add(i);
            }

            // Same build for operators; false selects the operator category count, and opcat_map_
            // is indexed by operator category number.
            uint opcats_count = Node.all_categories_count(false);
            opcat_map_ = new List<List<uint>>((int)opcats_count);
            for (i=0; i<opcats_count; i++)
                opcat_map_.Add(new List<uint>());

            for (i=Node.NODETYPE_OP_FIRST; i<=Node.NODETYPE_OP_LAST; i++)
            {
                node.set_type(i);
                if (node.type_is_disabled())
                    continue;

                opcat_map_[(int)node.category()].Add(i);
            }

            node.delete();

			{ // init res2img_map
                // Names are matched to numbers by position: img_names_gen[k] belongs to
                // NODETYPE_GEN_FIRST + k, so inserting or removing an entry shifts every later
                // mapping. The array must hold at least NODETYPE_GEN_LAST - NODETYPE_GEN_FIRST + 1
                // names. Many positions reuse gen_rgb.png.
                string[] img_names_gen = { "gen_rgb.png", "gen_sineplasma.png", "gen_grad.png",
								"gen_circgrad.png", "gen_checkerboard.png", "gen_grid.png", "gen_stairs.png",
								"gen_bricks.png", /* RES_NODETYPE_GEN_BRICK_PHASE1: */ "gen_rgb.png",
                                /*RES_NODETYPE_GEN_BRICK_PHASE2:*/ "gen_rgb.png", "gen_stripes.png", "gen_mandelbrot.png", "gen_julia.png",
                                /*RES_NODETYPE_GEN_NOISE_PHASE1:*/ "gen_rgb.png", "gen_turbulence.png", "gen_fractalsum.png",
                                "gen_marble.png", /* RES_NODETYPE_GEN_MARBLE_PHASE1: */"gen_rgb.png",
                                /*RES_NODETYPE_GEN_MARBLE_PHASE2:*/ "gen_rgb.png", /*RES_NODETYPE_GEN_MARBLE_PHASE3:*/ "gen_rgb.png", "gen_rgb.png", "gen_rgb.png",
                                "gen_rgb.png", "gen_radialsine.png", /*RES_NODETYPE_GEN_BRICK_PHASE3:*/ "gen_rgb.png",
                                "gen_rgb.png", "gen_rgb.png", "gen_woodrings.png", "gen_rgb.png", "gen_rgb.png", "gen_rgb.png",
                                "gen_rgb.png", "gen_text.png", "gen_noise.png", "gen_rgb.png", "gen_rgb.png" };
                // Same positional rule for operators: img_names_op[k] belongs to NODETYPE_OP_FIRST
                // + k, and the array must cover the whole inclusive operator range.
                string[] img_names_op = { /*RES_NODETYPE_OP_ADD_PHASE1: */ "gen_rgb.png", "op_alphablend.png", "gen_rgb.png",
                                "op_imgconstop.png", "op_invert.png", "op_blur.png", /*RES_NODETYPE_BRICK_PHASE1:*/ "gen_rgb.png",
                                 "gen_rgb.png", "op_mapdistort.png", "op_saturate.png", "op_edgedetect.png", /*RES_NODETYPE_BRICK_PHAE2:*/ "gen_rgb.png",
                                "op_dilation.png", "op_erosion.png", "op_biaschannel.png", "op_gammachannel.png", "op_gainchannel.png",
                                "op_flip.png", "op_translate.png", "op_rotate.png", "op_scale.png", "op_affinetransform.png", 
                                /*RES_NODETYPE_NOISE_PHASE1: */"gen_rgb.png", "gen_rgb.png", "op_pixelize.png", "op_luminance.png", 
                                /*RES_NODETYPE_MARBLE_PHASE1:*/ "gen_rgb.png", /*RES_NODETYPE_MARBLE_PHASE2:*/ "gen_rgb.png", /*RES_NODETYPE_MARBLE_PHASE3:*/ "gen_rgb.png", /*RES_NODETYPE_MARBLE_PHASE4:*/"gen_rgb.png",
                                /*RES_NODETYPE_MARBLE_PHASE5:*/ "gen_rgb.png", /*RES_NODETYPE_MARBLE_PHASE6*/ "gen_rgb.png", /*RES_NODETYPE_MARBLE_PHASE7*/ "gen_rgb.png", /*RES_NODETYPE_MARBLE_PHASE8*/ "gen_rgb.png", "gen_rgb.png",
                                "op_reflect.png", "op_colorreduce.png", /*RES_NODETYPE_VORONOI_PHASE1: */ "gen_rgb.png", /*RES_NODETYPE_VORONOI_PHASE2: */ "gen_rgb.png",
                                "op_distort.png", /*RES_NODETYPE_RGBBLENDS_PHASE1: */ "gen_rgb.png", /*RES_NODETYPE_RGBBLENDS_PHASE2: */ "gen_rgb.png", /*RES_NODETYPE_RGBBLENDS_PHASE3: */ "gen_rgb.png",
                                "gen_rgb.png", "gen_rgb.png", "gen_rgb.png", "gen_rgb.png", "gen_rgb.png", "gen_rgb.png", "gen_rgb.png", "gen_rgb.png",
                                 "gen_rgb.png", "gen_rgb.png", "gen_rgb.png", 
                                "op_channelcurves.png", "op_channelcorrection.png", "op_thresholdmask.png", "op_greytrigfunc.png", "op_channeldemux.png", 
                                "op_channelmux.png", "op_lighting.png", "op_greyconstop.png", "op_biasgrey.png", "op_gammagrey.png", "op_gaingrey.png", "op_greycurve.png",
                                "op_greycorrection.png", "gen_rgb.png", "gen_rgb.png", /*RES_NODETYPE_IMGCONSTOP_PHASE2: */ "gen_rgb.png", "op_varblur.png", "op_luminance.png",
                                "op_channeltrigfunc.png", "op_selblur.png", "op_selvarblur.png", "op_highpass.png", /*RES_NODETYPE_VARBLUR_PHASE2: */ "gen_rgb.png",
                                "op_brightness.png", /*RES_NODETYPE_BRIGHTNESS_PHASE2: */ "gen_rgb.png", "op_greyinvert.png", /*RES_NODETYPE_GREYINVERT_PHASE2: */ "gen_rgb.png",
                                /*RES_NODETYPE_OP_DISTORT_PHASE2b: */ "gen_rgb.png", /*RES_NODETYPE_OP_DISTORT_PHASE2c: */ "gen_rgb.png", "gen_rgb.png", "gen_rgb.png",
                                "gen_rgb.png", "gen_rgb.png", "gen_rgb.png", "gen_rgb.png", "gen_rgb.png", "gen_rgb.png",
                                "gen_rgb.png" };
                uint gen_first = Node.NODETYPE_GEN_FIRST;
                uint gen_last = Node.NODETYPE_GEN_LAST;
                uint op_first = Node.NODETYPE_OP_FIRST;
                uint op_last = Node.NODETYPE_OP_LAST;
                string pack_uri_prefix = @"pack://application:,,,/nodetypeimgs/"; // shared PRE string
                // One builder is reused for every URI and cleared at the start of each iteration.
                StringBuilder sb = new StringBuilder();
                resid2img_map_ = new List<KeyValuePair<uint, BitmapImage>>();

                // Keys are added in ascending order, generator range first and then operator
                // range. The keys are the node type numbers themselves, which resid2img later
                // compares with bmpresource_id values.
                for (uint resid=gen_first; resid<=gen_last; resid++)
                {
                    sb.Clear();
                    sb.Append(pack_uri_prefix);
                    sb.Append(img_names_gen[resid - gen_first]);
                    resid2img_map_.Add(new KeyValuePair<uint, BitmapImage>(resid, new BitmapImage(new Uri(sb.ToString()))));
                }

                for (uint resid=op_first; resid<=op_last; resid++)
                {
                    sb.Clear();
                    sb.Append(pack_uri_prefix);
                    sb.Append(img_names_op[resid - op_first]);
                    resid2img_map_.Add(new KeyValuePair<uint, BitmapImage>(resid, new BitmapImage(new Uri(sb.ToString()))));
                }
            }
        }

        // internal

        internal void set_main_controller(controllers.MainController main_controller) {
            main_controller_ = main_controller;
        }
        internal void set_category_treeview_controller(controllers.CategoryTreeViewController category_treeview_controller) {
            category_treeview_controller_ = category_treeview_controller;
        }

        /// <summary>
        /// Switches the tree, list, filter box and cancel button on or off together.
        /// </summary>
        internal void endisable(bool enable) {
            treeview.IsEnabled = enable;
            listview.IsEnabled = enable;
            textbox_filter.IsEnabled = enable;
            button_cancel_filter.IsEnabled = enable;
        }

        /// <summary>
        /// cat indexes gencat_map_ directly, so a value at or above the generator category count
        /// throws. Each item takes its text from type_name, its icon from bmpresource_id, and its
        /// Tag from the type number.
        /// </summary>
        internal void selected_gen_category(uint cat) {
            clear_list();

            Node node = new Node();
            List<uint> etypes = gencat_map_[(int)cat];
            foreach(uint t in etypes) {
                node.set_type(t);
                string text = node.type_name();
                add_list_item(text, node.bmpresource_id(), t);
            }
            node.delete();

            // The list is enabled even when the category holds no enabled types, leaving it empty
            // but enabled.
            listview.IsEnabled = true;
        }

        /// <summary>
        /// Same as selected_gen_category but reads opcat_map_, so cat is an operator category
        /// number.
        /// </summary>
        internal void selected_op_category(uint cat) {
            clear_list();

            Node node = new Node();
            List<uint> etypes = opcat_map_[(int)cat];
            foreach(uint t in etypes) {
                node.set_type(t);
                string text = node.type_name();
                add_list_item(text, node.bmpresource_id(), t);
            }
            node.delete();

            listview.IsEnabled = true;
        }

        /// <summary>
        /// A dummy category empties the list and disables it, so no type can be picked until a real
        /// category is chosen.
        /// </summary>
        internal void selected_dummy_category() {
            clear_list();
            listview.IsEnabled = false;
        }

        // controllers.IKeyboardEventConsumer

        public bool key_down(controllers.KeyboardEvent evt) {
            // Escape clears the filter text while ignore_textbox_change_ is set, so TextChanged
            // does nothing. cancel_filtering then restores the tree exactly once. Returning true
            // reports the key as consumed, and any other key returns false.
            if (evt.key_ == Key.Escape) {
                this.Focus();
                ignore_textbox_change_ = true;
                textbox_filter.Text = "";
                ignore_textbox_change_ = false;
                cancel_filtering();
                return true;
            }
            return false;
        }

        // event handlers

        private void textbox_filter_GotFocus(object sender, RoutedEventArgs e) {
        	// The filter handlers do nothing until set_main_controller has been called.
        	if (main_controller_ == null) {
        		return;
        	}
            main_controller_.set_focus_filter(this);
        }

        private void textbox_filter_TextChanged(object sender, TextChangedEventArgs e) {
        	if (main_controller_ == null) {
        		return;
        	}
            // Set only while key_down or the cancel button empty the box themselves, so that
            // clearing does not cancel filtering a second time.
            if (ignore_textbox_change_)
                return;

            string filter = textbox_filter.Text;
            // An empty filter acts like cancelling: the tree is refilled and the list emptied.
            if (filter.Length == 0)
            {
                cancel_filtering();
                return;
            }

            // clear and disable current list, fill in filtered names
            treeview.Items.Clear();
            treeview.IsEnabled = false;
            clear_list();
            listview.IsEnabled = false;

            // Results are listed in the order the main controller returns them, each with its own
            // name, icon number and type.
            List<controllers.MainController.FilterNodes_NodeInfo> filtered_nodes = main_controller_.filtered_node_types(filter);
            foreach(controllers.MainController.FilterNodes_NodeInfo nfo in filtered_nodes)
                add_list_item(nfo.name, nfo.bmpresource_id, nfo.type);

            listview.IsEnabled = true;
        }

        private void textbox_filter_LostFocus(object sender, RoutedEventArgs e) {
        	if (main_controller_ == null) {
        		return;
        	}
            main_controller_.reset_focus_filter();
        }

        /// <summary>
        /// Same clearing sequence as the Escape key, but without moving focus.
        /// </summary>
        private void button_cancel_filter_Click(object sender, RoutedEventArgs e) {
            ignore_textbox_change_ = true;
            textbox_filter.Text = "";
            ignore_textbox_change_ = false;
            cancel_filtering();
        }

        // helpers

        private void clear_list() {
            listview.Items.Clear();
        }
        /// <summary>
        /// param is the node type and is kept in Tag for the consumer of a selected item.
        /// </summary>
        private void add_list_item(string text, uint icon_resid, uint param) {
            // Each item is a vertical stack with the icon above the centered name, both drawn in
            // light_brush_.
            Label label = new Label();

            label.Content = text;
            label.Foreground = light_brush_;
            label.HorizontalAlignment = HorizontalAlignment.Center;

            StackPanel sp = new StackPanel();
            sp.Orientation = Orientation.Vertical;

            // add icon if any
            BitmapImage bitmap = resid2img(icon_resid);
            // resid2img returns null for numbers missing from the map; such items show the name
            // only.
            if (bitmap != null)
            {
                Image image = new Image();
                image.Source = bitmap;
                image.HorizontalAlignment = HorizontalAlignment.Center;
                sp.Children.Add(image);
            }

            sp.Children.Add(label);

            ListViewItem lvitem = new ListViewItem();
            lvitem.Content = sp;
            lvitem.Tag = param;

            listview.Items.Add(lvitem);
        }
        /// <summary>
        /// Leaves the tree enabled and refilled and the list empty and disabled until a category is
        /// selected again.
        /// </summary>
        private void cancel_filtering() {
            treeview.IsEnabled = true;
            category_treeview_controller_.fill();
            clear_list();
            listview.IsEnabled = false;
        }
        /// <summary>
        /// Linear scan over every generator and operator entry; the first matching key wins, and
        /// null means there is no image for that number.
        /// </summary>
        private BitmapImage resid2img(uint resid) {
            int cnt = resid2img_map_.Count;
            for (int i=0; i<cnt; i++)
            {
                KeyValuePair<uint, BitmapImage> pair = resid2img_map_[i];
                if (pair.Key == resid)
                    return resid2img_map_[i].Value;
            }
            return null;
        }

        // data

        private controllers.MainController main_controller_;
        private controllers.CategoryTreeViewController category_treeview_controller_;

        /// <summary>
        /// gencat_map_[category] holds that category's enabled generator types in ascending order;
        /// opcat_map_ does the same for operator types.
        /// </summary>
        private List<List<uint>> gencat_map_;
        private List<List<uint>> opcat_map_;
        private bool ignore_textbox_change_;

        private Brush light_brush_;

        // images
        private List<System.Collections.Generic.KeyValuePair<uint, BitmapImage> > resid2img_map_;

    }
}
