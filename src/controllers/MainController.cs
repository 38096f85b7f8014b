/*
 * Connects the native project with the WPF views. Each command from the project tree, menus, node
 * view or property view changes the Project or its active Graph. It then calls refresh_views or
 * refresh_node_views, which enable or disable commands and redraw the properties, preview and node
 * view. seltype_ records which kind of project tree item is selected and decides which project
 * commands apply. The node view reads nodes through node_count and node_at, and both go through
 * sync_nodes. The set_* view methods must run before initialize, which uses those views, and
 * cleanup releases the native objects this class owns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace editorwpf.controllers
{
    /// <summary>
    /// Owns the project and connects it with every view. The constructor creates no engine object,
    /// because it runs before Engine.init(); initialize() does that.
    /// </summary>
    class MainController
    {
        /// <summary>
        /// Kind of project tree item that is selected; refresh_views uses it to choose which
        /// project commands are enabled.
        /// </summary>
        internal enum e_projectview_seltype { PROJECT, GRAPHS, GRAPH, ASSETS, ASSET }

        /// <summary>
        /// Same order as Node.e_displaypos_align, so a value casts straight to it.
        /// </summary>
        internal enum e_align_nodes { LEFT, RIGHT, TOP, BOTTOM }

        /// <summary>
        /// One row of the new-node list that filtered_node_types builds: display name, bitmap
        /// resource id and the node type number to create.
        /// </summary>
        internal class FilterNodes_NodeInfo
        {
            internal string name;
            internal uint bmpresource_id;
            internal uint type;
        }

        /// <summary>
        /// Last day this test version runs.
        /// </summary>
        const int testtime_expire_year = 2012;
        /// <summary>
        /// Read only through testtime_expired and help_about.
        /// </summary>
        const int testtime_expire_month = 3;
        const int testtime_expire_day = 31;

        /// <summary>
        /// Smallest display size a newly created node gets, in node view units.
        /// </summary>
        const int node_min_width = 100;
        const int node_min_height = 50;
        /// <summary>
        /// Gap used when placing new, duplicated and pasted nodes.
        /// </summary>
        const int node_place_offset = 20;

        KeyboardEventSource kbevt_source_ = new KeyboardEventSource();

        /// <summary>
        /// These views stay null until the matching set_* method runs, and initialize dereferences
        /// them.
        /// </summary>
        NodeView node_view_;
        TreeView project_view_;
        MainWindow main_window_;
        PreView pre_view_;
        PropertiesView properties_view_;
        NewnodeView newnode_view_;

        ProjectTreeViewController projecttree_controller_;
        CategoryTreeViewController categorytree_controller_;
        NodePropViewController nodeprop_controller_;

        /// <summary>
        /// Owned here; created in initialize and deleted in cleanup.
        /// </summary>
        Project project_;
        /// <summary>
        /// Empty means the project has never been saved or opened, so file_save falls back to
        /// file_saveas.
        /// </summary>
        string filepath_ = "";
        e_projectview_seltype seltype_ = e_projectview_seltype.PROJECT;
        /// <summary>
        /// Kept outside every graph until it is pasted as a copy.
        /// </summary>
        Node copied_node_;

        /// <summary>
        /// One wrapper per node of the active graph, because the node view keeps state on the
        /// wrappers and compares them by reference.
        /// </summary>
        List<Node> nodes_ = new List<Node>();
        /// <summary>
        /// Native pointer of the graph whose wrappers are in nodes_; IntPtr.Zero forces the next
        /// sync_nodes to rebuild the list.
        /// </summary>
        IntPtr nodes_graph_ = IntPtr.Zero;

        internal void set_node_view(NodeView node_view) { node_view_ = node_view; }
        internal void set_project_view(TreeView project_view) { project_view_ = project_view; }
        internal void set_main_window(MainWindow main_window) { main_window_ = main_window; }
        internal void set_pre_view(PreView pre_view) { pre_view_ = pre_view; }
        internal void set_properties_view(PropertiesView properties_view) { properties_view_ = properties_view; }
        internal void set_newnode_view(NewnodeView newnode_view) { newnode_view_ = newnode_view; }

        /// <summary>
        /// Order matters: each controller gets its views before fill runs, and sync_preview_view
        /// copies the project's preview settings into the preview before refresh_views renders
        /// anything.
        /// </summary>
        internal void initialize()
        {
            project_ = new Project();

            projecttree_controller_ = new ProjectTreeViewController();
            projecttree_controller_.set_main_controller(this);
            projecttree_controller_.set_view(project_view_);

            categorytree_controller_ = new CategoryTreeViewController();
            categorytree_controller_.set_main_controller(this);
            categorytree_controller_.set_newnodeview(newnode_view_);
            categorytree_controller_.set_view(newnode_view_.treeview);
            categorytree_controller_.set_listview(newnode_view_.listview);
            newnode_view_.set_category_treeview_controller(categorytree_controller_);
            categorytree_controller_.fill();

            nodeprop_controller_ = new NodePropViewController();
            nodeprop_controller_.set_main_controller(this);
            properties_view_.set_propview_controller(nodeprop_controller_);

            kbevt_source_.set_default_consumer(node_view_);

            sync_preview_view();
            refresh_views(true);
        }

        /// <summary>
        /// Deletes the native objects this controller owns and drops the wrappers, so nothing
        /// refers to the deleted project afterwards.
        /// </summary>
        internal void cleanup()
        {
            if (copied_node_ != null)
            {
                copied_node_.delete();
                copied_node_ = null;
            }
            if (project_ != null)
            {
                project_.delete();
                project_ = null;
            }
            nodes_.Clear();
            nodes_graph_ = IntPtr.Zero;
        }

        internal Project project()
        {
            return project_;
        }

        /// <summary>
        /// The three ref values are always filled, even when the result is false. The result is
        /// true only for days strictly after the last allowed day, so the last day itself still
        /// runs.
        /// </summary>
        internal bool testtime_expired(ref int expire_y, ref int expire_m, ref int expire_d)
        {
            expire_y = testtime_expire_year;
            expire_m = testtime_expire_month;
            expire_d = testtime_expire_day;
            return DateTime.Today > new DateTime(expire_y, expire_m, expire_d);
        }

        internal void help_about()
        {
            main_window_.show_about_dlg(testtime_expire_year, testtime_expire_month, testtime_expire_day);
        }

        // keyboard

        internal void register_consumer(KeyboardEvent evt, IKeyboardEventConsumer consumer)
        {
            kbevt_source_.register_consumer(evt, consumer);
        }

        internal void set_focus_filter(IKeyboardEventConsumer consumer)
        {
            kbevt_source_.set_focus_filter(consumer);
        }

        internal void reset_focus_filter()
        {
            kbevt_source_.reset_focus_filter();
        }

        internal bool invoke_kbevt_consumer(KeyboardEvent evt)
        {
            return kbevt_source_.invoke_kbevt_consumer(evt);
        }

        // project view

        internal e_projectview_seltype projectview_seltype()
        {
            return seltype_;
        }

        /// <summary>
        /// Selecting a tree item passes false to refresh_views, because the tree's items have not
        /// changed and refilling it is not needed.
        /// </summary>
        internal void projectview_selected_project_node()
        {
            seltype_ = e_projectview_seltype.PROJECT;
            refresh_views(false);
        }

        internal void projectview_selected_graphs_node()
        {
            seltype_ = e_projectview_seltype.GRAPHS;
            refresh_views(false);
        }

        /// <summary>
        /// The graph is activated before refresh_views, so the node view, properties and preview
        /// all show the newly selected graph.
        /// </summary>
        internal void projectview_selected_graph_node(int graph_index)
        {
            project_.activate_graph(graph_index);
            seltype_ = e_projectview_seltype.GRAPH;
            refresh_views(false);
        }

        internal void projectview_selected_assets_node()
        {
            seltype_ = e_projectview_seltype.ASSETS;
            refresh_views(false);
        }

        internal void projectview_selected_asset_node(int asset_index)
        {
            project_.assets().activate_asset(asset_index);
            seltype_ = e_projectview_seltype.ASSET;
            refresh_views(false);
        }

        /// <summary>
        /// Passes true because the tree gains an item and must be refilled.
        /// </summary>
        internal void projectview_clicked_newgraph()
        {
            project_.add_graph_and_activate();
            seltype_ = e_projectview_seltype.GRAPH;
            refresh_views(true);
        }

        /// <summary>
        /// On cancel or a failed load nothing changes and the selection stays as it was.
        /// </summary>
        internal void projectview_clicked_newasset()
        {
            AddAssetDlg dlg = new AddAssetDlg();
            dlg.set_title("New Asset");
            dlg.Owner = main_window_;
            if (dlg.ShowDialog() != true)
                return;

            string filepath = dlg.entered_filepath();
            // The asset name is the file name without its extension; for example, stone.png
            // becomes "stone". The true argument activates the new asset, which matches selecting
            // it as ASSET below.
            if (!project_.assets().load_embedded(filepath, true, Path.GetFileNameWithoutExtension(filepath)))
            {
                main_window_.show_messagebox("Could not load the image \"" + filepath + "\".", "New Asset");
                return;
            }
            seltype_ = e_projectview_seltype.ASSET;
            refresh_views(true);
        }

        /// <summary>
        /// Works only while a graph or an asset item is selected; the same name dialog serves both,
        /// and the title and current name come from whichever one is set.
        /// </summary>
        internal void projectview_clicked_properties()
        {
            Graph graph = seltype_ == e_projectview_seltype.GRAPH ? project_.active_graph() : null;
            Asset asset = seltype_ == e_projectview_seltype.ASSET ? project_.assets().active_asset() : null;
            if (graph == null && asset == null)
                return;

            EnterTextDlg dlg = new EnterTextDlg();
            dlg.set_title(graph != null ? "Graph Properties" : "Asset Properties");
            dlg.set_text("Name:");
            dlg.set_entered_text(graph != null ? graph.name() : asset.name());
            dlg.Owner = main_window_;
            if (dlg.ShowDialog() != true)
                return;

            if (graph != null)
                graph.set_name(dlg.entered_text());
            else
                asset.set_name(dlg.entered_text());
            refresh_views(true);
        }

        /// <summary>
        /// After a delete the selection moves to the parent category item; any other selection type
        /// does nothing and skips the refresh.
        /// </summary>
        internal void projectview_clicked_delete()
        {
            if (seltype_ == e_projectview_seltype.GRAPH)
            {
                project_.delete_active_graph();
                seltype_ = e_projectview_seltype.GRAPHS;
            }
            else if (seltype_ == e_projectview_seltype.ASSET)
            {
                project_.assets().delete_active();
                seltype_ = e_projectview_seltype.ASSETS;
            }
            else
                return;
            refresh_views(true);
        }

        // file menu

        internal void file_new()
        {
            // Clearing resets the dirty flag and the file path so a fresh project is neither
            // modified nor tied to a file.
            project_.clear();
            filepath_ = "";
            seltype_ = e_projectview_seltype.PROJECT;
            project_.reset_dirty();
            // Forces sync_nodes to rebuild, so wrappers of the cleared graphs are never reused for
            // new ones.
            nodes_graph_ = IntPtr.Zero;
            sync_preview_view();
            refresh_views(true);
        }

        internal void file_open(string filepath)
        {
            // On failure the return happens before filepath_ and seltype_ change.
            if (!project_.read_from_file_xml(filepath))
            {
                main_window_.show_messagebox("Could not open the project file \"" + filepath + "\".", "Open");
                return;
            }
            filepath_ = filepath;
            project_.reset_dirty();
            // Selects the graph item when the loaded project has an active graph, so its nodes
            // show at once.
            seltype_ = project_.has_active_graph() ? e_projectview_seltype.GRAPH : e_projectview_seltype.PROJECT;
            // A loaded graph could have the same native pointer and node count as the old one, so
            // the cache is reset explicitly.
            nodes_graph_ = IntPtr.Zero;
            sync_preview_view();
            refresh_views(true);
        }

        internal void file_save()
        {
            if (filepath_.Length == 0)
            {
                file_saveas();
                return;
            }
            write_project(filepath_);
        }

        internal void file_saveas()
        {
            string filepath = filepath_;
            // The dialog starts at the current path. filepath_ changes only after a successful
            // write, so a failed save keeps the old target.
            if (!main_window_.show_savefile_dialog(ref filepath, "xml", "Project files (*.xml)|*.xml"))
                return;
            if (write_project(filepath))
                filepath_ = filepath;
        }

        internal void file_previewimage2clipboard()
        {
            Node node = primary_selected_node();
            if (node == null)
            {
                main_window_.show_messagebox("No node is selected.", "Preview Image to Clipboard");
                return;
            }
            // Puts the same preview-size bitmap that the preview pane shows on the clipboard.
            Clipboard.SetImage(render_preview_bitmap(node));
        }

        internal void file_savepreviewimage()
        {
            Node node = primary_selected_node();
            if (node == null)
            {
                main_window_.show_messagebox("No node is selected.", "Save Preview Image");
                return;
            }
            string filepath = "";
            if (!main_window_.show_savefile_dialog(ref filepath, "png", "PNG files (*.png)|*.png"))
                return;

            // Unlike the preview, this renders at the full project size with for_preview false, so
            // no preview supersampling applies.
            ImageBufferFloat4 imgbuf = render_node(node, project_.width(), project_.height(), false);
            // The engine writes an error text into this buffer; an empty buffer after the call
            // means the PNG was written.
            StringBuilder err = new StringBuilder(1024);
            Engine.engine_saveimage_png(err, err.Capacity, filepath, imgbuf.native_ptr(), project_.preview_showalpha() ? 1 : 0);
            if (err.Length != 0)
                main_window_.show_messagebox(err.ToString(), "Save Preview Image");
            imgbuf.delete();
        }

        // preview

        internal void redraw_preview()
        {
            // The preview image is hidden when the preview is switched off or no node is selected,
            // so a stale image never stays visible.
            Node node = primary_selected_node();
            if (!pre_view_.show_preview() || node == null)
            {
                pre_view_.hide_preview_image();
                return;
            }
            pre_view_.set_preview_image(render_preview_bitmap(node));
            pre_view_.show_preview_image();
        }

        internal void preview_showalpha_changed(bool show_alpha)
        {
            project_.set_preview_showalpha(show_alpha);
            redraw_preview();
        }

        internal void preview_supersampling_changed(bool supersampling)
        {
            project_.set_preview_supersampling(supersampling);
            redraw_preview();
        }

        // node view

        internal bool project_has_active_graph()
        {
            return project_.has_active_graph();
        }

        /// <summary>
        /// Both accessors sync first, so the index the node view uses always refers to the current
        /// active graph.
        /// </summary>
        internal uint node_count()
        {
            sync_nodes();
            return (uint)nodes_.Count;
        }

        internal Node node_at(uint index)
        {
            sync_nodes();
            return nodes_[(int)index];
        }

        /// <summary>
        /// Returns the cached wrapper rather than the Graph's own Node object, so reference
        /// comparisons in the node view match the wrappers from node_at. Because cached_node calls
        /// sync_nodes, nodes_ is current after any successful call.
        /// </summary>
        internal Node primary_selected_node()
        {
            if (!project_has_active_graph())
                return null;
            Node selection = project_.active_graph().primary_selection();
            return selection == null ? null : cached_node(selection.native_ptr());
        }

        internal IntPtr primary_selected_node_nativeptr()
        {
            Node node = primary_selected_node();
            return node == null ? IntPtr.Zero : node.native_ptr();
        }

        internal bool has_primary_selection()
        {
            return primary_selected_node() != null;
        }

        /// <summary>
        /// A null node clears both the primary and the secondary selection; primary true replaces
        /// the primary, and otherwise the node's secondary selection is toggled.
        /// </summary>
        internal void nodeview_selected_node(Node node, bool primary)
        {
            if (!project_has_active_graph())
                return;
            Graph graph = project_.active_graph();
            if (node == null)
            {
                graph.set_primary_selection(null);
                graph.clear_secondary_selections();
            }
            else if (primary)
                graph.set_primary_selection(node);
            else
                graph.toggle_secondary_selection(node);
            refresh_node_views();
        }

        /// <summary>
        /// One scratch Node is switched through every type and deleted at the end. The name match
        /// ignores case, and an empty filter matches every enabled type because IndexOf returns 0
        /// for an empty string.
        /// </summary>
        internal List<FilterNodes_NodeInfo> filtered_node_types(string filter)
        {
            List<FilterNodes_NodeInfo> result = new List<FilterNodes_NodeInfo>();
            Node node = new Node();
            for (uint type = Node.NODETYPE_GEN_FIRST; type <= Node.NODETYPE_OP_LAST;
                 type = (type == Node.NODETYPE_GEN_LAST) ? Node.NODETYPE_OP_FIRST : type + 1)
            {
                node.set_type(type);
                if (node.type_is_disabled())
                    continue;
                string name = node.type_name();
                if (name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                result.Add(new FilterNodes_NodeInfo { name = name, bmpresource_id = node.bmpresource_id(), type = type });
            }
            node.delete();
            return result;
        }

        /// <summary>
        /// add is false from both callers, so it has no effect.
        /// </summary>
        internal void newnode_clicked(uint node_type, bool add)
        {
            if (!project_has_active_graph())
            {
                main_window_.show_messagebox("No active graph.", "New Node");
                return;
            }
            // Right of every node there is, so that new nodes don't cover each other.
            int x = node_place_offset;
            sync_nodes();
            foreach (Node other in nodes_)
                x = Math.Max(x, other.display_x() + other.display_w() + node_place_offset);

            Graph graph = project_.active_graph();
            Node node = graph.create_node(node_type);
            if (node == null)
                return;
            node.set_display_x(x);
            node.set_display_y(node_place_offset);
            // Keeps the engine's default size when it is larger, and otherwise raises it to the
            // minimum, e.g. width 80 becomes 100.
            node.set_display_w(Math.Max(node.display_w(), node_min_width));
            node.set_display_h(Math.Max(node.display_h(), node_min_height));
            graph.set_primary_selection(node);
            refresh_node_views();
        }

        /// <summary>
        /// The primary selection is the target and the first secondary selection is the source. The
        /// source's first output is linked to the first unconnected input of the target with the
        /// same type. Both sides of the link are set, and errortext explains why nothing was
        /// connected.
        /// </summary>
        internal void connect_nodes(ref string errortext)
        {
            Node target = null, source = null;
            if (!selected_pair(ref errortext, ref target, ref source))
                return;

            // A source with no outputs uses NONE as its type, so only inputs of that type can
            // match.
            uint source_type = source.output_count() > 0 ? source.output_type(0) : (uint)Node.e_connection_type.NONE;
            for (uint i = 0; i < target.input_count(); i++)
            {
                if (target.outputnode_for_input_at(i) == null && target.input_type(i) == source_type)
                {
                    target.set_output_for_input(i, source);
                    source.add_input_for_output(0, target);
                    refresh_node_views();
                    return;
                }
            }
            errortext = "No free input of a matching type.";
        }

        /// <summary>
        /// Removes links in both directions between the two selected nodes, whichever of them was
        /// the source.
        /// </summary>
        internal void unconnect_nodes(ref string errortext)
        {
            Node primary = null, secondary = null;
            if (!selected_pair(ref errortext, ref primary, ref secondary))
                return;

            primary.remove_all_outputs_for_input(secondary);
            secondary.remove_all_inputs_for_output(primary);
            secondary.remove_all_outputs_for_input(primary);
            primary.remove_all_inputs_for_output(secondary);
            refresh_node_views();
        }

        /// <summary>
        /// The copy is placed one offset down and right of the original and becomes the new primary
        /// selection.
        /// </summary>
        internal void duplicate_selected_node(ref string errortext, bool add)
        {
            Node primary = selected_node(ref errortext);
            if (primary == null)
                return;

            Graph graph = project_.active_graph();
            Node node = graph.duplicate_node(primary);
            if (node == null)
                return;
            place_offset(node, primary);
            graph.set_primary_selection(node);
            refresh_node_views();
        }

        internal void copy_selected_node(ref string errortext)
        {
            Node primary = selected_node(ref errortext);
            if (primary == null)
                return;

            // Only one copied node exists at a time; the previous copy is deleted before it is
            // replaced.
            if (copied_node_ != null)
                copied_node_.delete();
            // The copy lives outside every graph, so deleting or changing the original afterwards
            // does not affect what is pasted.
            copied_node_ = new Node(primary);
            refresh_node_views();
        }

        internal void paste_node(ref string errortext, bool add)
        {
            if (copied_node_ == null)
            {
                errortext = "Nothing to paste.";
                return;
            }
            if (!project_has_active_graph())
            {
                errortext = "No active graph.";
                return;
            }

            Graph graph = project_.active_graph();
            // A fresh node is built from the stored copy on each paste, so the same copy can be
            // pasted many times. Its connections are left out because they would refer to nodes of
            // another graph or state.
            Node node = new Node();
            node.copy_from_without_connections(copied_node_);
            // Offsets from the copied position; e.g. a node copied at (100, 40) is pasted at (120,
            // 60).
            place_offset(node, node);
            graph.add_node(node);
            graph.set_primary_selection(node);
            refresh_node_views();
        }

        internal void delete_selected_nodes(ref string errortext)
        {
            if (selected_node(ref errortext) == null)
                return;

            project_.active_graph().delete_selected_nodes();
            refresh_node_views();
        }

        internal void toggle_disabled_selected_node(ref string errortext)
        {
            Node primary = selected_node(ref errortext);
            if (primary == null)
                return;

            primary.set_disabled(!primary.is_disabled());
            refresh_node_views();
        }

        internal void toggle_minimized_selected_nodes(ref string errortext)
        {
            if (selected_node(ref errortext) == null)
                return;

            // nodes_ is current here because selected_node went through primary_selected_node and
            // sync_nodes. Every primary or secondary selected node is toggled on its own, so mixed
            // states stay mixed.
            foreach (Node node in nodes_)
            {
                if (node.is_primary_selected() || node.is_secondary_selected())
                    node.toggle_minimized();
            }
            refresh_node_views();
        }

        /// <summary>
        /// Every secondary selected node is moved to line up with the primary along the chosen
        /// edge; the enum value casts directly to Node's alignment enum.
        /// </summary>
        internal void nodeview_align_nodes_clicked(e_align_nodes dir)
        {
            Node primary = primary_selected_node();
            if (primary == null)
                return;

            foreach (Node node in nodes_)
            {
                if (!node.is_secondary_selected())
                    continue;
                node.align_with((Node.e_displaypos_align)dir, primary);
                node.set_display_x(node.display_x());
                node.set_display_y(node.display_y());
            }
            refresh_node_views();
        }

        internal void redraw_nodeview()
        {
            node_view_.redraw_nodeviewcontrol();
        }

        /// <summary>
        /// The r, g and b values are changed only when the dialog is confirmed; on cancel they keep
        /// the caller's colour.
        /// </summary>
        internal bool show_colorsel_dlg(ref float r, ref float g, ref float b)
        {
            ColorSelDlg dlg = new ColorSelDlg();
            dlg.Owner = main_window_;
            dlg.ChosenColor = new Color32f(r, g, b);
            if (dlg.ShowDialog() != true)
                return false;
            r = dlg.ChosenColor.R;
            g = dlg.ChosenColor.G;
            b = dlg.ChosenColor.B;
            return true;
        }

        /// <summary>
        /// The property view never triggers curve editing, so there is nothing to open.
        /// </summary>
        internal void prop_curveedit_triggered(uint group_index, uint prop_index)
        {
        }

        // helpers

        private bool write_project(string filepath)
        {
            // The dirty flag is cleared only after a successful write, so a failed save leaves the
            // project marked as changed.
            if (!project_.write_xml_to_file(filepath))
            {
                main_window_.show_messagebox("Could not save the project file \"" + filepath + "\".", "Save");
                return false;
            }
            project_.reset_dirty();
            return true;
        }

        /// <summary>
        /// Copies the project's stored preview settings into the preview pane after a project is
        /// created or loaded.
        /// </summary>
        private void sync_preview_view()
        {
            pre_view_.set_show_alpha(project_.preview_showalpha());
            pre_view_.set_supersampling(project_.preview_supersampling());
            pre_view_.set_preview_permille(project_.preview_permille());
        }

        /// <summary>
        /// Renders the node at the preview size, which is kept in the project.
        /// </summary>
        private BitmapSource render_preview_bitmap(Node node)
        {
            // The pane's current scale is stored in the project, so it is saved with the file.
            uint permille = pre_view_.preview_permille();
            project_.set_preview_permille(permille);
            // Example: a width of 256 at 500 permille gives 128; at 3 permille, 768 / 1000 is 0,
            // and Math.Max raises it to 1 so the bitmap is never empty.
            uint width = Math.Max(1, project_.width() * permille / 1000);
            uint height = Math.Max(1, project_.height() * permille / 1000);
            ImageBufferFloat4 imgbuf = render_node(node, width, height, true);

            bool with_alpha = project_.preview_showalpha();
            // Four bytes per pixel, since each row is converted to 8-bit B, G, R and a fourth
            // byte; the row buffer is reused and copied into place at y * stride.
            int stride = (int)width * 4;
            byte[] pixels = new byte[stride * height];
            byte[] line = new byte[stride];
            for (uint y = 0; y < height; y++)
            {
                if (with_alpha)
                    Engine.engine_convertline_b8g8r8x8_withalpha(line, imgbuf.native_ptr(), y);
                else
                    Engine.engine_convertline_b8g8r8x8(line, imgbuf.native_ptr(), y);
                Array.Copy(line, 0, pixels, y * stride, stride);
            }
            imgbuf.delete();
            // The fourth byte is shown as alpha only when alpha display is on; otherwise Bgr32
            // ignores it.
            return BitmapSource.Create((int)width, (int)height, 96, 96,
                with_alpha ? PixelFormats.Bgra32 : PixelFormats.Bgr32, null, pixels, stride);
        }

        /// <summary>
        /// The caller deletes the returned buffer.
        /// </summary>
        private ImageBufferFloat4 render_node(Node node, uint width, uint height, bool for_preview)
        {
            // The pool and render context are deleted here once rendering ends, but the target
            // buffer is returned, so the caller must delete it.
            ImageBufferFloat4 imgbuf = new ImageBufferFloat4(width, height);
            RenderBufferPool pool = new RenderBufferPool(width, height, 1);
            RenderCtx ctx = new RenderCtx();
            ctx.set_project(project_);
            ctx.set_target_buf(imgbuf);
            ctx.set_pool(pool);
            ctx.set_for_preview(for_preview);
            // Supersampling applies only to preview renders and only when the preview pane has it
            // switched on.
            ctx.set_preview_supersampling(for_preview && pre_view_.supersampling());
            node.render(ctx);
            ctx.delete();
            pool.delete();
            return imgbuf;
        }

        /// <summary>
        /// Keeps the wrappers in nodes_ when the active graph and its node count are unchanged, so
        /// the node view keeps its state and reference identity. Otherwise it rebuilds the list
        /// from the graph, which is empty when no graph is active.
        /// </summary>
        private void sync_nodes()
        {
            IntPtr graph_ptr = project_.active_graph_nativeptr();
            Graph graph = graph_ptr == IntPtr.Zero ? null : new Graph(graph_ptr);
            uint count = graph == null ? 0 : graph.node_count();
            if (graph_ptr == nodes_graph_ && count == nodes_.Count)
                return;

            nodes_.Clear();
            nodes_graph_ = graph_ptr;
            for (uint i = 0; i < count; i++)
                nodes_.Add(graph.node_at(i));
        }

        /// <summary>
        /// Returns the wrapper in nodes_ with the same native pointer, or null when none has it.
        /// </summary>
        private Node cached_node(IntPtr ptr)
        {
            sync_nodes();
            return nodes_.Find(node => node.native_ptr() == ptr);
        }

        /// <summary>
        /// The primary selection, or null with the reason in errortext.
        /// </summary>
        private Node selected_node(ref string errortext)
        {
            if (!project_has_active_graph())
            {
                errortext = "No active graph.";
                return null;
            }
            Node primary = primary_selected_node();
            if (primary == null)
                errortext = "No node selected.";
            return primary;
        }

        /// <summary>
        /// Both outputs come from nodes_ through the same lookup, so they are the wrappers the node
        /// view holds. The secondary is the graph's first secondary selection. errortext names
        /// whichever part of the pair is missing.
        /// </summary>
        private bool selected_pair(ref string errortext, ref Node primary, ref Node secondary)
        {
            primary = selected_node(ref errortext);
            if (primary == null)
                return false;
            Node first_secondary = project_.active_graph().first_secondary_selection();
            secondary = first_secondary == null ? null : cached_node(first_secondary.native_ptr());
            if (secondary == null)
                errortext = "No second node selected.";
            return secondary != null;
        }

        private void place_offset(Node node, Node from)
        {
            node.set_display_x(from.display_x() + node_place_offset);
            node.set_display_y(from.display_y() + node_place_offset);
        }

        /// <summary>
        /// The project commands follow seltype_. A new graph is allowed with the project, graphs or
        /// a graph selected, and a new asset with the project, assets or an asset selected.
        /// Properties and delete need a single graph or asset. The node views are refreshed
        /// afterwards in every case.
        /// </summary>
        private void refresh_views(bool fill_projectview)
        {
            if (fill_projectview)
                projecttree_controller_.fill();

            bool graph_sel = seltype_ == e_projectview_seltype.GRAPH;
            bool asset_sel = seltype_ == e_projectview_seltype.ASSET;
            main_window_.endisable_newgraph_command(seltype_ == e_projectview_seltype.PROJECT || seltype_ == e_projectview_seltype.GRAPHS || graph_sel);
            main_window_.endisable_newasset_command(seltype_ == e_projectview_seltype.PROJECT || seltype_ == e_projectview_seltype.ASSETS || asset_sel);
            main_window_.endisable_properties_command(graph_sel || asset_sel);
            main_window_.endisable_delete_command(graph_sel || asset_sel);
            refresh_node_views();
        }

        /// <summary>
        /// Pair commands need a primary and a secondary selection, single-node commands need only a
        /// primary, and paste needs a stored copy and an active graph. The properties, preview and
        /// node view are then redrawn in that order.
        /// </summary>
        private void refresh_node_views()
        {
            bool has_graph = project_has_active_graph();
            Graph active_graph = has_graph ? project_.active_graph() : null;
            bool primary = has_graph && active_graph.has_primary_selection();
            bool pair = primary && active_graph.has_secondary_selection();
            node_view_.endisable_align_commands(pair);
            node_view_.endisable_connectnodes_command(pair);
            node_view_.endisable_unconnectnodes_command(pair);
            node_view_.endisable_duplicatenode_command(primary);
            node_view_.endisable_copynode_command(primary);
            node_view_.endisable_deletenodes_command(primary);
            node_view_.endisable_toggledisable_command(primary);
            node_view_.endisable_toggleminimized_command(primary);
            node_view_.endisable_pastenode_command(copied_node_ != null && has_graph);

            properties_view_.refresh();
            redraw_preview();
            redraw_nodeview();
        }
    }
}
