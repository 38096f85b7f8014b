/*
 * Builds and drives a WPF tree of the open project: a Project root holding Graphs and Assets
 * folders, with one child per graph and per asset. Each item's Tag holds a uint whose top two bits
 * give the item kind and whose low 30 bits give an index. A selection is decoded from that value
 * and sent to the matching main controller method. fill() rebuilds the whole tree and marks the
 * item that matches the controller's current selection. set_view must come before fill, so that
 * the view and its selection handler are in place.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace editorwpf.controllers
{
    class ProjectTreeViewController : ITreeViewController
    {   
        /// <summary>
        /// The top two bits pick the kind: 00 is a graph, 01 an asset, 10 the Graphs folder and 11
        /// the Assets folder. An asset at index 3 is tagged 0x40000003, while a graph at index 3 is
        /// simply 0x00000003.
        /// </summary>
        const uint itemtype_mask = 0xC0000000;
        const uint itemtype_graph = 0x00000000;
        const uint itemtype_graphs = 0x80000000;
        const uint itemtype_asset = 0x40000000;
        const uint itemtype_assets = 0xC0000000;
        /// <summary>
        /// 0xFFFFFFFF also masks to 0xC0000000, the Assets folder kind, so item_selected has to
        /// test for it before the switch.
        /// </summary>
        const uint root_item_data = 0xFFFFFFFF; // dummy data can't have max value       
        
        Brush light_brush_;
        MainController main_controller_;
        TreeView view_;
        /// <summary>
        /// Set while the tree is cleared or built, so selections made by code are not reported back
        /// to the main controller.
        /// </summary>
        bool ignore_selchange_ = false;

        internal ProjectTreeViewController()
        {
            // Light gray, 221 on each channel and fully opaque, shared by the text of every item.
            Color color = new Color();            
            color.R = color.G = color.B = 221;
            color.A = 255;
            light_brush_ = new SolidColorBrush(color);
        }
        internal void set_main_controller(MainController main_controller)
        {
            main_controller_ = main_controller;   
        }

        public void set_view(TreeView view)
        {
            view_ = view;
            view_.SelectedItemChanged += treeview_SelectedItemChanged;
        }
        public void item_selected(uint item_data)
        {
            if (ignore_selchange_)
                return;

            if (item_data == root_item_data)
                main_controller_.projectview_selected_project_node();
            else
            {
                // Clearing the kind bits leaves the index: for 0x40000003, item_data & ~0xC0000000
                // gives asset 3.
                switch (item_data & itemtype_mask)
                {
                    case itemtype_graph:
                        main_controller_.projectview_selected_graph_node((int)(item_data & ~itemtype_mask));
                        break;   
                    case itemtype_asset:
                        main_controller_.projectview_selected_asset_node((int)(item_data & ~itemtype_mask));
                        break;   
                    case itemtype_graphs:
                        main_controller_.projectview_selected_graphs_node();
                        break;                   
                    case itemtype_assets:
                        main_controller_.projectview_selected_assets_node();
                        break;                 
                }
            }
        }
        public string get_tooltip_text(uint param)
        {
            return "";
        }
        public void fill()
        {
            ignore_selchange_ = true;
            view_.Items.Clear();
            ignore_selchange_ = false;

            Project project = main_controller_.project();
            if (project == null)
                return;

            // Stays set until the end of fill, so the selection placed on the new items is not
            // reported back as a user choice.
            ignore_selchange_ = true;
            {
                // Starts at 0, which is also the tag of the first graph. Each case below
                // overwrites it with the tag of the item to select.
                uint selected_item_data = 0;
                MainController.e_projectview_seltype seltype = main_controller_.projectview_seltype();
                switch (seltype)
                {
                    case MainController.e_projectview_seltype.PROJECT:
                        selected_item_data = root_item_data;
                        break;
                    case MainController.e_projectview_seltype.GRAPHS:
                        selected_item_data = itemtype_graphs;
                        break;
                    case MainController.e_projectview_seltype.GRAPH:
                        {
                            // Graph tags have kind bits 00, so the index itself is the tag.
                            uint graph_index = (uint)project.active_graph_idx();
                            selected_item_data = graph_index;
                        }
                        break;
                    case MainController.e_projectview_seltype.ASSETS:
                        selected_item_data = itemtype_assets;
                        break;
                    case MainController.e_projectview_seltype.ASSET:
                        {
                            uint asset_index = (uint)project.assets().active_asset_idx();
                            selected_item_data = itemtype_asset | asset_index;
                        }
                        break;
                }
                TreeViewItem project_item = new TreeViewItem();
                project_item.Header = "Project";
                project_item.Tag = root_item_data;
                project_item.Foreground = light_brush_;
                if (selected_item_data == root_item_data)
                    project_item.IsSelected = true;

                TreeViewItem graphs_item = new TreeViewItem();
                graphs_item.Header = "Graphs";
                graphs_item.Tag = itemtype_graphs;
                graphs_item.Foreground = light_brush_;
                if (selected_item_data == itemtype_graphs)
                    graphs_item.IsSelected = true;
                project_item.Items.Add(graphs_item);

                TreeViewItem assets_item = new TreeViewItem();
                assets_item.Header = "Assets";
                assets_item.Tag = itemtype_assets;
                assets_item.Foreground = light_brush_;
                if (selected_item_data == itemtype_assets)
                    assets_item.IsSelected = true;
                project_item.Items.Add(assets_item);


                // Add a child node for each graph in the project.
                uint graph_count = project.graph_count();
                for (uint graph_index = 0; graph_index < graph_count; ++graph_index)
                {
                    Graph graph = project.graph_at(graph_index);
                    string name = graph.name();
                    TreeViewItem item = new TreeViewItem();
                    // Empty names are shown as <Unnamed>.
                    item.Header = name.Length > 0 ? name : "<Unnamed>";
                    uint item_data = graph_index;
                    item.Tag = item_data;
                    item.Foreground = light_brush_;
                    if (item_data == selected_item_data)
                        item.IsSelected = true;
                    graphs_item.Items.Add(item);
                }

                // Add a child node for each asset in the project.
                Assets assets= project.assets();
                uint asset_count = assets.count();
                for (uint asset_index = 0; asset_index < asset_count; ++asset_index)
                {
                    Asset asset = assets.at(asset_index);
                    string name = asset.name();
                    TreeViewItem item = new TreeViewItem();
                    item.Header = name.Length > 0 ? name : "<Unnamed>";
                    uint item_data = asset_index | itemtype_asset;
                    item.Tag = item_data;
                    item.Foreground = light_brush_;
                    if (item_data == selected_item_data)
                        item.IsSelected = true;
                    assets_item.Items.Add(item);
                }

                graphs_item.IsExpanded = true;
                assets_item.IsExpanded = true;
                project_item.IsExpanded = true;
                view_.Items.Add(project_item);
            }
            ignore_selchange_ = false;
        }
        /// <summary>
        /// Reads the Tag back as the uint stored by fill and hands it to item_selected.
        /// </summary>
        void treeview_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (ignore_selchange_)
                return;

            TreeViewItem item = view_.SelectedItem as TreeViewItem;
            item_selected((uint)item.Tag);
        }
    }
}
