/*
 * Renders a node graph editing surface and turns left-button gestures on it into moves, resizes
 * and link edits on Node objects. OnRender reads the nodes from main_controller_ on every pass and
 * draws boxes, typed connector markers and Bezier links. While a link drag is active it also draws
 * a rubber-band curve to pt_mouse_pos_. A press runs hittest_nodes_and_invoke_controller, which
 * also reports the selection to the controller, then sets capture_mode_ and the per-mode fields
 * and captures the mouse; mouse moves update node geometry through handle_capture_drawing; losing
 * capture, from a button release or any other cause, commits the gesture and returns to NONE.
 * cancel_capture_mode and abort_capture_mode end a gesture early by setting
 * capture_mode_cancelled_ before releasing capture, so the commit is skipped. A timed message
 * popup sits across the top of the control.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.ComponentModel;

using editorwpf.controllers;

namespace editorwpf
{
    /// <summary>
    /// Interaction logic for NodeViewControl.xaml
    /// </summary>
    public partial class NodeViewControl : UserControl
    {
        /// <summary>
        /// Only the popup and its timer are wired here. main_controller_ and nodeview_ stay null
        /// until set_controller and set_nodeview are called, and rendering and mouse handling both
        /// dereference them.
        /// </summary>
        public NodeViewControl()
        {
            InitializeComponent();

            // With this control as PlacementTarget, the PlacementRectangle that show_msg_popup
            // sets is measured in this control's coordinates.
            msgpopup.PlacementTarget = this;

            popup_timer_.Tick += new EventHandler(popuptimer_Tick);
            // Five seconds is the least time a message stays up before hide_msg_popup is allowed
            // to close it.
            popup_timer_.Interval = new TimeSpan(0, 0, 5);
        }

        /// <summary>
        /// Call this before the control first renders outside design mode. draw_nodes and the hit
        /// test read node_count and node_at from this controller with no null check.
        /// </summary>
        internal void set_controller(MainController main_controller)
        {
            main_controller_ = main_controller;
        }

        /// <summary>
        /// Needed before the first left-button press, which calls popup_list_cancelled on it
        /// outside design mode.
        /// </summary>
        internal void set_nodeview(NodeView nodeview)
        {
            nodeview_ = nodeview;
        }

        /// <summary>
        /// Ends an active gesture without committing it. For move and size modes it returns the
        /// primary selected node to the geometry saved on press in rect_node_orig_. Connector modes
        /// leave the links untouched. Setting capture_mode_cancelled_ before ReleaseMouseCapture
        /// makes OnLostMouseCapture skip its commit, clear the flag and reset the mode to NONE.
        /// With no gesture active it returns at once and leaves the flag alone, so no stale flag is
        /// left to swallow a later commit.
        /// </summary>
        internal void cancel_capture_mode()
        {
            switch (capture_mode_)
            {
                case e_capture_mode.NONE:
                    return;

                case e_capture_mode.MOVE:
                case e_capture_mode.SIZE_HORZ_LEFT:
                case e_capture_mode.SIZE_HORZ_RIGHT:
                case e_capture_mode.SIZE_VERT_TOP:
                case e_capture_mode.SIZE_VERT_BOTTOM:
                case e_capture_mode.SIZE_DIAG_LEFTTOP:
                case e_capture_mode.SIZE_DIAG_LEFTBOTTOM:
                case e_capture_mode.SIZE_DIAG_RIGHTTOP:
                case e_capture_mode.SIZE_DIAG_RIGHTBOTTOM:
                    {
                        // The node restored is the controller's primary selected node, which the
                        // press selected through the hit test. rect_node_orig_ holds its position
                        // and size as they were at press time.
                        Node primary_selected_node = main_controller_.primary_selected_node();
                        if (primary_selected_node != null)
                        {
                            Point point = rect_node_orig_.Location;
                            primary_selected_node.set_display_x((int)point.X);
                            primary_selected_node.set_display_y((int)point.Y);
                            primary_selected_node.set_display_w((int)rect_node_orig_.Width);
                            primary_selected_node.set_display_h((int)rect_node_orig_.Height);

                            // The dragging flag affects only the draw style. Clearing it returns
                            // the node to its selection or normal colors.
                            primary_selected_node.set_is_dragging(false);
                        }
                    }
                    break;

                case e_capture_mode.OUTPUT_CONNECTOR:
                    break;

                case e_capture_mode.INPUT_CONNECTOR:
                    break;
            }

            capture_mode_cancelled_ = true;
            this.ReleaseMouseCapture();
        }

        /// <summary>
        /// Shows msg across the top tenth of the control, as wide as the control, and restarts the
        /// expiry cycle. Example: for a control of 800 by 600, the placement rectangle is 800 by 60
        /// at the control's origin.
        /// </summary>
        internal void show_msg_popup(string msg, string title)
        {
            msgpopup_textblock.Text = msg;

            Rect placement_rect;

            placement_rect = new Rect();
            placement_rect.Location = new Point(0, 0);
            placement_rect.Width = this.RenderSize.Width;
            placement_rect.Height = this.RenderSize.Height / 10;

            msgpopup.PlacementRectangle = placement_rect;
            msgpopup.Width = this.RenderSize.Width;
            msgpopup.IsOpen = true;
            // Reset here so that mouse activity in the first five seconds after each message
            // cannot close it; only popuptimer_Tick sets it again.
            popup_timer_expired_ = false;
            popup_visible_ = true;

            popup_timer_.Start();
        }

        /// <summary>
        /// Called from every mouse press, move and release. It closes the popup only after the
        /// timer has expired, so a message stays up at least five seconds and then until the next
        /// mouse event.
        /// </summary>
        internal void hide_msg_popup()
        {
            if (popup_visible_ && popup_timer_expired_)
            {
                msgpopup.IsOpen = false;
                popup_visible_ = false;
            }
        }

        /// <summary>
        /// Stopping the timer here makes it fire once per show_msg_popup call.
        /// </summary>
        private void popuptimer_Tick(object sender, EventArgs e)
        {
            popup_timer_expired_ = true;
            popup_timer_.Stop();
        }

        /// <summary>
        /// Redraws the whole surface each time InvalidateVisual is called: the background first,
        /// then every node with its markers and links, then the rubber-band link last so it sits on
        /// top. Design-time rendering stops after the base call, so the designer never touches
        /// main_controller_.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);

            if (DesignerProperties.GetIsInDesignMode(this))
                return;

            // Brushes, pens and the typeface are built lazily on the first real render.
            // pen_handle_white_ is the first field create_render_resources assigns, so its null
            // state tells whether the set exists yet.
            if (pen_handle_white_ == null)
                create_render_resources();

            Rect rect = new Rect(
                0, 0, RenderSize.Width, RenderSize.Height);

            dc.DrawRectangle(
                brush_background_, null, rect);

            // draw nodes

            draw_nodes(dc);

            // OnMouseMove keeps pt_mouse_pos_ current, so the temporary curve ends at the pointer.
            if (capture_mode_ == e_capture_mode.OUTPUT_CONNECTOR ||
                capture_mode_ == e_capture_mode.INPUT_CONNECTOR)
                draw_temporary_conncurve(dc, pt_mouse_pos_);
        }

        /// <summary>
        /// Draws nodes in controller index order, so a later node paints over an earlier one where
        /// they overlap. rect, pen and brush are reused across iterations and are reassigned for
        /// each node.
        /// </summary>
        private void draw_nodes(DrawingContext dc)
        {
            Rect rect;
            rect = new Rect();

            Point origin;
            origin = new Point(0, 0);

            Pen pen = null;
            Brush brush = null;
            
            uint node_count = main_controller_.node_count();
            for (uint node_index = 0; node_index < node_count; node_index++)
            {
                Node node = main_controller_.node_at(node_index);

                bool minimized = node.minimized();

                int x = node.display_x();
                int y = node.display_y();
                int w = node.display_w();
                int h = node.display_h();

                Point pt = new Point(x, y);
                rect.Location = pt;
                rect.Width = w;
                // A minimized node keeps its stored height but is drawn
                // LAYOUT_NODE_MINIMIZED_HEIGHT tall. The hit test uses the same rule, so clicks
                // match what is drawn.
                rect.Height = (minimized == false) ? h : LAYOUT_NODE_MINIMIZED_HEIGHT;

                // Style priority is dragging, then disabled, then primary selected, then secondary
                // selected, then normal. A node being dragged shows the dragging colors even when
                // it is also disabled or selected.
                if (node.is_dragging())
                {
                    pen = pen_dragging_;
                    brush = brush_dragging_;
                }
                else if (node.is_disabled())
                {
                    pen = pen_disabled_;
                    brush = brush_disabled_;
                }
                else if (node.is_primary_selected())
                {
                    pen = pen_selected_;
                    brush = brush_selected_;
                }
                else if (node.is_secondary_selected())
                {
                    pen = pen_selected_secondary_;
                    brush = brush_selected_secondary_;
                }
                else
                {
                    pen = pen_primary_;
                    brush = brush_primary_;
                }

                draw_node_box(dc, rect, node, pen, brush);

                // Minimized nodes show no connector markers, but their links are still drawn;
                // draw_connections attaches them to the node's corner or right edge.
                if (minimized == false)
                {
                    draw_output_conn_markers(dc, node, false, origin, brush);
                    draw_input_conn_markers(dc, node, false, origin, brush);
                }
                // Each node draws the links into its own inputs, so every link into an input is
                // drawn once, in its target node's pass.
                draw_connections(dc, node, origin);
            }
        }

        /// <summary>
        /// Strokes the outline with pen over the full height in rect, then fills only the top
        /// LAYOUT_NODE_HDRH (20) units with brush as a header and writes "name:type_name" in the
        /// background color on that header. rect is a struct copy, so shrinking its height does not
        /// affect the caller.
        /// </summary>
        private void draw_node_box(DrawingContext dc, Rect rect, Node node, Pen pen, Brush brush)
        {
            dc.DrawRectangle(null, pen, rect);

            rect.Height = LAYOUT_NODE_HDRH;
            dc.DrawRectangle(brush, null, rect);

            string string_name = node.name();
            string_name = string_name + ":";
            string_name = string_name + node.type_name();

            // The label uses invariant culture and the system small-caption size. typeface_ exists
            // by now because OnRender creates the render resources before it draws any node.
            FormattedText text = new FormattedText(string_name, System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, typeface_, SystemFonts.SmallCaptionFontSize, brush_background_);

            dc.DrawText(text, rect.Location);
        }

        /// <summary>
        /// Draws one 8 by 8 marker per input on the node's left edge and writes the input name
        /// beside it in the marker's color. The marker color follows the input's connection type;
        /// NONE uses the node's own style brush, passed in as std_brush. A nonzero pt_offset shifts
        /// every marker by that amount.
        /// </summary>
        private void draw_input_conn_markers(DrawingContext dc, Node node, bool group_internalnode, Point pt_offset,
            Brush std_brush)
        {
            Rect rect;
            rect = new Rect();

            Brush brush = null;
            uint input_count = node.input_count();
            for (uint input_index = 0; input_index < input_count; input_index++)
            {
                string string_name = node.input_name(input_index);
                // When the type value matches no case, brush keeps the previous input's color, or
                // stays null for the first input.
                switch ((Node.e_connection_type)node.input_type(input_index))
                {
                    case Node.e_connection_type.NONE:
                        brush = std_brush;
                        break;

                    case Node.e_connection_type.SCALAR:
                        brush = brush_conn_scalar_;
                        break;

                    case Node.e_connection_type.GREYSTREAM:
                        brush = brush_conn_greystream_;
                        break;

                    case Node.e_connection_type.RGBSTREAM:
                        brush = brush_conn_rgbstream_;
                        break;

                    case Node.e_connection_type.SCALAR_COLOR_RGB:
                        brush = brush_conn_scalar_colorrgb_;
                        break;
                }

                calc_inputconn_rect(ref rect, node, input_index);
                if (pt_offset.X != 0 || pt_offset.Y != 0)
                    rect.Offset(pt_offset.X, pt_offset.Y);

                // Markers are drawn 4 units lower than calc_inputconn_rect reports, and the shift
                // is undone so pt_text starts from the unshifted rect. The hit test and
                // curve_point_fromconnrect apply the same 4-unit shift, so hits and link ends line
                // up with the drawn square.
                rect.Offset(0, 4);
                dc.DrawRectangle(brush, null, rect);
                rect.Offset(0, -4);

                Point pt_text = rect.Location;
                // The label starts LAYOUT_NODE_CONNH minus LAYOUT_NODE_CONNHILITE_SIZE, 15 - 3 =
                // 12 units, right of the marker's left edge, which clears the 8-unit marker.
                pt_text.X += (LAYOUT_NODE_CONNH - LAYOUT_NODE_CONNHILITE_SIZE);

                FormattedText text = new FormattedText(string_name, System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, typeface_, SystemFonts.SmallCaptionFontSize, brush );
                dc.DrawText(text, pt_text);
            }
        }

        /// <summary>
        /// Output counterpart of draw_input_conn_markers. Markers sit on the node's right edge and
        /// take their color from the output's type. The label is placed at the marker's top-left
        /// corner with right-to-left flow, where input labels use left-to-right flow.
        /// </summary>
        private void draw_output_conn_markers(DrawingContext dc, Node node, bool group_internalnode, Point pt_offset,
            Brush std_brush)
        {
            Rect rect;
            rect = new Rect();

            Brush brush = null;
            uint output_count = node.output_count();
            for (uint output_index = 0; output_index < output_count; output_index++)
            {
                string string_name = node.output_name(output_index);
                switch ((Node.e_connection_type)node.output_type(output_index))
                {
                    case Node.e_connection_type.NONE:
                        brush = std_brush;
                        break;

                    case Node.e_connection_type.SCALAR:
                        brush = brush_conn_scalar_;
                        break;

                    case Node.e_connection_type.GREYSTREAM:
                        brush = brush_conn_greystream_;
                        break;

                    case Node.e_connection_type.RGBSTREAM:
                        brush = brush_conn_rgbstream_;
                        break;

                    case Node.e_connection_type.SCALAR_COLOR_RGB:
                        brush = brush_conn_scalar_colorrgb_;
                        break;
                }

                calc_outputconn_rect(ref rect, node, output_index);
                if (pt_offset.X != 0 || pt_offset.Y != 0)
                    rect.Offset(pt_offset.X, pt_offset.Y);

                // This is the same 4-unit downward shift as for the input markers, undone before
                // the label position is taken.
                rect.Offset(0, 4);
                dc.DrawRectangle(brush, null, rect);
                rect.Offset(0, -4);

                Point pt_text = rect.Location;

                FormattedText text = new FormattedText(string_name, System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.RightToLeft, typeface_, SystemFonts.SmallCaptionFontSize, brush);
                dc.DrawText(text, pt_text);
            }
        }

        /// <summary>
        /// Draws a curve for every input of node that has a source node, running from the source's
        /// output marker to this input's marker. While an input link is being dragged off, all
        /// links into the target node are skipped here, and draw_temporary_conncurve draws the
        /// dragged one instead.
        /// </summary>
        private void draw_connections(DrawingContext dc, Node node, Point pt_offset)
        {
            if (capture_mode_ == e_capture_mode.INPUT_CONNECTOR &&
                node == inconn_target_node_)
                return;

            Rect rect_startpt;
            rect_startpt = new Rect();

            Rect rect_endpt;
            rect_endpt = new Rect();

            Point pt_start;
            pt_start = new Point();

            Point pt_end;
            pt_end = new Point();

            Pen pen = null;

            uint input_count = node.input_count();
            for (uint input_index = 0; input_index < input_count; input_index++)
            {
                Node output_node = node.outputnode_for_input_at(input_index);
                if (output_node == null)
                    continue;

                // The pen follows the input's connection type. A type value that matches no case
                // keeps the previous input's pen.
                switch ((Node.e_connection_type)node.input_type(input_index))
                {
                    case Node.e_connection_type.NONE:
                        pen = pen_primary_;
                        break;

                    case Node.e_connection_type.SCALAR:
                        pen = pen_conn_scalar_;
                        break;

                    case Node.e_connection_type.GREYSTREAM:
                        pen = pen_conn_greystream_;
                        break;

                    case Node.e_connection_type.RGBSTREAM:
                        pen = pen_conn_rgbstream_;
                        break;

                    case Node.e_connection_type.SCALAR_COLOR_RGB:
                        pen = pen_conn_scalar_colorrgb_;
                        break;
                }

                // When the node is expanded, endpoints come from the connector centers. A
                // minimized node has no markers, so the link attaches to its top-left corner. A
                // minimized source uses the middle of its right edge: a source at (300,80) with
                // width 150 gives an end point of (450,92).
                if (node.minimized() == false)
                {
                    calc_inputconn_rect(ref rect_startpt, node, input_index);

                    if (pt_offset.X != 0 || pt_offset.Y != 0)
                        rect_startpt.Offset(pt_offset.X, pt_offset.Y);

                    curve_point_fromconnrect(ref pt_start, ref rect_startpt);
                }
                else
                {
                    pt_start.X = node.display_x();
                    pt_start.Y = node.display_y();
                }

                if (output_node.minimized() == false)
                {
                    // The curve ends at the output of the source node that the link was made from.
                    calc_outputconn_rect(ref rect_endpt, output_node, linked_output_index(output_node, node, input_index));

                    if (pt_offset.X != 0 || pt_offset.Y != 0)
                        rect_endpt.Offset(pt_offset.X, pt_offset.Y);

                    curve_point_fromconnrect(ref pt_end, ref rect_endpt);
                }
                else
                {
                    pt_end.X = output_node.display_x() + output_node.display_w();
                    pt_end.Y = output_node.display_y() + (LAYOUT_NODE_MINIMIZED_HEIGHT / 2);
                }

                // pt_end, on the source's output, is passed first, so the curve starts at the
                // output and its first control point is level with the output.
                draw_conncurve(dc, pt_end, pt_start, e_drawconncurve_mode.NORMAL, pen);
            }
        }

        /// <summary>
        /// Draws a cubic Bezier from pt1 to pt2. The control points lie a quarter and three
        /// quarters of the way across in X, the first at pt1's height and the second at pt2's, so
        /// both ends leave horizontally. Example: pt1 (100,50) and pt2 (300,150) give control
        /// points (150,50) and (250,150). The path is only stroked with pen, never filled.
        /// </summary>
        private void draw_conncurve(DrawingContext dc, Point pt1, Point pt2,
            e_drawconncurve_mode mode, Pen pen)
        {
            PathGeometry pathGeometry = new PathGeometry();
            PathFigure pathFigure = new PathFigure();

            pathFigure.StartPoint = pt1;

            BezierSegment bezSeg = new BezierSegment(
                new Point(pt1.X + (pt2.X - pt1.X) / 4, pt1.Y),
                new Point(pt1.X + (pt2.X - pt1.X) * 3 / 4, pt2.Y),
                pt2, true);

            pathFigure.Segments.Add(bezSeg);
            pathGeometry.Figures.Add(pathFigure);

            dc.DrawGeometry(null, pen, pathGeometry);
        }

        /// <summary>
        /// Draws the rubber-band curve from the dragged link's source output to pt. In
        /// OUTPUT_CONNECTOR mode the source is the pressed output. In INPUT_CONNECTOR mode it is
        /// the source node and output index found on press, so the link being detached seems to
        /// follow the pointer from its original output.
        /// </summary>
        private void draw_temporary_conncurve(DrawingContext dc, Point pt)
        {
            // Only the output case is guarded here, because INPUT_CONNECTOR mode is entered only
            // after the press found a non-null source node.
            if (capture_mode_ == e_capture_mode.OUTPUT_CONNECTOR &&
                outconn_source_node_ == null)
                return;

            Node source_node = null;
            uint output_index = 0;

            Rect rect;
            rect = new Rect();

            if (capture_mode_ == e_capture_mode.OUTPUT_CONNECTOR)
            {
                calc_outputconn_rect(ref rect, outconn_source_node_, outconn_output_index_);
                source_node = outconn_source_node_;
                output_index = outconn_output_index_;
            }
            else
            {
                calc_outputconn_rect(ref rect, inconn_source_node_, inconn_output_index_);
                source_node = inconn_source_node_;
                output_index = inconn_output_index_;
            }

            Point pt_startpt;
            pt_startpt = new Point();

            curve_point_fromconnrect(ref pt_startpt, ref rect);

            Pen pen = null;

            // The pen color follows the source output's type, which is the same choice
            // draw_connections makes from the input side.
            switch ((Node.e_connection_type)source_node.output_type(output_index))
            {
                case Node.e_connection_type.NONE:
                    pen = pen_primary_;
                    break;

                case Node.e_connection_type.SCALAR:
                    pen = pen_conn_scalar_;
                    break;

                case Node.e_connection_type.GREYSTREAM:
                    pen = pen_conn_greystream_;
                    break;

                case Node.e_connection_type.RGBSTREAM:
                    pen = pen_conn_rgbstream_;
                    break;

                case Node.e_connection_type.SCALAR_COLOR_RGB:
                    pen = pen_conn_scalar_colorrgb_;
                    break;
            }

            Color color;
            color = new Color();
            set_color(ref color, primary_color_);

            draw_conncurve(dc, pt_startpt, pt, e_drawconncurve_mode.NORMAL, pen);
        }

        /// <summary>
        /// Computes the 8 by 8 marker rect for an output: 8 units left of the node's right edge,
        /// LAYOUT_NODE_1STCONNV below its top, and LAYOUT_NODE_CONNH lower for each index. Example:
        /// a node at (100,40) with width 120 gives output 2 a rect at (212,95). Callers add the
        /// 4-unit downward shift themselves, and the result ignores minimization.
        /// </summary>
        private void calc_outputconn_rect( ref Rect rect_out,
        Node node, uint output_index)
        {
            int x = node.display_x();
            int y = node.display_y();
            int w = node.display_w();
            int h = node.display_h();

            // output connectors are on the right side

            Point pt = new Point(x + w - 8, y + LAYOUT_NODE_1STCONNV);

            rect_out.Location = pt;
            rect_out.Width = 8;
            rect_out.Height = 8;

            // The unsigned index becomes a double in this product, so each index adds exactly 15
            // units.
            double v = output_index * LAYOUT_NODE_CONNH;
            rect_out.Offset(0, v);
        }

        /// <summary>
        /// The output of source that the link into target's input comes from: the first output of
        /// the input's type whose links include target, or 0 when none does.
        /// </summary>
        private uint linked_output_index(Node source, Node target, uint input_index)
        {
            // Nodes are matched by native_ptr rather than by reference, and the ?. makes a null
            // link entry give null instead of throwing. The walk covers every output of the
            // input's type and every link on it, and it runs for each drawn link on every render.
            for (uint output_index = 0; output_index < source.output_count(); output_index++)
            {
                if (source.output_type(output_index) != target.input_type(input_index))
                    continue;
                for (uint conn_index = 0; conn_index < source.input_count_for_output(output_index); conn_index++)
                {
                    if (source.input_for_output(output_index, conn_index)?.native_ptr() == target.native_ptr())
                        return output_index;
                }
            }
            return 0;
        }

        /// <summary>
        /// Input counterpart of calc_outputconn_rect. Markers sit at the node's left edge x and use
        /// the same vertical start and spacing. Example: a node at (100,40) gives input 0 a rect at
        /// (100,65) and input 1 a rect at (100,80).
        /// </summary>
        private void calc_inputconn_rect( ref Rect rect_out,
        Node node, uint input_index)
        {
            int x = node.display_x();
            int y = node.display_y();
            int w = node.display_w();
            int h = node.display_h();

            // input connectors are on the left side

            Point pt = new Point(x, y + LAYOUT_NODE_1STCONNV);

            rect_out.Location = pt;
            rect_out.Width = 8;
            rect_out.Height = 8;

            double v = input_index * LAYOUT_NODE_CONNH;
            rect_out.Offset(0, v);
        }

        /// <summary>
        /// Turns a marker rect into the point where a link curve attaches: the center of the square
        /// after the same 4-unit downward shift used for drawing. Example: a rect at (212,95) gives
        /// (216,103). rect is restored before returning, so the caller's rect comes back unchanged.
        /// </summary>
        internal void curve_point_fromconnrect( ref Point pt_input,
        ref Rect rect)
        {
            rect.Offset(0, 4);
            pt_input = rect.Location;
            pt_input.X += 4;
            pt_input.Y += 4;
            rect.Offset(0, -4);
        }

        /// <summary>
        /// Starts a gesture, or does nothing if one is already running. The hit test selects the
        /// node through the controller, or clears the selection on empty space; its result then
        /// picks the capture mode, and the per-mode fields are filled. The mouse is captured only
        /// when a mode was set.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);

            if (DesignerProperties.GetIsInDesignMode(this))
                return;

            // Any press hides an expired message and tells the node view to close its popup list.
            // Both run before the capture check, so they happen even in the middle of a gesture.
            hide_msg_popup();
            nodeview_.popup_list_cancelled();

            if (capture_mode_ != e_capture_mode.NONE)
                return;

            Point pt = e.GetPosition(this);

            pt_clicked_.X = pt.X; pt_clicked_.Y = pt.Y;

            // The comparison is exact: Shift held together with any other modifier counts as no
            // shift.
            bool shift = (Keyboard.Modifiers == ModifierKeys.Shift);
            e_hittest_result result = hittest_nodes_and_invoke_controller(true, pt, shift);

            // A shift-click in a node's interior only updates the selection, which the hit test
            // has already passed to the controller as a secondary gesture. It starts no move.
            if (result == NodeViewControl.e_hittest_result.NODE_INNER)
            {
                if (shift == true)
                {
                    InvalidateVisual();
                    return;
                }
            }

            // For a clicked node the hit test always leaves that node in hittest_node_; a press
            // that misses every node leaves it null.
            Node node = hittest_node_;
            if (node == null)
                return;

            Point pt_node;
            pt_node = new Point();
            pt_node.X = node.display_x();
            pt_node.Y = node.display_y();
            // rect_node_orig_ is the geometry at press time, with the minimized height used for a
            // minimized node. Resizes measure from it, and cancel_capture_mode restores it.
            rect_node_orig_.Location = pt_node;
            rect_node_orig_.Width = node.display_w();
            rect_node_orig_.Height = ( (node.minimized() == false) ? node.display_h() : LAYOUT_NODE_MINIMIZED_HEIGHT );

            // This is the press's offset from the node's top-left corner, so a move keeps the grab
            // point under the pointer. Example: a node at (100,40) pressed at (130,50) gives
            // (30,10); a later pointer at (230,150) places the node at (200,140).
            pt_delta_clicked_.X = pt_clicked_.X - pt_node.X;
            pt_delta_clicked_.Y = pt_clicked_.Y - pt_node.Y;

            switch (result)
            {
                case NodeViewControl.e_hittest_result.NODE_INNER:
                    // Only a move sets the dragging flag; resizes keep the node's normal colors.
                    capture_mode_ = NodeViewControl.e_capture_mode.MOVE;

                    node.set_is_dragging(true);
                    modpossize_source_node_ = node;
                    break;

                case NodeViewControl.e_hittest_result.EDGE_LEFT:
                    capture_mode_ = NodeViewControl.e_capture_mode.SIZE_HORZ_LEFT;
                    modpossize_source_node_ = node;
                    break;

                case NodeViewControl.e_hittest_result.EDGE_RIGHT:
                    capture_mode_ = NodeViewControl.e_capture_mode.SIZE_HORZ_RIGHT;
                    modpossize_source_node_ = node;
                    break;

                case NodeViewControl.e_hittest_result.EDGE_TOP:
                    // Vertical and diagonal resizes need an expanded node, because a minimized
                    // node is drawn at a fixed height; on a minimized node these presses start
                    // nothing. The left and right edges still resize a minimized node's width.
                    if (node.minimized() == false)
                    {
                        capture_mode_ = NodeViewControl.e_capture_mode.SIZE_VERT_TOP;
                        modpossize_source_node_ = node;
                    }
                    break;

                case NodeViewControl.e_hittest_result.EDGE_BOTTOM:
                    if (node.minimized() == false)
                    {
                        capture_mode_ = NodeViewControl.e_capture_mode.SIZE_VERT_BOTTOM;
                        modpossize_source_node_ = node;
                    }
                    break;

                case NodeViewControl.e_hittest_result.CORNER_UPPERLEFT:
                    if (node.minimized() == false)
                    {
                        capture_mode_ = NodeViewControl.e_capture_mode.SIZE_DIAG_LEFTTOP;
                        modpossize_source_node_ = node;
                    }
                    break;

                case NodeViewControl.e_hittest_result.CORNER_UPPERRIGHT:
                    if (node.minimized() == false)
                    {
                        capture_mode_ = NodeViewControl.e_capture_mode.SIZE_DIAG_RIGHTTOP;
                        modpossize_source_node_ = node;
                    }
                    break;

                case NodeViewControl.e_hittest_result.CORNER_LOWERLEFT:
                    if (node.minimized() == false)
                    {
                        capture_mode_ = NodeViewControl.e_capture_mode.SIZE_DIAG_LEFTBOTTOM;
                        modpossize_source_node_ = node;
                    }
                    break;

                case NodeViewControl.e_hittest_result.CORNER_LOWERRIGHT:
                    if (node.minimized() == false)
                    {
                        capture_mode_ = NodeViewControl.e_capture_mode.SIZE_DIAG_RIGHTBOTTOM;
                        modpossize_source_node_ = node;
                    }
                    break;

                // hittest_outputinputconn_index_ holds an output index here, because the hit test
                // set it when it returned OUTPUT_CONNECTOR.
                case NodeViewControl.e_hittest_result.OUTPUT_CONNECTOR:
                    capture_mode_ = NodeViewControl.e_capture_mode.OUTPUT_CONNECTOR;

                    outconn_source_node_ = node;
                    outconn_output_index_ = hittest_outputinputconn_index_;
                    break;

                case NodeViewControl.e_hittest_result.INPUT_CONNECTOR:
                    {
                        // Pressing an input connector starts a detach only when that input already
                        // has a source; pressing an unlinked input starts nothing. The source's
                        // output index is looked up now and kept for drawing and for the removal
                        // on release.
                        Node output_node = node.outputnode_for_input_at(hittest_outputinputconn_index_);

                        if (output_node != null)
                        {
                            capture_mode_ = NodeViewControl.e_capture_mode.INPUT_CONNECTOR;

                            inconn_target_node_ = node;
                            inconn_input_index_ = hittest_outputinputconn_index_;
                            inconn_source_node_ = output_node;
                            inconn_output_index_ = linked_output_index(output_node, node, inconn_input_index_);
                        }
                    }
                    break;
            }

            if (capture_mode_ != NodeViewControl.e_capture_mode.NONE)
            {
                // Capture routes the later moves and the lost-capture commit to this control. If
                // capture cannot be taken, the mode goes back to NONE.
                if (CaptureMouse() == false)
                    capture_mode_ = NodeViewControl.e_capture_mode.NONE;
            }

            InvalidateVisual();
        }

        /// <summary>
        /// With no gesture running, sets the cursor from a hit test at the pointer. During a
        /// gesture, applies the gesture live through handle_capture_drawing and repaints.
        /// pt_mouse_pos_ is stored first so OnRender can end the rubber-band curve at the pointer.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            if (DesignerProperties.GetIsInDesignMode(this))
                return;

            hide_msg_popup();

            Point pt = e.GetPosition(this);

            pt_mouse_pos_ = pt;

            if (capture_mode_ == e_capture_mode.NONE)
            {
                e_hittest_result hittest_result;
                // A hover hit test with click false changes no selection, but it can still update
                // hittest_node_ and hittest_outputinputconn_index_.
                hittest_result = hittest_nodes_and_invoke_controller(false, pt, false);

                Cursor cursor;
                cursor = Cursors.Arrow;

                switch (hittest_result)
                {
                    case NodeViewControl.e_hittest_result.EDGE_LEFT:
                    case NodeViewControl.e_hittest_result.EDGE_RIGHT:
                        cursor = Cursors.SizeWE;
                        break;

                    case NodeViewControl.e_hittest_result.EDGE_TOP:
                    case NodeViewControl.e_hittest_result.EDGE_BOTTOM:
                        // Minimized nodes keep the arrow cursor over top, bottom and corner zones,
                        // matching presses that start nothing there.
                        if (hittest_node_.minimized() == false)
                            cursor = Cursors.SizeNS;
                        break;

                    case NodeViewControl.e_hittest_result.CORNER_UPPERLEFT:
                    case NodeViewControl.e_hittest_result.CORNER_LOWERRIGHT:
                        if (hittest_node_.minimized() == false)
                            cursor = Cursors.SizeNWSE;
                        break;

                    case NodeViewControl.e_hittest_result.CORNER_UPPERRIGHT:
                    case NodeViewControl.e_hittest_result.CORNER_LOWERLEFT:
                        if (hittest_node_.minimized() == false)
                            cursor = Cursors.SizeNESW;
                        break;

                    // Only outputs show a cross on hover; hovering an input keeps the arrow even
                    // though pressing a linked input starts a detach.
                    case NodeViewControl.e_hittest_result.OUTPUT_CONNECTOR:
                        cursor = Cursors.Cross;
                        break;

                    case NodeViewControl.e_hittest_result.NONE:
                    case NodeViewControl.e_hittest_result.NODE_INNER:
                        break;
                }

                this.Cursor = cursor;
            }
            else
            {
                // While a new link is dragged, the cursor over an input connector shows whether a
                // drop would link: a cross when the input is on another node, has no source yet
                // and has the same connection type as the dragged output, and No otherwise. Away
                // from inputs the cursor is left as it was.
                if (capture_mode_ == e_capture_mode.OUTPUT_CONNECTOR)
                {
                    Cursor new_cursor = Cursors.No;

                    e_hittest_result hittest_result;
                    hittest_result = hittest_nodes_and_invoke_controller(false, pt, false);
                    if (hittest_result == NodeViewControl.e_hittest_result.INPUT_CONNECTOR)
                    {
                        Node.e_connection_type output_conn_type = (Node.e_connection_type)outconn_source_node_.output_type(outconn_output_index_);
                        Node.e_connection_type input_conn_type = (Node.e_connection_type)hittest_node_.input_type(hittest_outputinputconn_index_);
                        if (outconn_source_node_ != hittest_node_ &&
                            hittest_node_.outputnode_for_input_at(hittest_outputinputconn_index_) == null &&
                            output_conn_type == input_conn_type)
                            new_cursor = Cursors.Cross;

                        this.Cursor = new_cursor;
                    }
                }

                // In move and size modes this is the only geometry update. The hit test does not
                // run in those modes, so hittest_node_ still refers to the pressed node. In
                // connector modes the call changes nothing, and the repaint redraws the rubber
                // band.
                handle_capture_drawing(false, pt);
 
                InvalidateVisual();
            }
        }

        /// <summary>
        /// A release only gives up capture. The commit happens in OnLostMouseCapture, which runs
        /// for this release and also whenever capture is lost in any other way.
        /// </summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);

            if (DesignerProperties.GetIsInDesignMode(this))
                return;

            hide_msg_popup();

            if (capture_mode_ == NodeViewControl.e_capture_mode.NONE)
                return;

            Point pt = e.GetPosition(this);

            this.ReleaseMouseCapture();
        }

        /// <summary>
        /// Commits or drops the gesture, and always ends with capture_mode_ at NONE. When no cancel
        /// or abort was requested, the final pointer position is applied once more and the mode's
        /// result is committed. Otherwise only the cancel flag is cleared for the next gesture.
        /// </summary>
        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);

            if (DesignerProperties.GetIsInDesignMode(this))
                return;

            if (capture_mode_cancelled_ == false)
            {
                Point pt = e.GetPosition(this);

                // This is a final geometry pass at the release point; it does nothing in connector
                // modes.
                handle_capture_drawing(true, pt);

                switch (capture_mode_)
                {
                    case NodeViewControl.e_capture_mode.MOVE:
                    case NodeViewControl.e_capture_mode.SIZE_HORZ_LEFT:
                    case NodeViewControl.e_capture_mode.SIZE_HORZ_RIGHT:
                    case NodeViewControl.e_capture_mode.SIZE_VERT_TOP:
                    case NodeViewControl.e_capture_mode.SIZE_VERT_BOTTOM:
                    case NodeViewControl.e_capture_mode.SIZE_DIAG_LEFTTOP:
                    case NodeViewControl.e_capture_mode.SIZE_DIAG_LEFTBOTTOM:
                    case NodeViewControl.e_capture_mode.SIZE_DIAG_RIGHTTOP:
                    case NodeViewControl.e_capture_mode.SIZE_DIAG_RIGHTBOTTOM:
                        // Every move or size mode that a press enters also sets
                        // modpossize_source_node_, so it is non-null here.
                        modpossize_source_node_.set_is_dragging(false);
                        modpossize_source_node_ = null;
                        break;

                    // Dropping on an input links it only under the same three conditions that
                    // OnMouseMove shows with the cross cursor. Both sides are updated: the target
                    // input records the source node, and the source output's link list gains the
                    // target. A drop anywhere else leaves the graph unchanged.
                    case NodeViewControl.e_capture_mode.OUTPUT_CONNECTOR:
                        {
                            e_hittest_result hittest_result;
                            hittest_result = hittest_nodes_and_invoke_controller(false, pt, false);
                            if (hittest_result == NodeViewControl.e_hittest_result.INPUT_CONNECTOR)
                            {
                                Node.e_connection_type output_conn_type = (Node.e_connection_type)outconn_source_node_.output_type(outconn_output_index_);
                                Node.e_connection_type input_conn_type = (Node.e_connection_type)hittest_node_.input_type(hittest_outputinputconn_index_);
                                if (outconn_source_node_ != hittest_node_ &&
                                    hittest_node_.outputnode_for_input_at(hittest_outputinputconn_index_) == null &&
                                    output_conn_type == input_conn_type)
                                {
                                    uint input_index = hittest_outputinputconn_index_;

                                    hittest_node_.set_output_for_input(input_index, outconn_source_node_);
                                    outconn_source_node_.add_input_for_output(outconn_output_index_, hittest_node_);
                                }
                            }
                        }
                        break;

                    case NodeViewControl.e_capture_mode.INPUT_CONNECTOR:
                        {
                            // Releasing anywhere removes the link, since the drop position is not
                            // tested. The fields are copied to locals and cleared before the link
                            // is removed.
                            Node target_node = inconn_target_node_;
                            Node source_node = inconn_source_node_;
                            uint target_input_index = inconn_input_index_;
                            uint source_output_index = inconn_output_index_;

                            inconn_target_node_ = null;
                            inconn_source_node_ = null;
                            inconn_input_index_ = 0;

                            // The link is removed from the source's output found on press.
                            source_node.remove_input_for_output(source_output_index, target_node);
                            // Both sides of the link are cleared, mirroring the two calls that
                            // create it.
                            target_node.set_output_for_input(target_input_index, null);
                        }
                        break;
                }
            }
            else
                capture_mode_cancelled_ = false;

            // The mode is reset last, after the switch has used it, so the repaint draws no rubber
            // band.
            capture_mode_ = NodeViewControl.e_capture_mode.NONE;

            InvalidateVisual();
        }

        /// <summary>
        /// Finds the node under pt and classifies the point as an output or input connector, the
        /// inner area, an edge or a corner. Nodes are scanned in index order and the first one
        /// containing pt wins. With click true it also reports to the controller: a miss passes
        /// null, and a hit passes the node with a flag that is false for a secondary gesture.
        /// hittest_node_ and hittest_outputinputconn_index_ carry the node and connector index with
        /// the result.
        /// </summary>
        private e_hittest_result hittest_nodes_and_invoke_controller(bool click, Point pt, bool secondary_gesture)
        {
            uint node_count = main_controller_.node_count();
            // Returning here keeps the later tests from using node, which would still be null.
            if (node_count == 0)
            {
                hittest_node_ = null;
                return (NodeViewControl.e_hittest_result.NONE);
            }

            Rect rect;
            rect = new Rect();
            Point pt_start;
            pt_start = new Point();

            bool found = false;

            Node node = null;

            uint node_index;

            for (node_index = 0; node_index < node_count; node_index++)
            {
                node = main_controller_.node_at(node_index);

                pt_start.X = node.display_x();
                pt_start.Y = node.display_y();

                rect.Location = pt_start;

                rect.Width = node.display_w();
                rect.Height = (node.minimized() == false) ? node.display_h() : LAYOUT_NODE_MINIMIZED_HEIGHT;

                // Rect.Contains includes the boundary, so a point exactly on a node's right or
                // bottom edge still hits it.
                if (rect.Contains(pt) == true)
                {
                    found = true;
                    break;
                }
            }

            if (click == true)
            {
                if (found == false)
                {
                    main_controller_.nodeview_selected_node(null, true);

                    hittest_node_ = null;

                    InvalidateVisual();

                    return (NodeViewControl.e_hittest_result.NONE);
                }

                main_controller_.nodeview_selected_node(node, (secondary_gesture == false));
                hittest_node_ = node;
            }

            // When click is false and no node contains the point, the loop leaves node set to the
            // last node examined, so the connector and edge tests below run against that node.
            // A minimized node draws no connectors, so it has none to hit.
            Rect rect_chunk;
            rect_chunk = new Rect();

            // Outputs are tested before inputs, and both before the edges, so a marker at the
            // right edge wins over the right-edge resize zone.
            uint output_count = node.minimized() ? 0 : node.output_count();
            for (uint output_index = 0; output_index < output_count; output_index++)
            {
                calc_outputconn_rect(ref rect_chunk, node, output_index);

                // The 4-unit shift makes the hit area match where the markers are drawn.
                rect_chunk.Offset(0, 4);
                if (rect_chunk.Contains(pt) == true)
                {
                    hittest_node_ = node;
                    hittest_outputinputconn_index_ = output_index;
                    return (NodeViewControl.e_hittest_result.OUTPUT_CONNECTOR);
                }
            }

            uint input_count = node.minimized() ? 0 : node.input_count();
            for (uint input_index = 0; input_index < input_count; input_index++)
            {
                calc_inputconn_rect(ref rect_chunk, node, input_index);

                rect_chunk.Offset(0, 4);
                if (rect_chunk.Contains(pt) == true)
                {
                    hittest_node_ = node;
                    hittest_outputinputconn_index_ = input_index;
                    return (NodeViewControl.e_hittest_result.INPUT_CONNECTOR);
                }
            }

            // ok. we have determined we didn't hit any connectors
            // and we hit the node's rect.

            // next we well attempt to tell if we've clicked an
            // edge or corner. these cannot be used to drag nodes
            // around, but they can be used to resize nodes.

            rect_chunk.Location = rect.Location;
            rect_chunk.Width = rect.Width;
            rect_chunk.Height = rect.Height;
            // Inflate(-4,-4) pulls each side in by 4 units to leave the inner area; the remaining
            // 4-unit border is split into edges and corners below. Example: a node at (100,40) of
            // 200 by 120 has the inner area (104,44) to (296,156). The point (102,158) misses it,
            // falls in the left strip and in that strip's bottom 4 units, and gives
            // CORNER_LOWERLEFT.
            rect_chunk.Inflate(-4, -4);
            if (rect_chunk.Contains(pt) == true)
            {
                hittest_node_ = node;
                return (NodeViewControl.e_hittest_result.NODE_INNER);
            }

            rect_chunk.Location = rect.Location;
            rect_chunk.Width = 4;
            rect_chunk.Height = rect.Height;
            // The left strip is tested first, so its corners win there. The top and bottom strips
            // are tested only for points outside both side strips.
            if (rect_chunk.Contains(pt) == true)
            {
                rect_chunk.Height = 4;
                if (rect_chunk.Contains(pt) == true)
                {
                    hittest_node_ = node;
                    return (NodeViewControl.e_hittest_result.CORNER_UPPERLEFT);
                }

                pt_start = rect.Location;
                pt_start.Y += (rect.Height - 4);
                rect_chunk.Location = pt_start;

                if (rect_chunk.Contains(pt) == true)
                {
                    hittest_node_ = node;
                    return (NodeViewControl.e_hittest_result.CORNER_LOWERLEFT);
                }

                return (NodeViewControl.e_hittest_result.EDGE_LEFT);
            }

            // The right strip starts 4 units in from the right edge.
            pt_start = rect.Location;
            pt_start.X += (rect.Width - 4);
            pt_start.Y = rect.Location.Y;

            rect_chunk.Location = pt_start;
            rect_chunk.Width = 4;
            rect_chunk.Height = rect.Height;
            if (rect_chunk.Contains(pt) == true)
            {
                rect_chunk.Height = 4;
                if (rect_chunk.Contains(pt) == true)
                {
                    hittest_node_ = node;
                    return (NodeViewControl.e_hittest_result.CORNER_UPPERRIGHT);
                }

                pt_start = rect_chunk.Location;
                pt_start.Y = rect.Location.Y + rect.Height - 4;
                rect_chunk.Location = pt_start;

                if (rect_chunk.Contains(pt) == true)
                {
                    hittest_node_ = node;
                    return (NodeViewControl.e_hittest_result.CORNER_LOWERRIGHT);
                }

                return (NodeViewControl.e_hittest_result.EDGE_RIGHT);
            }

            // Only points between the two side strips get here, so these tests give plain top and
            // bottom edges.
            rect_chunk.Location = rect.Location;
            rect_chunk.Width = rect.Width;
            rect_chunk.Height = 4;
            if (rect_chunk.Contains(pt) == true)
            {
                hittest_node_ = node;
                return (NodeViewControl.e_hittest_result.EDGE_TOP);
            }

            pt_start = rect.Location;
            pt_start.Y = rect.Location.Y + rect.Height - 4;
            rect_chunk.Location = pt_start;
            rect_chunk.Width = rect.Width;
            rect_chunk.Height = 4;
            if (rect_chunk.Contains(pt) == true)
            {
                hittest_node_ = node;
                return (NodeViewControl.e_hittest_result.EDGE_BOTTOM);
            }

            // Reached only when click is false and pt lies outside the node examined last.
            hittest_node_ = null;
            return (NodeViewControl.e_hittest_result.NONE);
        }

        /// <summary>
        /// Applies the pointer position to hittest_node_ for the current move or size mode;
        /// connector modes leave it alone. mask marks which edges follow the pointer: 0x1 left, 0x2
        /// top, 0x4 right and 0x8 bottom. A corner sets two bits.
        /// </summary>
        private void handle_capture_drawing(bool buttonup, Point pt)
        {
            // px and py are where the node's top-left corner goes if it keeps the press offset. A
            // left or top resize uses them as the new x or y.
            int px = (int) (pt.X - pt_delta_clicked_.X );
            int py = (int) ( pt.Y - pt_delta_clicked_.Y );

            uint mask = 0;

            switch (capture_mode_)
            {
                case e_capture_mode.MOVE:
                    hittest_node_.set_display_x(px);
                    hittest_node_.set_display_y(py);
                    break;

                case e_capture_mode.SIZE_HORZ_LEFT:
                    mask |= 0x1;
                    break;

                case e_capture_mode.SIZE_HORZ_RIGHT:
                    mask |= 0x4;
                    break;

                case e_capture_mode.SIZE_VERT_TOP:
                    mask |= 0x2;
                    break;

                case e_capture_mode.SIZE_VERT_BOTTOM:
                    mask |= 0x8;
                    break;

                case e_capture_mode.SIZE_DIAG_LEFTTOP:
                    mask |= 0x2 | 0x1;
                    break;

                case e_capture_mode.SIZE_DIAG_LEFTBOTTOM:
                    mask |= 0x8 | 0x1;
                    break;

                case e_capture_mode.SIZE_DIAG_RIGHTTOP:
                    mask |= 0x2 | 0x4;
                    break;

                case e_capture_mode.SIZE_DIAG_RIGHTBOTTOM:
                    mask |= 0x8 | 0x4;
                    break;
            }

            // Left edge: the width is measured from the press-time width and must stay above
            // LAYOUT_NODE_DEFWDELTA (100). Example: width 200, press at x 105 on a node at x 100,
            // pointer at 65: delta is -40, so the width becomes 240 and x becomes 60. Past the
            // limit the width is set to 100 and x moves so the current right edge stays put.
            if ((mask & 0x1) != 0)
            {
                double delta = (pt.X - pt_clicked_.X);
                double tw = rect_node_orig_.Width - delta;
                if (tw > LAYOUT_NODE_DEFWDELTA)
                {
                    hittest_node_.set_display_x(px);
                    hittest_node_.set_display_w((int)tw);
                }
                else
                {
                    hittest_node_.set_display_x(hittest_node_.display_x() + hittest_node_.display_w() - (int) LAYOUT_NODE_DEFWDELTA);
                    hittest_node_.set_display_w((int) LAYOUT_NODE_DEFWDELTA);
                }
            }

            // Right edge: only the width changes. Example: width 200 with the pointer 30 units
            // right of the press gives 230, while a result of 100 or less is clamped to 100.
            if ((mask & 0x4) != 0)
            {
                double delta = (pt.X - pt_clicked_.X);
                double tw = rect_node_orig_.Width + delta;
                if (tw > LAYOUT_NODE_DEFWDELTA)
                {
                    hittest_node_.set_display_w((int)tw);
                }
                else
                {
                    hittest_node_.set_display_w((int)LAYOUT_NODE_DEFWDELTA);
                }
            }

            // The top edge works like the left edge, with a minimum height of 50. When the clamp
            // applies, the bottom edge stays fixed.
            if ((mask & 0x2) != 0)
            {
                double delta = (pt.Y - pt_clicked_.Y);
                double th = rect_node_orig_.Height - delta;
                if (th > 50)
                {
                    hittest_node_.set_display_y(py);
                    hittest_node_.set_display_h((int)th);
                }
                else
                {
                    hittest_node_.set_display_y(hittest_node_.display_y() + hittest_node_.display_h() - 50);
                    hittest_node_.set_display_h(50);
                }
            }

            // The bottom edge follows the pointer, with the same minimum height of 50.
            if ((mask & 0x8) != 0)
            {
                double delta = (pt.Y - pt_clicked_.Y);
                double th = rect_node_orig_.Height + delta;
                if (th > 50)
                {
                    hittest_node_.set_display_h((int)th);
                }
                else
                {
                    hittest_node_.set_display_h(50);
                }
            }
        }

        /// <summary>
        /// Unlike cancel_capture_mode, this leaves the node where the drag put it; it clears its
        /// dragging flag. It sets NONE first, so the lost-capture handler skips the commit either
        /// way.
        /// </summary>
        internal void abort_capture_mode()
        {
            // With no gesture running, nothing happens and the cancel flag stays clear.
            if (capture_mode_ != e_capture_mode.NONE)
            {
                if (modpossize_source_node_ != null)
                    modpossize_source_node_.set_is_dragging(false);
                capture_mode_ = NodeViewControl.e_capture_mode.NONE;
                capture_mode_cancelled_ = true;
                this.ReleaseMouseCapture();
            }
        }

        /// <summary>
        /// True from a press that took capture until capture is lost or the gesture is aborted.
        /// </summary>
        internal bool is_captured()
        {
            return (capture_mode_ != e_capture_mode.NONE);
        }

         /// <summary>
         /// Builds every brush and pen from the RGB triples; each pen is 1 unit wide and shares its
         /// brush. The single color variable is overwritten between steps, and each SolidColorBrush
         /// gets its own copy because Color is a value type.
         /// </summary>
         private void create_render_resources()
         {
             pen_handle_white_ = new Pen(new SolidColorBrush(Colors.Red), 1.0);
             pen_handle_black_ = new Pen(new SolidColorBrush(Colors.Black), 1.0);

             byte[] bg = { 0x30, 0x30, 0x30 };
             byte[] selected = { 0xff, 0x80, 0x00 };
             byte[] selected2 = { 0xff, 0xc8, 0x91 };
             byte[] dragging = { 0x80, 0x80, 0xff };

             Color color;
             color = new Color();

             set_color(ref color, bg);
             brush_background_ = new SolidColorBrush(color);

             set_color(ref color, primary_color_);
             brush_primary_ = new SolidColorBrush(color);
             pen_primary_ = new Pen(brush_primary_, 1.0);

             set_color(ref color, selected);
             brush_selected_ = new SolidColorBrush(color);
             pen_selected_ = new Pen(brush_selected_, 1.0);

             set_color(ref color, selected2);
             brush_selected_secondary_ = new SolidColorBrush(color);
             pen_selected_secondary_ = new Pen(brush_selected_secondary_, 1.0);

             set_color(ref color, dragging);
             brush_dragging_ = new SolidColorBrush(color);
             pen_dragging_ = new Pen(brush_dragging_, 1.0);

             set_color(ref color, disabled_color_);
             brush_disabled_ = new SolidColorBrush(color);
             pen_disabled_ = new Pen(brush_disabled_, 1.0);

             set_color(ref color, conncurve_scalar_color_);
             brush_conn_scalar_ = new SolidColorBrush(color);
             pen_conn_scalar_ = new Pen(brush_conn_scalar_, 1.0);

             set_color(ref color, conncurve_greystream_color_);
             brush_conn_greystream_ = new SolidColorBrush(color);
             pen_conn_greystream_ = new Pen(brush_conn_greystream_, 1.0);

             set_color(ref color, conncurve_rgbstream_color_);
             brush_conn_rgbstream_ = new SolidColorBrush(color);
             pen_conn_rgbstream_ = new Pen(brush_conn_rgbstream_, 1.0);

             set_color(ref color, conncurve_scalarcolrgb_color_);
             brush_conn_scalar_colorrgb_ = new SolidColorBrush(color);
             pen_conn_scalar_colorrgb_ = new Pen(brush_conn_scalar_colorrgb_, 1.0);

             // Uses the same family, style and weight as the system small-caption font; all labels
             // draw it at SmallCaptionFontSize.
             typeface_ = new Typeface(SystemFonts.SmallCaptionFontFamily,
                        SystemFonts.SmallCaptionFontStyle,
                        SystemFonts.SmallCaptionFontWeight,
                        FontStretches.Normal);
         }

         /// <summary>
         /// Copies the first three bytes as red, green and blue and makes the color fully opaque.
         /// components needs at least three entries.
         /// </summary>
         private void set_color(ref Color color, byte[] components)
         {
             color.R = components[0];
             color.G = components[1];
             color.B = components[2];
             color.A = 255;
         }

        // layout metrics
        // positions nodes and sizes nodes
        private const double LAYOUT_NODE_HDRH = 20;
        private const double LAYOUT_NODE_HDRPV = 2;
        /// <summary>
        /// Header height plus its vertical padding: 20 + 2 = 22.
        /// </summary>
        private const double LAYOUT_NODE_HDRHFULL = (LAYOUT_NODE_HDRH + LAYOUT_NODE_HDRPV);
        private const double LAYOUT_NODE_HDRPH = 2;
        /// <summary>
        /// Drawn and hit-tested height of a minimized node, whatever height it has stored.
        /// </summary>
        private const double LAYOUT_NODE_MINIMIZED_HEIGHT = 24;
        /// <summary>
        /// Distance from the node's top to the first connector marker.
        /// </summary>
        private const double LAYOUT_NODE_1STCONNV = 25;
        /// <summary>
        /// Vertical step between consecutive connector markers.
        /// </summary>
        private const double LAYOUT_NODE_CONNH = 15;
        private const double LAYOUT_NODE_CONNHILITE_SIZE = 3;
        private const double LAYOUT_NODE_CONNRECTDIST = 4;
        /// <summary>
        /// Minimum node width that horizontal resizes keep.
        /// </summary>
        private const double LAYOUT_NODE_DEFWDELTA = 100;
        private const double LAYOUT_GROUPNODE_BBSLACK = 30;
        private const double LAYOUT_NODE_PREVIEW_W = 32;
        private const double LAYOUT_NODE_PREVIEW_H = 32;
        // colors
        private byte[] primary_color_ = { 0x66, 0xbd, 0x66 };
        /// <summary>
        /// Like primary_color_, each of these is an R, G, B byte triple read by set_color.
        /// </summary>
        private byte[] disabled_color_ = { 0x80, 0x80, 0x80 };
        private byte[] conncurve_scalar_color_ = { 0xff, 0x80, 0 };
        private byte[] conncurve_rgbstream_color_ = { 0x66, 0xbd, 0x66 };
        private byte[] conncurve_greystream_color_ = { 0x80, 0x80, 0x80 };
        private byte[] conncurve_scalarcolrgb_color_ = { 0x80, 0xff, 0x00 };

        private enum e_drawconncurve_mode
        {
            NORMAL,
            ERASE,
            OUTLINE
        };

        private Pen pen_handle_white_;
        private Pen pen_handle_black_;

        // fonts and brushes
        private Brush brush_background_;
        private Brush brush_primary_;
        private Brush brush_selected_;
        private Brush brush_selected_secondary_;
        private Brush brush_dragging_;
        private Brush brush_disabled_;
        private Brush brush_conn_scalar_;
        private Brush brush_conn_greystream_;
        private Brush brush_conn_rgbstream_;
        private Brush brush_conn_scalar_colorrgb_;
        private Pen pen_primary_;
        private Pen pen_selected_;
        private Pen pen_selected_secondary_;
        private Pen pen_dragging_;
        private Pen pen_disabled_;
        private Pen pen_conn_scalar_;
        private Pen pen_conn_greystream_;
        private Pen pen_conn_rgbstream_;
        private Pen pen_conn_scalar_colorrgb_;
        private Typeface typeface_;

        // mouse handling
        private enum e_capture_mode
        {
            NONE,
            /// <summary>
            /// MOVE through SIZE_DIAG_RIGHTBOTTOM use modpossize_source_node_ and rect_node_orig_;
            /// the connector modes use the outconn_ or inconn_ fields.
            /// </summary>
            MOVE,
            SIZE_HORZ_LEFT,
            SIZE_HORZ_RIGHT,
            SIZE_VERT_TOP,
            SIZE_VERT_BOTTOM,
            SIZE_DIAG_LEFTTOP,
            SIZE_DIAG_LEFTBOTTOM,
            SIZE_DIAG_RIGHTTOP,
            SIZE_DIAG_RIGHTBOTTOM,
            OUTPUT_CONNECTOR,
            INPUT_CONNECTOR
        }

        private enum e_hittest_result
        {
            NONE,
            /// <summary>
            /// These are the results of hittest_nodes_and_invoke_controller; a press maps each one
            /// to a capture mode.
            /// </summary>
            NODE_INNER,
            EDGE_LEFT,
            EDGE_RIGHT,
            EDGE_TOP,
            EDGE_BOTTOM,
            CORNER_UPPERLEFT,
            CORNER_UPPERRIGHT,
            CORNER_LOWERLEFT,
            CORNER_LOWERRIGHT,
            OUTPUT_CONNECTOR,
            INPUT_CONNECTOR
        }

        // callback to main editor
        private MainController main_controller_;

        // popup messages
        private bool popup_visible_ = false;
        private bool popup_timer_expired_ = false;
        /// <summary>
        /// Created along with the control; the constructor sets its interval and Tick handler.
        /// </summary>
        private DispatcherTimer popup_timer_ = new DispatcherTimer();

        // nodeview interface abstraction
        NodeView nodeview_;

        // capture mode handling        
        private e_capture_mode capture_mode_;
        /// <summary>
        /// The press position in control coordinates; resizes measure pointer travel from it.
        /// </summary>
        private Point pt_clicked_ = new Point();
        private Point pt_delta_clicked_ = new Point();
        /// <summary>
        /// The last pointer position, which is the loose end of the rubber-band link.
        /// </summary>
        private Point pt_mouse_pos_ = new Point();

        /// <summary>
        /// Node from the latest hit test. hittest_outputinputconn_index_ is an output index after
        /// OUTPUT_CONNECTOR and an input index after INPUT_CONNECTOR.
        /// </summary>
        private Node hittest_node_;
        private uint hittest_outputinputconn_index_;

        // move/size capture mode 
        private Node modpossize_source_node_;
        /// <summary>
        /// Press-time geometry of the pressed node, used by resizes and by cancel_capture_mode.
        /// </summary>
        private Rect rect_node_orig_ = new Rect();

        // output connection capture mode 
        private Node outconn_source_node_;
        /// <summary>
        /// Output index of the link being dragged out from outconn_source_node_.
        /// </summary>
        private uint outconn_output_index_;

        // input connection capture mode 
        private Node inconn_target_node_;
        private Node inconn_source_node_;
        /// <summary>
        /// The target input, its current source and that source's output, recorded when an existing
        /// link is pressed at its input end.
        /// </summary>
        private uint inconn_input_index_;
        private uint inconn_output_index_;

        // check if capturemode was gracefully shut down
        bool capture_mode_cancelled_;
    }
}
