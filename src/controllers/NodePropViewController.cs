/*
 * Serves the property panel for the node that is the main controller's primary selection. It
 * answers the panel with the names, types, values and ranges of that node's parameters, and writes
 * edits back. Parameters are addressed by a group index and an index within the group. Each call
 * looks up the selected node again, either as a native pointer passed to static Node calls or as a
 * managed Node. When nothing is selected, it returns an empty string, zero, NONE or false. Value
 * reads share one render context that is pointed at the current project first, and writes redraw
 * the preview and, for most types, the node view.
 */
using System;
using System.Text;
using System.Globalization;

namespace editorwpf.controllers
{
    class NodePropViewController : IPropViewController
    {
        MainController main_controller_;
        /// <summary>
        /// One context is reused for every value read; the only thing this class sets on it is its
        /// project.
        /// </summary>
        RenderCtx dummy_render_ctx_ = new RenderCtx();

        internal NodePropViewController()
        {
            
        }
        /// <summary>
        /// Must run before any other method, since each one dereferences main_controller_. It also
        /// binds the render context to the project current at this moment, and each value read
        /// rebinds it.
        /// </summary>
        internal void set_main_controller(MainController main_controller)
        {
            main_controller_ = main_controller;
            dummy_render_ctx_.set_project(main_controller_.project());
        }

        public bool has_node()
        {
            return main_controller_.has_primary_selection();
        }
        /// <summary>
        /// The native call fills a builder whose capacity of 128 is passed as the buffer size.
        /// </summary>
        public string node_name()
        {
            IntPtr node = main_controller_.primary_selected_node_nativeptr();
            if (node == IntPtr.Zero)
                return "";

            StringBuilder name = new StringBuilder(128);
            Node.node_name(node, name, name.Capacity);
            return name.ToString();
        }

        /// <summary>
        /// A new name is dropped without notice when nothing is selected.
        /// </summary>
        public void set_node_name(string node_name)
        {
            IntPtr node = main_controller_.primary_selected_node_nativeptr();
            if (node != IntPtr.Zero)
                Node.node_set_name(node, node_name);
        }

        /// <summary>
        /// Zero when nothing is selected.
        /// </summary>
        public uint prop_group_count()
        {
            IntPtr node = main_controller_.primary_selected_node_nativeptr();
            if (node == IntPtr.Zero)
                return 0;

            return Node.node_formal_param_group_count(node);
        }
        public string prop_group_name(uint group_index)
        {
            IntPtr node = main_controller_.primary_selected_node_nativeptr();
            if (node == IntPtr.Zero)
                return "";

            StringBuilder name = new StringBuilder(256);
            Node.node_formal_param_group_name(node, group_index, name, name.Capacity);
            return name.ToString();
        }
       
        public uint prop_count(uint group_index)
        {
            IntPtr node = main_controller_.primary_selected_node_nativeptr();
            if (node == IntPtr.Zero)
                return 0;

            return Node.node_formal_param_count(node, group_index);
        }

        /// <summary>
        /// Translates the native parameter type into the panel's type one case at a time. Any value
        /// outside the known cases comes back as NONE.
        /// </summary>
        public e_proptype prop_type(uint group_index, uint prop_index)
        {
            IntPtr node = main_controller_.primary_selected_node_nativeptr();
            if (node == IntPtr.Zero)
                return e_proptype.NONE;

            // The native call returns an integer, which is cast to the managed enum before
            // matching.
            Node.e_param_type paramtype = (Node.e_param_type)Node.node_formal_param_type_indexed(node, group_index, prop_index);
            switch (paramtype)
            {
                case Node.e_param_type.NONE:
                    return e_proptype.NONE;
                case Node.e_param_type.UINT:
                    return e_proptype.UINT;
                case Node.e_param_type.FLOAT:
                    return e_proptype.FLOAT;
                case Node.e_param_type.RGB:
                    return e_proptype.RGB;
                case Node.e_param_type.ENUM:
                    return e_proptype.ENUM;
                case Node.e_param_type.BOOL:
                    return e_proptype.BOOL;
                default:
                    return e_proptype.NONE;
            }
        }
        public string prop_name(uint group_index, uint prop_index)
        {
            IntPtr node = main_controller_.primary_selected_node_nativeptr();
            if (node == IntPtr.Zero)
                return "";

            StringBuilder name = new StringBuilder(256);
            Node.node_formal_param_name(node, group_index, prop_index, name, name.Capacity);
            return name.ToString();
        }
        /// <summary>
        /// The node returns either text or a float, as its return code says. A float is formatted
        /// with two decimals in the invariant culture, so 0.5 becomes "0.50" with a dot whatever
        /// the user's locale.
        /// </summary>
        public string prop_value(uint group_index, uint prop_index)
        {
                Node node = main_controller_.primary_selected_node();
                if (node == null)
                    return "";           

                float f = 0.0f;
                string s = "";
                dummy_render_ctx_.set_project(main_controller_.project());
                Node.e_paramvalue_ret r = node.param_value(dummy_render_ctx_, ref s, ref f, group_index, prop_index);
                if (r == Node.e_paramvalue_ret.FLOAT)
                {
                    s = string.Format(CultureInfo.InvariantCulture.NumberFormat, "{0:f}", f);
                }
                return s;
            
        }
        /// <summary>
        /// Gives an integer for a slider. UINT parameters are returned as stored. FLOAT parameters
        /// with both a minimum and a maximum are mapped onto 0 to 255. Any other type, a float
        /// missing either bound, or a failed read yields false and leaves out_ untouched.
        /// </summary>
        public bool prop_value_uint(ref uint out_, uint group_index, uint prop_index)
        {
            Node node = main_controller_.primary_selected_node();
            if (node == null)
                return false;

            Node.e_param_type paramtype = (Node.e_param_type)node.formal_param_type(group_index, prop_index);           
                switch (paramtype)
                {
                    case Node.e_param_type.NONE:
                    case Node.e_param_type.RGB:
                    case Node.e_param_type.ENUM:
                    case Node.e_param_type.BOOL:
                        return false;
                    case Node.e_param_type.UINT:
                        {
                            uint value = 0;
                            dummy_render_ctx_.set_project(main_controller_.project());
                            if (!node.param_value_as_uint(dummy_render_ctx_, ref value, group_index, prop_index))
                                return false;
                            out_ = value;
                            return true;
                        }
                    case Node.e_param_type.FLOAT:
                        {
                            if (node.formal_param_float_has_minval(group_index, prop_index) &&
                                node.formal_param_float_has_maxval(group_index, prop_index))
                            {
                                float minvalue = node.formal_param_float_minval(group_index, prop_index);
                                float maxvalue = node.formal_param_float_maxval(group_index, prop_index);
                                float valuerange = maxvalue - minvalue;
                                float value = 0.0f;
                                dummy_render_ctx_.set_project(main_controller_.project());
                                if (!node.param_value_as_float(dummy_render_ctx_, ref value, group_index, prop_index))
                                    return false;
                                // Normalises against the range, so min 0, max 10 and value 5 give
                                // 0.5.
                                value = (value - minvalue) / valuerange;
                                // A value below the minimum gives 0, as a negative float cast to
                                // uint is unspecified.
                                value = (value < 0.0f) ? 0.0f : value;
                                // Adding 0.5 before the cast rounds to nearest: 0.5 * 255 + 0.5 =
                                // 128.0, which gives 128. A value above the maximum yields more
                                // than 255.
                                uint value_u = (uint)((value * 255.0f) + 0.5f);
                                // Clamps the top end.
                                value_u = (value_u > 255) ? 255 : value_u;
                                out_ = value_u;                              
                                return true;
                            }
                            return false;
                        }
                    default:
                        return false;
                }
        }
        /// <summary>
        /// Only FLOAT parameters give a value. Other types, or a failed read, return false and
        /// leave out_ untouched.
        /// </summary>
        public bool prop_value_float(ref float out_, uint group_index, uint prop_index)
        {
            Node node = main_controller_.primary_selected_node();
            if (node == null)
                return false;
            
                Node.e_param_type paramtype = (Node.e_param_type)node.formal_param_type(group_index, prop_index);
                switch (paramtype)
                {
                    case Node.e_param_type.NONE:
                    case Node.e_param_type.UINT:
                    case Node.e_param_type.RGB:
                    case Node.e_param_type.ENUM:
                    case Node.e_param_type.BOOL:
                        return false;
                    case Node.e_param_type.FLOAT:
                        {
                            float value = 0.0f;
                            dummy_render_ctx_.set_project(main_controller_.project());
                            if (!node.param_value_as_float(dummy_render_ctx_, ref value, group_index, prop_index))
                                return false;
                            out_ = value;                            
                            return true;
                        }
                    default:
                        return false;
                }
        }
        /// <summary>
        /// Returns the index of the current choice, for ENUM parameters only.
        /// </summary>
        public bool prop_value_enum(ref uint out_, uint group_index, uint prop_index)
        {
            Node node = main_controller_.primary_selected_node();
            if (node == null)
                return false;


                Node.e_param_type paramtype = (Node.e_param_type)node.formal_param_type(group_index, prop_index);
                switch (paramtype)
                {
                    case Node.e_param_type.NONE:
                    case Node.e_param_type.UINT:
                    case Node.e_param_type.FLOAT:
                    case Node.e_param_type.RGB:
                    case Node.e_param_type.BOOL:
                        return false;
                    case Node.e_param_type.ENUM:
                        {
                            uint value = 0;
                            dummy_render_ctx_.set_project(main_controller_.project());
                            if (!node.param_enum_value(dummy_render_ctx_, ref value, group_index, prop_index))
                                return false;
                            out_ = value;
                            return true;
                        }
                    default:
                        return false;
                }
        }
        /// <summary>
        /// The parameter type is not checked; the node's color read decides success, and the
        /// outputs are written only when it succeeds.
        /// </summary>
        public bool prop_value_color(ref float out_r, ref float out_g, ref float out_b, ref float out_alpha, uint group_index, uint prop_index)
        {
            Node node = main_controller_.primary_selected_node();
            if (node == null)
                return false;

            float r = 0.0f, g = 0.0f, b = 0.0f, alpha = 0.0f;
            dummy_render_ctx_.set_project(main_controller_.project());
            if (!node.param_value_as_color(dummy_render_ctx_, ref r, ref g, ref b, ref alpha, group_index, prop_index))
                return false;
            out_r = r; out_g = g; out_b = b; out_alpha = alpha;
            return true;
        }
        public bool prop_editable(uint group_index, uint prop_index)
        {
            return true;
        }
        /// <summary>
        /// A bound is reported only for UINT parameters, and only when the node defines one.
        /// </summary>
        public bool prop_uint_minval(ref uint out_, uint group_index, uint prop_index)
        {
            Node node = main_controller_.primary_selected_node();
            if (node == null)
                return false;

            
                Node.e_param_type paramtype = (Node.e_param_type)node.formal_param_type(group_index, prop_index);
                switch (paramtype)
                {
                    case Node.e_param_type.NONE:
                    case Node.e_param_type.FLOAT:
                    case Node.e_param_type.RGB:
                    case Node.e_param_type.ENUM:
                    case Node.e_param_type.BOOL:
                        return false;
                    case Node.e_param_type.UINT:
                        {
                            uint value = 0;
                            if (!node.formal_param_uint_minval(ref value, group_index, prop_index))
                                return false;
                            out_ = value;
                            return true;
                        }
                    default:
                        return false;
                }
        }
        public bool prop_uint_maxval(ref uint out_, uint group_index, uint prop_index)
        {
            Node node = main_controller_.primary_selected_node();
            if (node == null)
                return false;


                Node.e_param_type paramtype = (Node.e_param_type)node.formal_param_type(group_index, prop_index);
                switch (paramtype)
                {
                    case Node.e_param_type.NONE:
                    case Node.e_param_type.FLOAT:
                    case Node.e_param_type.RGB:
                    case Node.e_param_type.ENUM:
                    case Node.e_param_type.BOOL:
                        return false;
                    case Node.e_param_type.UINT:
                        {
                            uint value = 0;
                            if (!node.formal_param_uint_maxval(ref value, group_index, prop_index))
                                return false;
                            out_ = value;
                            return true;
                        }
                    default:
                        return false;
                }
        }
        /// <summary>
        /// Reads the bound without the render context. Returns false for non-float parameters or
        /// when the node declares no minimum.
        /// </summary>
        public bool prop_float_minval(ref float out_, uint group_index, uint prop_index)
        {
            Node node = main_controller_.primary_selected_node();
            if (node == null)
                return false;

            
                Node.e_param_type paramtype = (Node.e_param_type)node.formal_param_type(group_index, prop_index);
                if (paramtype != Node.e_param_type.FLOAT)
                    return false;
                if (!node.formal_param_float_has_minval(group_index, prop_index))
                    return false;
                out_ = node.formal_param_float_minval(group_index, prop_index);
                return true;
        }
        public bool prop_float_maxval(ref float out_, uint group_index, uint prop_index)
        {
            Node node = main_controller_.primary_selected_node();
            if (node == null)
                return false;


                Node.e_param_type paramtype = (Node.e_param_type)node.formal_param_type(group_index, prop_index);
                if (paramtype != Node.e_param_type.FLOAT)
                    return false;
                if (!node.formal_param_float_has_maxval(group_index, prop_index))
                    return false;
                out_ = node.formal_param_float_maxval(group_index, prop_index);
                return true;
        }
        /// <summary>
        /// Zero choices when nothing is selected.
        /// </summary>
        public uint prop_enum_count(uint group_index, uint prop_index)
        {
            IntPtr node = main_controller_.primary_selected_node_nativeptr();
            if (node == IntPtr.Zero)
                return 0;

            return Node.node_formal_param_enum_count(node, group_index, prop_index);
        }
        /// <summary>
        /// Choice names are read into a buffer of 128 characters.
        /// </summary>
        public string prop_enum_name(uint group_index, uint prop_index, uint enum_index)
        {
            IntPtr node = main_controller_.primary_selected_node_nativeptr();
            if (node == IntPtr.Zero)
                return "";

            StringBuilder name = new StringBuilder(128);
            Node.node_formal_param_enum_name(node, group_index, prop_index, enum_index, name, name.Capacity);
            return name.ToString();
        }

        /// <summary>
        /// Only RGB parameters react. The current color is read and offered in the color dialog,
        /// then written back with its original alpha, because the dialog returns only red, green
        /// and blue. A failed read or a declined dialog returns false and leaves the value
        /// unchanged, and every other type returns false too.
        /// </summary>
        public bool prop_edit_triggered(uint group_index, uint prop_index)
        {
            Node node = main_controller_.primary_selected_node();
            if (node == null)
                return false;
 

                Node.e_param_type paramtype = (Node.e_param_type)node.formal_param_type(group_index, prop_index);
                switch (paramtype)
                {
                    case Node.e_param_type.RGB:
                        {
                            float r = 0.0f, g = 0.0f, b = 0.0f, alpha = 0.0f;
                            dummy_render_ctx_.set_project(main_controller_.project());
                            if (!node.param_value_as_color(dummy_render_ctx_, ref r, ref g, ref b, ref alpha, group_index, prop_index))
                                return false;
                            if (!main_controller_.show_colorsel_dlg(ref r, ref g, ref b))
                                return false;

                            node.set_param_value_color(group_index, prop_index, r, g, b, alpha);
                            main_controller_.redraw_preview();
                            main_controller_.redraw_nodeview();  
                        }
                        return true;              
                }
            
            return false;
        }
        /// <summary>
        /// Reports false for every parameter, whether or not a node is selected.
        /// </summary>
        public bool prop_curveable_time(uint group_index, uint prop_index)
        {
            Node node = main_controller_.primary_selected_node();
            if (node == null)
                return false;
            return false;
        }
        public bool prop_curve_time_enabled(uint group_index, uint prop_index)
        {
            Node node = main_controller_.primary_selected_node();
            if (node == null)
                return false;
            return false;
        }
        public void prop_curveedit_time_triggered(uint group_index, uint prop_index)
        {
        }
        /// <summary>
        /// Passed straight to the main controller without checking the selection.
        /// </summary>
        public void prop_curveedit_triggered(uint group_index, uint prop_index)
        {
            main_controller_.prop_curveedit_triggered(group_index, prop_index);
        }
        /// <summary>
        /// Applies a slider value. UINT parameters take it directly and redraw only the preview.
        /// FLOAT parameters with both bounds reverse the mapping in prop_value_uint: with min 0,
        /// max 10 and value 128, 0 + 128 * 10 / 255 gives about 5.02. Other types and floats
        /// without both bounds are ignored.
        /// </summary>
        public void uint_value_changed(uint group_index, uint prop_index, uint value)
        {
            Node node = main_controller_.primary_selected_node();
            if (node == null)
                return;

            Node.e_param_type paramtype = (Node.e_param_type)node.formal_param_type(group_index, prop_index);
            switch (paramtype)
            {
                case Node.e_param_type.UINT:
                    {
                        node.set_param_value_uint(group_index, prop_index, value);
                        main_controller_.redraw_preview();
                    } break;
                case Node.e_param_type.FLOAT:
                    {
                        if (node.formal_param_float_has_minval(group_index, prop_index) &&
                            node.formal_param_float_has_maxval(group_index, prop_index))
                        {
                            float minvalue = node.formal_param_float_minval(group_index, prop_index);
                            float maxvalue = node.formal_param_float_maxval(group_index, prop_index);
                            float valuerange = maxvalue - minvalue;
                            float value_f = minvalue + value * valuerange / 255.0f;
                            node.set_param_value_float(group_index, prop_index, value_f);
                            main_controller_.redraw_preview();
                            main_controller_.redraw_nodeview();
                        }
                    } break;                
            }
        }
        /// <summary>
        /// Writes the float through the native call with no type or range check of its own.
        /// </summary>
        public void float_value_changed(uint group_index, uint prop_index, float value)
        {
            IntPtr node = main_controller_.primary_selected_node_nativeptr();
            if (node == IntPtr.Zero)
                return;

            Node.node_set_param_value_float(node, group_index, prop_index, value);
            main_controller_.redraw_preview();
            main_controller_.redraw_nodeview(); 
        }
        public void rgb_value_changed(uint group_index, uint prop_index, float r, float g, float b, float alpha)
        {
            IntPtr node = main_controller_.primary_selected_node_nativeptr();
            if (node == IntPtr.Zero)
                return;

            Node.node_set_param_value_color(node, group_index, prop_index, r, g, b, alpha);
            main_controller_.redraw_preview();
            main_controller_.redraw_nodeview();     
        }

        /// <summary>
        /// The panel sends a choice index, which is turned into the choice name and stored under
        /// the parameter's name. An empty name makes the call do nothing, with no redraw.
        /// </summary>
        public void enum_value_changed(uint group_index, uint prop_index, uint value)
        {
                Node node = main_controller_.primary_selected_node();
                if (node == null)
                    return;

                string enum_name = node.formal_param_enum_name(group_index, prop_index, value);
                if (enum_name.Length > 0)
                {
                    string param_name = node.formal_param_name(group_index, prop_index);
                    node.set_param_value(param_name, enum_name);
                    main_controller_.redraw_preview();
                    main_controller_.redraw_nodeview();
                }
        }
        /// <summary>
        /// Booleans are stored as the strings "true" or "false" under the parameter's name, which
        /// is read into a buffer of 256 characters.
        /// </summary>
        public void bool_value_changed(uint group_index, uint prop_index, bool value)
        {
            IntPtr node = main_controller_.primary_selected_node_nativeptr();
            if (node == IntPtr.Zero)
                return;
            StringBuilder name = new StringBuilder(256);
            Node.node_formal_param_name(node, group_index, prop_index, name, name.Capacity);
            Node.node_set_param_value(node, name.ToString(), value ? "true" : "false");
            main_controller_.redraw_preview();
            main_controller_.redraw_nodeview();
        }


    
    }
}
