/*
 * Builds a tree with a "New node" root holding "Generators" and "Operators" branches of category
 * names read from Node, and turns tree selections into calls on the newnode view. Each item's Tag
 * is a uint: uint.MaxValue for the three headings, the bare index for a generator category, and
 * the index with the top bit set for an operator category. item_selected decodes that Tag, and a
 * list view double-click hands its Tag to the main controller. set_view and the other setters must
 * run before fill or any selection, since the stored references are used without null checks.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace editorwpf.controllers
{
    class CategoryTreeViewController : ITreeViewController
    {
        /// <summary>
        /// Its top bit is also set, so item_selected and get_tooltip_text test for it before
        /// looking at itemtype_mask.
        /// </summary>
        const uint aux_item_data = uint.MaxValue;   // Item with this data is NOT newnode-able

        /// <summary>
        /// Operator category indexes are stored with this bit set, so a generator index must stay
        /// below it to be read as a generator.
        /// </summary>
        const uint itemtype_mask = 0x80000000;
        const uint itemtype_generator = 0;          // Item data is a typeid (generators_all[] index)
        const uint itemtype_operator = 0x80000000;  // Item data is an operators_all[] index with itemtype_operator mask set

        // View to update selection
        // NOTE: we do NOT set it from the very MainController ctor!!!
        TreeView treeview_;
        ListView listview_;

        // What to notify when double-clicked or Ctrl+Additive shuffle keys pressed
        NewnodeView newnode_view_;

        // To notify about double-clicks in the listview
        MainController main_controller_;

        bool ignore_treeview_selchange_;
        bool ignore_listview_selchange_;

        // We paint treeitem text in this brush manually
        System.Windows.Media.Brush light_brush_;

        // Ctor
        internal CategoryTreeViewController()
        {
            // Opaque light grey, given to every item that fill creates as its text colour.
            light_brush_ = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 221, 221, 221));
        }

        // Main controller
        internal void set_main_controller(MainController main_controller)
        {
            this.main_controller_ = main_controller;
        }

        // Newnode view
        internal void set_newnodeview(NewnodeView newnode_view)
        {
            this.newnode_view_ = newnode_view;
        }

        internal void set_listview(ListView listview)
        {
            this.listview_ = listview;

            // Hook event
            listview_.SelectionChanged += listview_SelectionChanged;
            // Double-clicking a list view item passes its Tag to the main controller, so every
            // list item's Tag must be a boxed uint.
            listview_.MouseDoubleClick += listview_MouseDoubleClick;
        }

        /**
         * ITreeViewController impl
        */
        public void set_view(TreeView view)
        {
            this.treeview_ = view;

            // Hook event
            treeview_.SelectedItemChanged += treeview_SelectedItemChanged;
        }

        public void item_selected(uint item_data)
        {
            // Checked first because uint.MaxValue has the top bit set and would otherwise be read
            // as operator category 0x7FFFFFFF.
            if (item_data == aux_item_data)
            {
                // User clicked "New node" or "Generators" or "Operators"
                newnode_view_.selected_dummy_category();
            }
            else
            {
                // Example: operator category 3 is stored as 0x80000003, and masking off the top
                // bit passes 3 to selected_op_category.
                if ((item_data & itemtype_mask) != 0)
                {
                    // Operator
                    newnode_view_.selected_op_category(item_data & ~itemtype_mask);
                }
                else
                {
                    // Generator
                    newnode_view_.selected_gen_category(item_data);
                }
            }
        }

        public string get_tooltip_text(uint item_data)
        {
            if (item_data == aux_item_data) return "";

            // The top bit picks the generator or operator set, and the rest is the category index
            // within that set.
            bool is_gen = (item_data & itemtype_mask) == 0;
            var category_id = item_data & ~itemtype_mask;
            // Indexes past the category count of that set get an empty tooltip rather than a
            // description lookup.
            if (category_id >= Node.node_all_categories_count((int)(is_gen ? Builder.EnumGeneratorOperator.BUILDER_GENERATOR : Builder.EnumGeneratorOperator.BUILDER_OPERATOR))) return "";

            var text = new System.Text.StringBuilder(256);
            // The builder is filled up to its 256-character capacity, which is passed as the
            // buffer size.
            Node.node_all_categories_description(text, text.Capacity, (int)(is_gen ? Builder.EnumGeneratorOperator.BUILDER_GENERATOR : Builder.EnumGeneratorOperator.BUILDER_OPERATOR),
                category_id);

            return text.ToString();
        }

        public void fill()
        {
            // Clearing the items can raise SelectedItemChanged, and the flag keeps that from
            // calling item_selected while the tree is emptied.
            ignore_treeview_selchange_ = true;

            // Clear all
            treeview_.Items.Clear();

            ignore_treeview_selchange_ = false;

            // "New node" item
            var item_newnode = new TreeViewItem();
            item_newnode.Header = "New node";
            item_newnode.Tag = aux_item_data;
            item_newnode.Foreground = light_brush_;

            // "Generators" item
            var item_newgen = new TreeViewItem();
            item_newgen.Header = "Generators";
            item_newgen.Tag = aux_item_data;
            item_newgen.Foreground = light_brush_;
            // Generators and Operators sit as children of New node, and each category item goes
            // under one of them.
            item_newnode.Items.Add(item_newgen);

            // "Operators" item
            var item_newop = new TreeViewItem();
            item_newop.Header = "Operators";
            item_newop.Tag = aux_item_data;
            item_newop.Foreground = light_brush_;
            item_newnode.Items.Add(item_newop);

            // Fill gens
            uint gen_categories = Node.node_all_categories_count((int)Builder.EnumGeneratorOperator.BUILDER_GENERATOR);
            // One buffer serves every name lookup in both loops, and it is cleared after each copy
            // so the next call starts empty.
            var item_name = new System.Text.StringBuilder(256);

            for (uint i = 0; i < gen_categories; ++i)
            {
                Node.node_all_categories_name(item_name, item_name.Capacity, (int)Builder.EnumGeneratorOperator.BUILDER_GENERATOR, i);
                var str_item_name = item_name.ToString();
                item_name.Clear();

                var item = new TreeViewItem();
                item.Header = str_item_name;
                item.Tag = i;
                item.Foreground = light_brush_;

                item_newgen.Items.Add(item);
            }

            // Fill operators
            uint op_categories = Node.node_all_categories_count((int)Builder.EnumGeneratorOperator.BUILDER_OPERATOR);

            for (uint i = 0; i < op_categories; ++i)
            {
                Node.node_all_categories_name(item_name, item_name.Capacity, (int)Builder.EnumGeneratorOperator.BUILDER_OPERATOR, i);
                var str_item_name = item_name.ToString();
                item_name.Clear();

                var item = new TreeViewItem();
                item.Header = str_item_name;
                // Operator tags carry the mask, so index 2 is stored as 0x80000002 and
                // item_selected routes it to the operator branch.
                item.Tag = i | itemtype_mask;
                item.Foreground = light_brush_;

                item_newop.Items.Add(item);
            }

            // Expand tree
            item_newgen.IsExpanded = true;
            item_newop.IsExpanded = true;
            item_newnode.IsExpanded = true;

            // Add top item
            treeview_.Items.Add(item_newnode);
        }

        private void listview_item_selected(uint item_data)
        {
        }

        /**
         * Show gens/ops on left panel
        */
        private void treeview_SelectedItemChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<System.Object> e)
        {
            if (ignore_treeview_selchange_) return;

            var item = treeview_.SelectedItem as TreeViewItem;
            if (item == null) return;

            item_selected( (uint)item.Tag );
        }

        /**
         * Listview selection changed
        */
        private void listview_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ignore_listview_selchange_) return;

            var item = listview_.SelectedItem as ListViewItem;
            if (item == null) return;

            listview_item_selected((uint)item.Tag);
        }

        /**
         * Insert/replace
        */
        private void listview_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ignore_listview_selchange_) return;

            var item = listview_.SelectedItem as ListViewItem;
            if (item == null) return;

            // The selected item's Tag is passed with the add flag false.
            main_controller_.newnode_clicked((uint)item.Tag,   /*add*/false);
        }
    }
}
