/*
 * Checks project-level state. It covers adding, activating, renaming and deleting graphs, and how
 * the active index falls back to -1. It checks which changes set the dirty flag and which do not.
 * A saved project is read back into another project and compared item by item: graphs, nodes,
 * parameters, links, selection, the active asset and preview settings. Temporary files come from
 * Jobs.temp_path, which makes a fresh directory on each call.
 */
using System.IO;
using Xunit;

namespace editorwpf.tests
{
    public class ProjectTests
    {
        [Fact]
        public void graphs_are_added_activated_renamed_and_deleted()
        {
            Project project = new Project();
            Assert.False(project.has_active_graph());

            project.add_graph_and_activate();
            Graph second = project.add_graph_and_activate();
            second.set_name("Second");
            Assert.Equal(2u, project.graph_count());
            // add_graph_and_activate appends the graph and makes it active, so the second graph
            // sits at index 1.
            Assert.Equal(1, project.active_graph_idx());
            Assert.Equal("Second", project.graph_at(1).name());

            Assert.True(project.activate_graph(0));
            Assert.Equal(project.graph_at(0).native_ptr(), project.active_graph_nativeptr());
            // Deleting the active graph 0 shifts Second down to index 0 and leaves no graph active
            // (-1).
            project.delete_active_graph();
            Assert.Equal(1u, project.graph_count());
            Assert.Equal("Second", project.graph_at(0).name());
            Assert.Equal(-1, project.active_graph_idx());
            project.delete();
        }

        [Fact]
        public void activation_takes_only_a_new_existing_graph_and_drops_the_active_asset()
        {
            Jobs.project_with_graph(out Project project);
            project.add_graph_and_activate();
            // Graph 1 is already active and index 2 does not exist, so both calls return false.
            Assert.False(project.activate_graph(1));
            Assert.False(project.activate_graph(2));
            Assert.Null(project.graph_at(2));

            Assert.True(project.assets().load_embedded(Jobs.orange_jpg, true, "a"));
            Assert.True(project.activate_graph(0));
            // The asset was active after loading, and switching graphs clears it, leaving index
            // -1.
            Assert.Equal(-1, project.assets().active_asset_idx());

            // Index -1 is accepted and leaves no graph active. The delete then removes nothing and
            // both graphs stay.
            Assert.True(project.activate_graph(-1));
            project.delete_active_graph();
            Assert.Equal(2u, project.graph_count());
            project.delete();
        }

        [Fact]
        public void project_is_dirty_after_a_change_until_saved_or_new()
        {
            Project project = new Project();
            Assert.False(project.dirty());
            // The preview sets its zoom on every redraw.
            project.set_preview_permille(project.preview_permille());
            Assert.False(project.dirty());

            Graph graph = project.add_graph_and_activate();
            Node node = graph.create_node(Jobs.RGB);
            Assert.True(project.dirty());
            project.reset_dirty();

            graph.set_primary_selection(node);
            // A selection change alone leaves the project clean. Parameter edits, node moves and
            // preview options each mark it dirty.
            Assert.False(project.dirty());
            node.set_param_value_color(0, 0, 1.0f, 0.0f, 0.0f, 1.0f);
            Assert.True(project.dirty());
            project.reset_dirty();
            node.set_display_x(node.display_x() + 10);
            Assert.True(project.dirty());
            project.reset_dirty();
            project.set_preview_showalpha(true);
            Assert.True(project.dirty());

            // clear empties the graphs and resets the flag without a save.
            project.clear();
            Assert.False(project.dirty());
            Assert.Equal(0u, project.graph_count());
            project.delete();
        }

        [Fact]
        public void saved_project_opens_with_the_same_content()
        {
            Graph graph = Jobs.project_with_graph(out Project project);
            graph.set_name("Main");
            Node rgb = graph.create_node(Jobs.RGB);
            Node blur = graph.create_node(Jobs.BLUR);
            Node other = graph.create_node(Jobs.RGB);
            rgb.set_name("Orange");
            rgb.set_display_x(120);
            rgb.set_display_h(60);
            rgb.set_param_value_color(0, 0, 1.0f, 0.5f, 0.0f, 1.0f);
            blur.set_param_value("type", "Gaussian");
            blur.toggle_minimized();
            other.set_disabled(true);
            Assert.True(Jobs.connect(blur, rgb));
            graph.set_primary_selection(blur);
            graph.toggle_secondary_selection(other);
            // other is toggled before rgb, so the reloaded first secondary must be other. This
            // checks that the selection order survives the round trip.
            graph.toggle_secondary_selection(rgb);
            project.add_graph_and_activate().set_name("Second");
            Assert.True(project.activate_graph(0));
            // The asset is loaded after graph 0 is activated so that it is still the active asset
            // when saved.
            project.assets().load_embedded(Jobs.orange_jpg, true, "orange");
            project.set_preview_showalpha(true);
            project.set_preview_permille(500);
            string path = Jobs.temp_path("project.xml");
            Assert.True(project.write_xml_to_file(path));

            // file_open reads into the editor's project, whatever it holds.
            Project opened = new Project();
            // The target already holds a graph. The count of 2 after reading shows that the read
            // replaces the content instead of adding to it.
            opened.add_graph_and_activate();
            Assert.True(opened.read_from_file_xml(path));
            Assert.False(opened.dirty());
            Assert.Equal(2u, opened.graph_count());
            Assert.Equal("Second", opened.graph_at(1).name());
            Assert.Equal(0, opened.active_graph_idx());
            Assert.Equal("orange", opened.assets().active_asset().name());
            Assert.True(opened.preview_showalpha());
            Assert.Equal(500u, opened.preview_permille());

            Graph g = opened.active_graph();
            Assert.Equal("Main", g.name());
            Assert.Equal(3u, g.node_count());
            Node orgb = g.node_at(0), oblur = g.node_at(1), oother = g.node_at(2);
            Assert.Equal(("Orange", "RGB", 120, 60), (orgb.name(), orgb.type_name(), orgb.display_x(), orgb.display_h()));
            float r = 0, gr = 0, b = 0, a = 0;
            Assert.True(orgb.param_value_as_color(new RenderCtx(), ref r, ref gr, ref b, ref a, 0, 0));
            Assert.Equal((1.0f, 0.5f, 0.0f), (r, gr, b));
            uint e = 0;
            Assert.True(oblur.param_enum_value(new RenderCtx(), ref e, 0, 0));
            // Gaussian is position 1 of the type enum.
            Assert.Equal(1u, e);
            Assert.True(oblur.minimized());
            Assert.True(oother.is_disabled());
            Assert.Equal(oblur.native_ptr(), g.primary_selection().native_ptr());
            Assert.Equal(oother.native_ptr(), g.first_secondary_selection().native_ptr());
            Assert.Equal(orgb.native_ptr(), oblur.outputnode_for_input_at(0).native_ptr());

            // The output side came back too: deleting the source unlinks the blur.
            g.set_primary_selection(orgb);
            g.delete_selected_nodes();
            // Deleting the reloaded rgb clears oblur's input, which shows the link's output side
            // was rebuilt as well.
            Assert.Null(oblur.outputnode_for_input_at(0));

            string text = Jobs.temp_path("notes.xml");
            File.WriteAllText(text, "no project");
            Assert.False(opened.read_from_file_xml(text));
            File.WriteAllText(text, "<graph name=\"x\"/>");
            // Neither plain text nor a lone graph element is a project, and both reads fail. The
            // asserts after them show the opened project still has its 2 graphs, with the main
            // graph down to 2 nodes after the rgb node was deleted.
            Assert.False(opened.read_from_file_xml(text));
            Assert.Equal(2u, opened.graph_count());
            Assert.Equal(2u, opened.active_graph().node_count());
            project.delete();
            opened.delete();
        }
    }
}
