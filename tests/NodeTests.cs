/*
 * Exercises node-level engine calls in a project's graph. It covers which node types are enabled
 * and their categories, and the parameters and connectors a new blur or RGB node carries. It
 * checks how typed and text parameter setters store and read values, and how selection, linking,
 * duplication, pasting and deletion change the graph. Each fact that needs a graph gets one from
 * Jobs.project_with_graph and ends with project.delete(). Links go through Jobs.connect and
 * Jobs.unconnect so they follow the same first-free-input rule.
 */
using System.Collections.Generic;
using System.Text;
using Xunit;

namespace editorwpf.tests
{
    public class NodeTests
    {
        /// <summary>
        /// Reads a parameter as text through param_value, with a fresh RenderCtx each call. The
        /// test fails unless the engine reports the STRING kind. The float out-value is ignored.
        /// </summary>
        static string param_text(Node node, uint group_index, uint param_index)
        {
            string s = "";
            float f = 0.0f;
            Assert.Equal(Node.e_paramvalue_ret.STRING, node.param_value(new RenderCtx(), ref s, ref f, group_index, param_index));
            return s;
        }

        [Fact]
        public void node_type_list_offers_rgb_and_blur_in_their_categories()
        {
            // As the new-node view scans both type ranges with one scratch node.
            Node node = new Node();
            List<uint> enabled = new List<uint>();
            // Walks the generator range and then the operator range in one loop. When t reaches
            // NODETYPE_GEN_LAST the step jumps to NODETYPE_OP_FIRST, so values between the two
            // ranges are never set. The loop ends after NODETYPE_OP_LAST.
            for (uint t = Node.NODETYPE_GEN_FIRST; t <= Node.NODETYPE_OP_LAST; t = t == Node.NODETYPE_GEN_LAST ? Node.NODETYPE_OP_FIRST : t + 1)
            {
                // One scratch node is retyped in place for every candidate instead of making a
                // node per type.
                node.set_type(t);
                if (!node.type_is_disabled())
                    enabled.Add(t);
            }
            // The list must be exactly RGB then BLUR in this order. So every other type in both
            // ranges reports itself disabled, and the generator is found first.
            Assert.Equal(new uint[] { Jobs.RGB, Jobs.BLUR }, enabled);
            node.set_type(Jobs.BLUR);
            // Both types report category 0, the first entry of their own list, generators for RGB
            // and operators for blur.
            Assert.Equal(("Blur", Node.IDB_NEWNODE_OP_BLUR, 0u), (node.type_name(), node.bmpresource_id(), node.category()));
            node.set_type(Jobs.RGB);
            Assert.Equal(("RGB", Node.IDB_NEWNODE_GEN_RGB, 0u), (node.type_name(), node.bmpresource_id(), node.category()));
            // The scratch node was never added to a project, so it is deleted here rather than by
            // a project.
            node.delete();

            StringBuilder description = new StringBuilder(256);
            // The description goes into the builder, limited to its Capacity. The asserts pair
            // argument 1 with the generator list (all_categories_count(true)) and 0 with the
            // operator list, each at category index 0.
            Node.node_all_categories_description(description, description.Capacity, 1, 0);
            Assert.Equal((1u, "Simple", "simple generators"), (Node.all_categories_count(true), Node.all_categories_name(true, 0), description.ToString()));
            // The same builder is reused, and the assert expects only the operator text, so this
            // call replaces what the first call wrote.
            Node.node_all_categories_description(description, description.Capacity, 0, 0);
            Assert.Equal((1u, "Blur", "operators which blur images"), (Node.all_categories_count(false), Node.all_categories_name(false, 0), description.ToString()));
        }

        [Fact]
        public void new_node_joins_the_active_graph_with_its_type_s_parameters_and_connectors()
        {
            Graph graph = Jobs.project_with_graph(out Project project);
            Node blur = graph.create_node(Jobs.BLUR);
            // create_node also adds the node to the graph, so the first node created is
            // node_at(0). Nodes are compared by native_ptr, the engine node's identity, not by
            // wrapper reference.
            Assert.Equal(blur.native_ptr(), graph.node_at(0).native_ptr());

            // Parameters are addressed as (group, index). Group 0 is General and group 1 is Region
            // Of Interest.
            Assert.Equal(2u, blur.formal_param_group_count());
            Assert.Equal(("General", "Region Of Interest"), (blur.formal_param_group_name(0), blur.formal_param_group_name(1)));
            Assert.Equal(new[] { "type", "size", "direction" }, new[] { blur.formal_param_name(0, 0), blur.formal_param_name(0, 1), blur.formal_param_name(0, 2) });
            Assert.Equal(new[] { "Box", "0.03", "both" }, new[] { param_text(blur, 0, 0), param_text(blur, 0, 1), param_text(blur, 0, 2) });
            // The four region parameters default to the full unit rectangle, from 0.0,0.0 to
            // 1.0,1.0.
            Assert.Equal(new[] { "0.0", "0.0", "1.0", "1.0" }, new[] { param_text(blur, 1, 0), param_text(blur, 1, 1), param_text(blur, 1, 2), param_text(blur, 1, 3) });
            Assert.Equal((uint)Node.e_param_type.ENUM, blur.formal_param_type(0, 2));
            Assert.Equal(3u, Node.node_formal_param_enum_count(blur.native_ptr(), 0, 2));
            Assert.Equal(("horizontal", "vertical", "both"), (blur.formal_param_enum_name(0, 2, 0), blur.formal_param_enum_name(0, 2, 1), blur.formal_param_enum_name(0, 2, 2)));
            // Position 2 of the type enum is Bartlett. The duplicate test below relies on that
            // name.
            Assert.Equal("Bartlett", blur.formal_param_enum_name(0, 0, 2));
            Assert.Equal((uint)Node.e_param_type.FLOAT, blur.formal_param_type(1, 3));
            // Size is bounded to [0,1] at both ends.
            Assert.True(blur.formal_param_float_has_minval(0, 1) && blur.formal_param_float_has_maxval(0, 1));
            Assert.Equal((0.0f, 1.0f), (blur.formal_param_float_minval(0, 1), blur.formal_param_float_maxval(0, 1)));

            // Input 0 takes the image stream and inputs up to 7 are scalars for the region.
            // Jobs.connect fills input 0 from an RGB-stream output.
            Assert.Equal(8u, blur.input_count());
            Assert.Equal(("RGB", (uint)Node.e_connection_type.RGBSTREAM), (blur.input_name(0), blur.input_type(0)));
            Assert.Equal(("roi-bottom", (uint)Node.e_connection_type.SCALAR), (blur.input_name(7), blur.input_type(7)));
            Assert.Equal((1u, "RGB", (uint)Node.e_connection_type.RGBSTREAM), (blur.output_count(), blur.output_name(0), blur.output_type(0)));

            Node rgb = graph.create_node(Jobs.RGB);
            // The default colour text has three parts with one decimal each. After a colour is
            // set, the text later reads with four parts and no padding, as in "(1,0.5,0.25,0.75)".
            Assert.Equal(("color", (uint)Node.e_param_type.RGB, "(0.0,0.0,0.0)"), (rgb.formal_param_name(0, 0), rgb.formal_param_type(0, 0), param_text(rgb, 0, 0)));
            // The RGB node's only input is a colour scalar, so a blur's RGB-stream output can
            // never feed it.
            Assert.Equal((1u, "color", (uint)Node.e_connection_type.SCALAR_COLOR_RGB), (rgb.input_count(), rgb.input_name(0), rgb.input_type(0)));
            project.delete();
        }

        [Fact]
        public void parameters_are_edited_as_the_property_view_edits_them()
        {
            Graph graph = Jobs.project_with_graph(out Project project);
            Node blur = graph.create_node(Jobs.BLUR);
            Node rgb = graph.create_node(Jobs.RGB);
            RenderCtx ctx = new RenderCtx();

            // Sets size through the static native call. Both the float read and the text read then
            // show 0.5.
            Node.node_set_param_value_float(blur.native_ptr(), 0, 1, 0.5f);
            float f = 0.0f;
            Assert.True(blur.param_value_as_float(ctx, ref f, 0, 1));
            Assert.Equal(0.5f, f);
            Assert.Equal("0.5", param_text(blur, 0, 1));

            // An enum is set by name, with text taken from the enum list. Position 1 of type is
            // read back as its index.
            blur.set_param_value(blur.formal_param_name(0, 0), blur.formal_param_enum_name(0, 0, 1));
            uint e = 0;
            Assert.True(blur.param_enum_value(ctx, ref e, 0, 0));
            Assert.Equal(1u, e);

            Node.node_set_param_value_color(rgb.native_ptr(), 0, 0, 1.0f, 0.5f, 0.25f, 0.75f);
            float r = 0, g = 0, b = 0, a = 0;
            Assert.True(rgb.param_value_as_color(ctx, ref r, ref g, ref b, ref a, 0, 0));
            Assert.Equal((1.0f, 0.5f, 0.25f, 0.75f), (r, g, b, a));

            // A setter for a parameter of another type changes nothing.
            rgb.set_param_value_float(0, 0, 0.7f);
            // Size is a FLOAT parameter, so the colour and uint setters below leave it alone, just
            // as the float setter leaves the RGB colour alone. The two text reads confirm both
            // values are unchanged.
            blur.set_param_value_color(0, 1, 1.0f, 1.0f, 1.0f, 1.0f);
            blur.set_param_value_uint(0, 1, 7);
            Assert.Equal("(1,0.5,0.25,0.75)", param_text(rgb, 0, 0));
            Assert.Equal("0.5", param_text(blur, 0, 1));
            project.delete();
        }

        [Fact]
        public void stored_text_is_read_by_the_parameter_rules()
        {
            Graph graph = Jobs.project_with_graph(out Project project);
            Node blur = graph.create_node(Jobs.BLUR);
            Node rgb = graph.create_node(Jobs.RGB);
            RenderCtx ctx = new RenderCtx();

            // No parameter at that place: FLOAT 0.0 and empty text.
            string s = "x";
            float f = 1.0f;
            // Blur has only groups 0 and 1, so group 2 is missing. The out-values are overwritten
            // anyway: s from "x" to empty text, f from 1.0 to 0.0.
            Assert.Equal(Node.e_paramvalue_ret.FLOAT, blur.param_value(ctx, ref s, ref f, 2, 0));
            Assert.Equal(("", 0.0f), (s, f));
            Assert.False(blur.param_value_as_float(ctx, ref f, 2, 0));

            // Three colour parts give alpha 1.
            float r = 0, g = 0, b = 0, a = 0;
            // The default colour text has only three parts, and the read fills alpha with 1.
            Assert.True(rgb.param_value_as_color(ctx, ref r, ref g, ref b, ref a, 0, 0));
            Assert.Equal(1.0f, a);
            rgb.set_param_value("color", "red");
            // Text that cannot be parsed as colour parts makes the colour read fail.
            Assert.False(rgb.param_value_as_color(ctx, ref r, ref g, ref b, ref a, 0, 0));

            // A name that is no enum value gives position 0, a text that is no number 0.0.
            uint e = 2;
            blur.set_param_value("type", "Median");
            // The read still succeeds. e starts at 2 so that the 0 written by the fallback is
            // visible.
            Assert.True(blur.param_enum_value(ctx, ref e, 0, 0));
            Assert.Equal(0u, e);
            blur.set_param_value("size", "large");
            // f is reset to 1.0 so the assert proves the fallback wrote 0.0.
            f = 1.0f;
            Assert.True(blur.param_value_as_float(ctx, ref f, 0, 1));
            Assert.Equal(0.0f, f);
            project.delete();
        }

        [Fact]
        public void connecting_and_unconnecting_link_the_selected_nodes()
        {
            Graph graph = Jobs.project_with_graph(out Project project);
            Node rgb = graph.create_node(Jobs.RGB);
            Node blur = graph.create_node(Jobs.BLUR);
            graph.set_primary_selection(blur);
            graph.toggle_secondary_selection(rgb);
            // As in the connect job, the primary selection (blur) is the target and the first
            // secondary (rgb) is the source.
            Node target = graph.primary_selection(), source = graph.first_secondary_selection();

            Assert.True(Jobs.connect(target, source));
            Assert.Equal(rgb.native_ptr(), blur.outputnode_for_input_at(0).native_ptr());
            // Input 0 is now taken and no other free RGB-stream input remains, so a second link
            // fails.
            Assert.False(Jobs.connect(target, source));
            // Reversed, the blur's RGB-stream output matches no input of the RGB node.
            Assert.False(Jobs.connect(source, target));

            // unconnect clears links in both directions on both nodes, whichever node was the
            // source.
            Jobs.unconnect(target, source);
            Assert.Null(blur.outputnode_for_input_at(0));

            // Dragging a link off an input, as the node view does.
            Assert.True(Jobs.connect(target, source));
            // The node view removes the output side and the input side separately. Only the input
            // side is checked afterwards.
            rgb.remove_input_for_output(0, blur);
            blur.set_output_for_input(0, null);
            Assert.Null(blur.outputnode_for_input_at(0));
            project.delete();
        }

        [Fact]
        public void selected_nodes_are_duplicated_pasted_and_deleted_without_their_links()
        {
            Graph graph = Jobs.project_with_graph(out Project project);
            Node rgb = graph.create_node(Jobs.RGB);
            Node blur = graph.create_node(Jobs.BLUR);
            blur.set_param_value("type", "Bartlett");
            Assert.True(Jobs.connect(blur, rgb));
            graph.set_primary_selection(blur);

            // The duplicate copies parameter values but neither the links nor the selection state.
            // The graph grows from 2 to 3 nodes.
            Node duplicate = graph.duplicate_node(blur);
            Assert.Equal(3u, graph.node_count());
            Assert.Equal("Bartlett", param_text(duplicate, 0, 0));
            Assert.False(duplicate.is_primary_selected() || duplicate.is_secondary_selected());
            Assert.Null(duplicate.outputnode_for_input_at(0));

            // The copy-constructed node stands for the clipboard copy. Only the pasted node joins
            // the graph, so the clipboard copy is deleted by hand.
            Node copied = new Node(blur);
            Node pasted = new Node();
            pasted.copy_from_without_connections(copied);
            graph.add_node(pasted);
            copied.delete();
            Assert.Equal(4u, graph.node_count());
            Assert.Equal("Bartlett", param_text(pasted, 0, 0));
            Assert.Null(pasted.outputnode_for_input_at(0));
            // Pasting leaves the original's link in place.
            Assert.Equal(rgb.native_ptr(), blur.outputnode_for_input_at(0).native_ptr());

            graph.set_primary_selection(rgb);
            graph.toggle_secondary_selection(duplicate);
            // Deletes the primary and secondary nodes, rgb and duplicate, taking the count from 4
            // to 2. Blur and pasted keep their order. The primary selection is cleared, and blur's
            // input from the deleted rgb becomes empty.
            graph.delete_selected_nodes();
            Assert.Equal(2u, graph.node_count());
            Assert.Equal((blur.native_ptr(), pasted.native_ptr()), (graph.node_at(0).native_ptr(), graph.node_at(1).native_ptr()));
            Assert.False(graph.has_primary_selection());
            Assert.Null(blur.outputnode_for_input_at(0));
            project.delete();
        }

        [Fact]
        public void selection_follows_the_graph_rules()
        {
            Graph graph = Jobs.project_with_graph(out Project project);
            Node a = graph.create_node(Jobs.RGB), b = graph.create_node(Jobs.RGB), c = graph.create_node(Jobs.RGB);

            graph.set_primary_selection(a);
            // Toggling the primary node as a secondary is ignored.
            graph.toggle_secondary_selection(a);
            Assert.False(graph.has_secondary_selection());
            graph.toggle_secondary_selection(b);
            graph.toggle_secondary_selection(c);
            // Toggling b on and off again leaves c as the only secondary and so the first one.
            graph.toggle_secondary_selection(b);
            Assert.Equal(c.native_ptr(), graph.first_secondary_selection().native_ptr());
            Assert.False(b.is_secondary_selected());

            // Re-selecting the same primary keeps the secondaries. Selecting a different primary
            // clears the old primary and every secondary.
            graph.set_primary_selection(a);
            Assert.True(c.is_secondary_selected());
            graph.set_primary_selection(b);
            Assert.False(a.is_primary_selected() || c.is_secondary_selected() || graph.has_secondary_selection());

            graph.set_primary_selection(null);
            graph.toggle_secondary_selection(c);
            // With no primary selection, this toggle and delete together remove nothing, and all 3
            // nodes remain.
            graph.delete_selected_nodes();
            Assert.Equal(3u, graph.node_count());
            project.delete();
        }
    }
}
