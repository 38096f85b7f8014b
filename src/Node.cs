/*
 * Wraps one node of a native graph engine, reached through cdecl entry points in engine.dll,
 * behind a managed handle that the rest of the editor uses for creation, wiring, parameters,
 * layout and evaluation. Each instance holds one native pointer; nearly every instance method
 * first runs check_ptr, then forwards to the matching extern. Int results are turned into bool by
 * testing for non-zero, and strings come back through StringBuilder buffers whose capacity is
 * passed to the engine as the size. Display position and size are also cached on the managed side,
 * read from the engine when a wrapper is built around an existing pointer or copy, and written
 * through by the set_display_* methods. A node lives until delete() frees it, after which every
 * guarded method throws.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace editorwpf
{
    /// <summary>
    /// Holds one native node pointer plus a managed cache of its display rectangle and a drag flag.
    /// Instances built around pointers that the engine returns (from connection lookups, for
    /// example) are new wrapper objects each time, so two wrappers can share one native node and
    /// compare unequal as references.
    /// </summary>
    class Node
    {
        internal enum e_connection_type {NONE, SCALAR, GREYSTREAM, RGBSTREAM, SCALAR_COLOR_RGB};
        internal enum e_displaypos_align {LEFT, RIGHT, TOP, BOTTOM};
        /// <summary>
        /// Same member order as the other enums here: NONE is 0, so UINT is 1, FLOAT 2, RGB 3, ENUM
        /// 4 and BOOL 5 when a caller casts a uint type code to this enum.
        /// </summary>
        internal enum e_param_type {NONE, UINT, FLOAT, RGB, ENUM, BOOL};
        /// <summary>
        /// param_value casts the engine's uint return straight to this enum, so 0 reads as STRING
        /// and 1 as FLOAT.
        /// </summary>
        internal enum e_paramvalue_ret {STRING, FLOAT};

        /// <summary>
        /// Each extern uses the cdecl calling convention; those marked CharSet.Unicode marshal
        /// string arguments and StringBuilder buffers as UTF-16 text.
        /// </summary>
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr node_create();
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr node_deep_copy(IntPtr node);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr node_create_with_type(uint node_type);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void node_delete(IntPtr node);
        /// <summary>
        /// Returns IntPtr.Zero when no node could be made for the given type name; create_node
        /// turns that into null.
        /// </summary>
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static extern IntPtr node_create_by_type_name(string node_type_name);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr node_copy_from_without_connections(IntPtr node);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern uint node_type(IntPtr node);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void node_set_type(IntPtr node, uint type);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int node_is_generator(IntPtr node);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static extern void node_type_name(IntPtr node, StringBuilder ret, int size);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int node_type_is_disabled(IntPtr node);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern uint node_category(IntPtr node);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static extern void node_category_name(IntPtr node, StringBuilder ret, int size);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern uint node_bmpresource_id(IntPtr node);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint node_all_categories_count(int generators);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern void node_all_categories_name(StringBuilder ret, int size, int generators, uint index);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern void node_all_categories_description(StringBuilder ret, int size, int generators, uint index);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static extern void node_type_description(StringBuilder ret, int size, uint type);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern uint node_max_output_connections(IntPtr node);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern uint node_output_count(IntPtr node);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static extern void node_output_name(IntPtr node, StringBuilder ret, int size, uint output_index);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static extern void node_output_description(IntPtr node, uint output_index, StringBuilder ret, int size);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern uint node_output_type(IntPtr node, uint output_index);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern uint node_input_count(IntPtr node);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern uint node_input_type(IntPtr node, uint input_index);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static extern void node_input_name(IntPtr node, StringBuilder ret, int size, uint input_index);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static extern void node_input_description(IntPtr node, StringBuilder ret, int size, uint input_index);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static extern void node_set_output_for_input_keyed(IntPtr node, string key, IntPtr other);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void node_set_output_for_input_indexed(IntPtr node, uint input_index, IntPtr other);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static extern IntPtr node_outputnode_for_inputname(IntPtr node, string key);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr node_outputnode_for_input_at(IntPtr node, uint input_index);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void node_remove_all_outputs_for_input(IntPtr node, IntPtr other);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int node_remove_first_output_for_input(IntPtr node, IntPtr other);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void node_add_input_for_output(IntPtr node, uint output_index, IntPtr other);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void node_remove_input_for_output_node(IntPtr node, uint output_index, IntPtr other);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void node_remove_input_for_output_connidx(IntPtr node, uint output_index, uint conn_index);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void node_replace_input_for_output(IntPtr node, uint output_index, uint conn_index, IntPtr other);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern uint node_input_count_for_output(IntPtr node, uint output_index);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr node_input_for_output(IntPtr node, uint output_index, uint conn_index);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void node_remove_all_inputs_for_output(IntPtr node, IntPtr other);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern uint node_param_count(IntPtr node);
        /// <summary>
        /// The engine fills both the text buffer and the float; the uint it returns tells which of
        /// the two the caller should read.
        /// </summary>
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static extern uint node_param_value_keyed(IntPtr node, IntPtr ctx, StringBuilder str_out, int size, ref float fout, string key);
        /// <summary>
        /// Declared internal, so other code in the assembly can call it directly with a raw
        /// pointer, which skips the check_ptr guard the wrapper methods apply.
        /// </summary>
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern uint node_param_value_indexed(IntPtr node, IntPtr ctx, StringBuilder str_out, int size, ref float fout, uint groupidx, uint paramidx);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int node_param_value_as_uint(IntPtr node, IntPtr ctx, ref uint out_, uint group_index, uint param_index);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int node_param_enum_value(IntPtr node, IntPtr ctx, ref uint out_, uint group_index, uint param_index);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int node_param_value_as_float(IntPtr node, IntPtr ctx, ref float out_, uint group_index, uint param_index);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int node_param_value_as_color(IntPtr node, IntPtr ctx, ref float out_r, ref float out_g, ref float out_b, ref float out_alpha, uint group_index, uint param_index);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static extern IntPtr node_param_curve_keyed(IntPtr node, string key);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr node_param_curve_indexed(IntPtr node, uint group_index, uint param_index);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern void node_set_param_value(IntPtr node, string key, string value);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void node_set_param_value_uint(IntPtr node, uint group_index, uint param_index, uint value);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void node_set_param_value_float(IntPtr node, uint group_index, uint param_index, float value);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void node_set_param_value_color(IntPtr node, uint group_index, uint param_index, float r, float g, float b, float alpha);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static extern void node_set_param_curve_keyed(IntPtr node, string key, IntPtr curve);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void node_set_param_curve_indexed(IntPtr node, uint group_index, uint param_index, IntPtr curve);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static extern int node_param_timecurve_present(IntPtr node, string key);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static extern void node_set_param_timecurve(IntPtr node, string key, IntPtr curve);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static extern void node_param_timecurve_keyed(IntPtr node, IntPtr curve, string key);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static extern void node_remove_param_timecurve(IntPtr node, string key);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static extern void node_endisable_param_timecurve(IntPtr node, string key, int enable);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static extern int node_param_timecurve_enabled(IntPtr node, string key);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint node_formal_param_group_count(IntPtr node);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern void node_formal_param_group_name(IntPtr node, uint group_index, StringBuilder ret, int size);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint node_formal_param_count(IntPtr node, uint group_index);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern void node_formal_param_name(IntPtr node, uint group_index, uint param_index, StringBuilder ret, int size);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static extern void node_formal_param_description(IntPtr node, uint group_index, uint param_index, StringBuilder ret, int size);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static extern uint node_formal_param_type_keyed(IntPtr node, string key);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint node_formal_param_type_indexed(IntPtr node, uint group_index, uint param_index);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int node_formal_param_uint_has_minval(IntPtr node, uint group_index, uint param_index);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern uint node_formal_param_uint_minval(IntPtr node, uint group_index, uint param_index);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int node_formal_param_uint_has_maxval(IntPtr node, uint group_index, uint param_index);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern uint node_formal_param_uint_maxval(IntPtr node, uint group_index, uint param_index);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int node_formal_param_float_has_minval(IntPtr node, uint group_index, uint param_index);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern float node_formal_param_float_minval(IntPtr node, uint group_index, uint param_index);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int node_formal_param_float_has_maxval(IntPtr node, uint group_index, uint param_index);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern float node_formal_param_float_maxval(IntPtr node, uint group_index, uint param_index);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint node_formal_param_enum_count(IntPtr node, uint group_index, uint param_index);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern void node_formal_param_enum_name(IntPtr node, uint group_index, uint param_index, uint enum_index, StringBuilder ret, int size);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int node_formal_param_time_curveable_indexed(IntPtr node, uint group_index, uint param_index);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static extern int node_formal_param_time_curveable_keyed(IntPtr node, string key);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int node_is_disabled(IntPtr node);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void node_set_disabled(IntPtr node, int disable);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void node_disable(IntPtr node);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void node_enable(IntPtr node);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int node_display_x(IntPtr node);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int node_display_y(IntPtr node);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int node_display_w(IntPtr node);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int node_display_h(IntPtr node);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void node_set_display_x(IntPtr node, int val);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void node_set_display_y(IntPtr node, int val);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void node_set_display_w(IntPtr node, int val);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void node_set_display_h(IntPtr node, int val);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int node_is_primary_selected(IntPtr node);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void node_set_primary_selected(IntPtr node, int selected);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int node_is_secondary_selected(IntPtr node);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void node_set_secondary_selected(IntPtr node, int selected);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern void node_name(IntPtr node, StringBuilder ret, int size);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern void node_set_name(IntPtr node, string name);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void node_move_display_pos(IntPtr node, int delta_x, int delta_y);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void node_move_display_pos_leftedge(IntPtr node, int delta, int min_width);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void node_move_display_pos_topedge(IntPtr node, int delta, int min_height);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void node_move_display_pos_rightedge(IntPtr node, int delta, int min_width);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void node_move_display_pos_bottomedge(IntPtr node, int delta, int min_height);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int node_minimized(IntPtr node);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void node_toggle_minimized(IntPtr node);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void node_align_with(IntPtr node, uint align, IntPtr other);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int node_is_caching_dirty(IntPtr node, int for_thumbnail);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int node_dirty(IntPtr node);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void node_reset_dirty(IntPtr node);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void node_render(IntPtr node, IntPtr ctx);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern float node_scalar_value(IntPtr node, IntPtr ctx);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void node_color_rgb_value(IntPtr node, IntPtr ctx, ref float r, ref float g, ref float b);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        static extern void node_string_value(IntPtr node, IntPtr ctx, StringBuilder ret, int size);

        /// <summary>
        /// The ranges are inclusive: 0..35 gives 36 types and 1000..1091 gives 92, as COUNT says.
        /// These are static fields, not const, so any code can reassign them at runtime.
        /// </summary>
        internal static uint NODETYPE_GEN_FIRST = 0, NODETYPE_GEN_LAST = 35, NODETYPE_GEN_COUNT = 36;
        /// <summary>
        /// IDB_NEWNODE_* values are plain numbers kept alongside the type ranges; like the ranges
        /// they are mutable statics.
        /// </summary>
        internal static uint NODETYPE_OP_FIRST = 1000, NODETYPE_OP_LAST = 1091, NODETYPE_OP_COUNT = 92;
        internal static uint IDB_NEWNODE_GEN_BASE = 105;
        internal static uint IDB_NEWNODE_OP_BASE = 300;
        internal static uint IDB_NEWNODE_GEN_RGB = 105;
        internal static uint IDB_NEWNODE_OP_BLUR = 305;

        /// <summary>
        /// IntPtr.Zero means there is no native node: check_ptr throws for it and delete() does
        /// nothing for it.
        /// </summary>
        private IntPtr node_ = IntPtr.Zero;
        /// <summary>
        /// Purely managed state; it is never sent to the engine and starts false for every new
        /// wrapper.
        /// </summary>
        private bool is_dragging_ = false;
        /// <summary>
        /// Cached copy of the native display rectangle; the display_* getters return these fields
        /// without calling the engine.
        /// </summary>
        private int display_x_ = 0;
        private int display_y_ = 0;
        private int display_w_ = 0;
        private int display_h_ = 0;

        /// <summary>
        /// Returns the raw pointer, which may be IntPtr.Zero; callers that pass it to the engine
        /// must check for that themselves.
        /// </summary>
        internal IntPtr native_ptr() {
            return node_;
        }
        /// <summary>
        /// Drops the pointer without calling node_delete, so the native node is left untouched;
        /// after this, guarded methods throw and delete() becomes a no-op.
        /// </summary>
        internal void reset_native_ptr() {
            node_ = IntPtr.Zero;
        }
        /// <summary>
        /// Guard used at the top of almost every instance method; it throws
        /// InvalidOperationException rather than letting a zero pointer reach the engine.
        /// </summary>
        private void check_ptr() {
            if(node_ == IntPtr.Zero) {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Creates a fresh native node but does not read its display values, so the cached
        /// rectangle stays 0,0,0,0 until set_display_* is called.
        /// </summary>
        internal Node()
        {
            node_ = node_create();
        }
        /// <summary>
        /// Wraps an existing pointer and, only when it is non-zero, copies the native display
        /// rectangle into the cache; a zero pointer yields a wrapper whose guarded methods all
        /// throw.
        /// </summary>
        internal Node(IntPtr ptr)
        {
            node_ = ptr;
            if (node_ != IntPtr.Zero) {
                display_x_ = node_display_x(node_);
                display_y_ = node_display_y(node_);
                display_w_ = node_display_w(node_);
                display_h_ = node_display_h(node_);
            }
        }
        /// <summary>
        /// Deep-copies the other node in the engine; if the other wrapper has no native node, this
        /// one is left with IntPtr.Zero. The cached rectangle is not read from the copy and stays
        /// all zero.
        /// </summary>
        internal Node(Node other)
        {
            var oth_ptr = other.native_ptr();
            if (oth_ptr == IntPtr.Zero) {
                return;
            }
            node_ = node_deep_copy(oth_ptr);
        }
        /// <summary>
        /// Like the parameterless constructor, the cache is not filled from the new native node.
        /// </summary>
        internal Node(uint node_type)
        {
            node_ = node_create_with_type(node_type);
        }
        internal bool is_dragging() { return is_dragging_; }
        internal void set_is_dragging(bool val) { is_dragging_ = val; }

        /// <summary>
        /// Frees the native node once and zeroes the pointer, so a second call returns early
        /// instead of freeing twice.
        /// </summary>
        internal void delete()
        {
            if(node_ == IntPtr.Zero) {
                return;
            }
            node_delete(node_);
            node_ = IntPtr.Zero;
        }
        /// <summary>
        /// Returns null instead of throwing when the engine cannot create the named type; otherwise
        /// the wrapper is built through the IntPtr constructor, so its display cache is filled.
        /// </summary>
        internal static Node create_node(string node_type_name) {
            var ptr = node_create_by_type_name(node_type_name);
            if(ptr == IntPtr.Zero) {
                return null;
            }
            return new Node(ptr);
        }

        /// <summary>
        /// Replaces this wrapper's native node with a copy of the other's. When the other has no
        /// native node, nothing happens and this node is kept.
        /// </summary>
        internal void copy_from_without_connections(Node other) {
            if(other.node_ == IntPtr.Zero) {
                return;
            }
            // The old native node is freed before the copy is made; without this it would be
            // leaked, since node_ is overwritten on the next line. This wrapper may hold
            // IntPtr.Zero here, which is why there is no check_ptr.
            if(node_ != IntPtr.Zero) {
                node_delete(node_);
            }
            node_ = node_copy_from_without_connections(other.node_);
            // The cache is refreshed from the copy so the display getters match it; no zero check
            // is made on the new pointer first.
            display_x_ = node_display_x(node_);
            display_y_ = node_display_y(node_);
            display_w_ = node_display_w(node_);
            display_h_ = node_display_h(node_);
        }

        internal uint type() {
            check_ptr();
            return node_type(node_);
        }
        internal void set_type(uint type) {
            check_ptr();
            node_set_type(node_, type);
        }
        /// <summary>
        /// The engine returns an int flag; any non-zero value counts as true.
        /// </summary>
        internal bool is_generator() {
            check_ptr();
            var ret = node_is_generator(node_);
            return ret != 0;
        }
        internal string type_name() {
            check_ptr();
            // Each string getter allocates its own buffer; the capacity (256 here, 128 or 1024
            // elsewhere) is the size the engine is told it may write.
            var sb = new StringBuilder(256);
            node_type_name(node_, sb, sb.Capacity);
            return sb.ToString();
        }
        /// <summary>
        /// Same non-zero-is-true rule as elsewhere, written out as an if.
        /// </summary>
        internal bool type_is_disabled() {
            check_ptr();
            var ret = node_type_is_disabled(node_);
            if(ret == 0) {
                return false;
            }
            return true;
        }
        internal uint category() {
            check_ptr();
            return node_category(node_);
        }
        internal string category_name() {
            check_ptr();
            var sb = new StringBuilder(256);
            node_category_name(node_, sb, sb.Capacity);
            return sb.ToString();
        }

        internal uint bmpresource_id() {
            check_ptr();
            return node_bmpresource_id(node_);
        }

        /// <summary>
        /// Static: it needs no node, and the bool is sent to the engine as 1 or 0 to choose between
        /// the generator and the operator category lists.
        /// </summary>
        internal static uint all_categories_count(bool generators) {
            return node_all_categories_count(generators ? 1 : 0);
        }
        internal static string all_categories_name(bool generators, uint index) {
            var sb = new StringBuilder(256);
            node_all_categories_name(sb, sb.Capacity, generators ? 1 : 0, index);
            return sb.ToString();
        }
        internal static string all_categories_description(bool generators, uint index) {
            var sb = new StringBuilder(256);
            node_all_categories_description(sb, sb.Capacity, generators ? 1 : 0, index);
            return sb.ToString();
        }
        /// <summary>
        /// Static lookup by type code; no node instance is needed.
        /// </summary>
        internal static string type_description(uint type) {
            var sb = new StringBuilder(1024);
            node_type_description(sb, sb.Capacity, type);
            return sb.ToString();
        }
        internal uint max_output_connections() {
            check_ptr();
            return node_max_output_connections(node_);
        }
        internal uint output_count() {
            check_ptr();
            return node_output_count(node_);
        }
        /// <summary>
        /// Output and input indexes are passed through unchecked; callers should keep them below
        /// output_count() or input_count().
        /// </summary>
        internal string output_name(uint output_index) {
            check_ptr();
            var sb = new StringBuilder(128);
            node_output_name(node_, sb, sb.Capacity, output_index);
            return sb.ToString();
        }
        internal string output_description(uint output_index) {
            check_ptr();
            var sb = new StringBuilder(1024);
            node_output_description(node_, output_index, sb, sb.Capacity);
            return sb.ToString();
        }
        internal uint output_type(uint output_index) {
            check_ptr();
            return node_output_type(node_, output_index);
        }
        internal uint input_count() {
            check_ptr();
            return node_input_count(node_);
        }
        internal string input_name(uint input_index) {
            check_ptr();
            var sb = new StringBuilder(128);
            node_input_name(node_, sb, sb.Capacity, input_index);
            return sb.ToString();
        }
        internal string input_description(uint input_index) {
            check_ptr();
            var sb = new StringBuilder(1024);
            node_input_description(node_, sb, sb.Capacity, input_index);
            return sb.ToString();
        }
        internal uint input_type(uint input_index) {
            check_ptr();
            return node_input_type(node_, input_index);
        }
        /// <summary>
        /// Connects by input name and requires a live source node: a null node or one without a
        /// native pointer throws.
        /// </summary>
        internal void set_output_for_input(string key, Node node) {
            check_ptr();
            if(node == null) {
                throw new InvalidOperationException();
            }
            if(node.node_ == IntPtr.Zero) {
                throw new InvalidOperationException();
            }
            node_set_output_for_input_keyed(node_, key, node.node_);
        }
        /// <summary>
        /// Unlike the keyed overload, a null node is allowed here and is sent to the engine as
        /// IntPtr.Zero; a non-null node whose pointer is zero is sent the same way.
        /// </summary>
        internal void set_output_for_input(uint input_index, Node node) {
            check_ptr();
            var node_ptr = IntPtr.Zero;
            if (node != null)
            {
                node_ptr = node.node_;
            }
            node_set_output_for_input_indexed(node_, input_index, node_ptr);
        }
        /// <summary>
        /// A null key throws; an unconnected input comes back from the engine as IntPtr.Zero and is
        /// returned as null.
        /// </summary>
        internal Node outputnode_for_inputname(string key) {
            check_ptr();
            if(key == null) {
                throw new InvalidOperationException();
            }
            var ret_ptr = node_outputnode_for_inputname(node_, key);
            if(ret_ptr == IntPtr.Zero) {
                return null;
            }
            // Each lookup builds a new wrapper around the pointer, with its own display cache read
            // at this moment.
            return new Node(ret_ptr);
        }
        internal Node outputnode_for_input_at(uint input_index) {
            check_ptr();
            var ret_ptr = node_outputnode_for_input_at(node_, input_index);
            if (ret_ptr == IntPtr.Zero)
            {
                return null;
            }
            return new Node(ret_ptr);
        }
        /// <summary>
        /// Both this node and the given node must have native pointers, or
        /// InvalidOperationException is thrown before the engine is called.
        /// </summary>
        internal void remove_all_outputs_for_input(Node node) {
            check_ptr();
            if(node == null) {
                throw new InvalidOperationException();
            }
            if(node.node_ == IntPtr.Zero) {
                throw new InvalidOperationException();
            }
            node_remove_all_outputs_for_input(node_, node.node_);
        }
        /// <summary>
        /// The engine's int result becomes the return value, true when it is non-zero.
        /// </summary>
        internal bool remove_first_output_for_input(Node node) {
            check_ptr();
            if(node == null) {
                throw new InvalidOperationException();
            }
            if(node.node_ == IntPtr.Zero) {
                throw new InvalidOperationException();
            }
            var ret = node_remove_first_output_for_input(node_, node.node_);
            return ret != 0;
        }
        internal void add_input_for_output(uint output_index, Node node) {
            check_ptr();
            if(node == null) {
                throw new InvalidOperationException();
            }
            if(node.node_ == IntPtr.Zero) {
                throw new InvalidOperationException();
            }
            node_add_input_for_output(node_, output_index, node.node_);
        }
        /// <summary>
        /// Removes a connection on the given output identified by the connected node; the overload
        /// below identifies it by its connection index instead and needs no second node.
        /// </summary>
        internal void remove_input_for_output(uint output_index, Node node) {
            check_ptr();
            if(node == null) {
                throw new InvalidOperationException();
            }
            if(node.node_ == IntPtr.Zero) {
                throw new InvalidOperationException();
            }
            node_remove_input_for_output_node(node_, output_index, node.node_);
        }
        internal void remove_input_for_output(uint output_index, uint conn_index) {
            check_ptr();
            node_remove_input_for_output_connidx(node_, output_index, conn_index);
        }
        /// <summary>
        /// Swaps the node at conn_index on output_index for the given one; the replacement must be
        /// non-null with a native pointer.
        /// </summary>
        internal void replace_input_for_output(uint output_index, uint conn_index, Node node) {
            check_ptr();
            if(node == null) {
                throw new InvalidOperationException();
            }
            if(node.node_ == IntPtr.Zero) {
                throw new InvalidOperationException();
            }
            node_replace_input_for_output(node_, output_index, conn_index, node.node_);
        }
        internal uint input_count_for_output(uint output_index) {
            check_ptr();
            return node_input_count_for_output(node_, output_index);
        }
        /// <summary>
        /// Enumerate connections with conn_index from 0 to input_count_for_output(output_index) -
        /// 1; a zero pointer from the engine is returned as null.
        /// </summary>
        internal Node input_for_output(uint output_index, uint conn_index) {
            check_ptr();
            var ret_ptr = node_input_for_output(node_, output_index, conn_index);
            if(ret_ptr == IntPtr.Zero) {
                return null;
            }
            return new Node(ret_ptr);
        }
        internal void remove_all_inputs_for_output(Node node) {
            check_ptr();
            if(node == null) {
                throw new InvalidOperationException();
            }
            if(node.node_ == IntPtr.Zero) {
                throw new InvalidOperationException();
            }
            node_remove_all_inputs_for_output(node_, node.node_);
        }
        internal uint param_count() {
            check_ptr();
            return node_param_count(node_);
        }
        /// <summary>
        /// The context must be non-null and hold a native pointer, or InvalidOperationException is
        /// thrown before the engine is called.
        /// </summary>
        internal e_paramvalue_ret param_value(RenderCtx ctx, ref string str_out, ref float fout, string key) {
            check_ptr();
            if(ctx == null) {
                throw new InvalidOperationException();
            }
            var ctx_ptr = ctx.native_ptr();
            if(ctx_ptr == IntPtr.Zero) {
                throw new InvalidOperationException();
            }
            // str_out is overwritten with the buffer contents even when the result is FLOAT, so it
            // may then hold an empty or unrelated string.
            var sb = new StringBuilder(256);
            var ret = node_param_value_keyed(node_, ctx_ptr, sb, sb.Capacity, ref fout, key);
            str_out = sb.ToString();
            // No range check: a return of 0 gives STRING, 1 gives FLOAT, and any other value
            // becomes an enum value with no name.
            return (e_paramvalue_ret)ret;
        }
        /// <summary>
        /// Same flow as the keyed overload, but the parameter is found by group and position inside
        /// the group.
        /// </summary>
        internal e_paramvalue_ret param_value(RenderCtx ctx, ref string str_out, ref float fout, uint group_index, uint param_index) {
            check_ptr();
            if(ctx == null) {
                throw new InvalidOperationException();
            }
            var ctx_ptr = ctx.native_ptr();
            if(ctx_ptr == IntPtr.Zero) {
                throw new InvalidOperationException();
            }
            var sb = new StringBuilder(256);
            var ret = node_param_value_indexed(node_, ctx_ptr, sb, sb.Capacity, ref fout, group_index, param_index);
            str_out = sb.ToString();
            return (e_paramvalue_ret)ret;
        }
        /// <summary>
        /// The bool return is the engine's success flag; out_ is passed by ref, so if the engine
        /// does not write it the caller's value stays as it was.
        /// </summary>
        internal bool param_value_as_uint(RenderCtx ctx, ref uint out_, uint group_index, uint param_index) {
            check_ptr();
            if(ctx == null) {
                throw new InvalidOperationException();
            }
            var ctx_ptr = ctx.native_ptr();
            if(ctx_ptr == IntPtr.Zero) {
                throw new InvalidOperationException();
            }
            var ret = node_param_value_as_uint(node_, ctx_ptr, ref out_, group_index, param_index);
            return ret != 0;
        }
        /// <summary>
        /// Reads the selected enum entry for an ENUM parameter; its names come from
        /// formal_param_enum_name with the same group and parameter indexes.
        /// </summary>
        internal bool param_enum_value(RenderCtx ctx, ref uint out_, uint group_index, uint param_index) {
            check_ptr();
            if(ctx == null) {
                throw new InvalidOperationException();
            }
            var ctx_ptr = ctx.native_ptr();
            if(ctx_ptr == IntPtr.Zero) {
                throw new InvalidOperationException();
            }
            var ret = node_param_enum_value(node_, ctx_ptr, ref out_, group_index, param_index);
            return ret != 0;
        }
        internal bool param_value_as_float(RenderCtx ctx, ref float out_, uint group_index, uint param_index) {
            check_ptr();
            if(ctx == null) {
                throw new InvalidOperationException();
            }
            var ctx_ptr = ctx.native_ptr();
            if(ctx_ptr == IntPtr.Zero) {
                throw new InvalidOperationException();
            }
            var ret = node_param_value_as_float(node_, ctx_ptr, ref out_, group_index, param_index);
            return ret != 0;
        }
        /// <summary>
        /// All four channels are passed by ref in one call; the result is true when the engine
        /// returns non-zero.
        /// </summary>
        internal bool param_value_as_color(RenderCtx ctx, ref float out_r, ref float out_g, ref float out_b, ref float out_alpha, uint group_index, uint param_index) {
            check_ptr();
            if(ctx == null) {
                throw new InvalidOperationException();
            }
            var ctx_ptr = ctx.native_ptr();
            if(ctx_ptr == IntPtr.Zero) {
                throw new InvalidOperationException();
            }
            var ret = node_param_value_as_color(node_, ctx_ptr, ref out_r, ref out_g, ref out_b, ref out_alpha, group_index, param_index);
            return ret != 0;
        }
        /// <summary>
        /// curve_out must already be a Curve object; it is refilled in place from the engine's
        /// pointer rather than replaced, so the ref only allows an existing instance to be passed.
        /// </summary>
        internal bool param_curve(ref Curve curve_out, string key) {
            check_ptr();
            if(curve_out == null) {
                throw new InvalidOperationException();
            }
            var curve_ptr = node_param_curve_keyed(node_, key);
            if(curve_ptr == IntPtr.Zero) {
                return false;
            }
            // Reached only for a non-zero pointer; when the parameter has no curve the method
            // returns false and curve_out is left as it was.
            curve_out.reinit_from_native_ptr(curve_ptr);
            return true;
        }
        /// <summary>
        /// Indexed twin of the keyed overload, with the same rules for null input and a missing
        /// curve.
        /// </summary>
        internal bool param_curve(ref Curve curve_out, uint group_index, uint param_index) {
            check_ptr();
            if(curve_out == null) {
                throw new InvalidOperationException();
            }
            var curve_ptr = node_param_curve_indexed(node_, group_index, param_index);
            if(curve_ptr == IntPtr.Zero) {
                return false;
            }
            curve_out.reinit_from_native_ptr(curve_ptr);
            return true;
        }
        /// <summary>
        /// Both key and value are required; null for either throws before reaching the engine,
        /// while empty strings are passed through.
        /// </summary>
        internal void set_param_value(string key, string value) {
            check_ptr();
            if(key == null) {
                throw new InvalidOperationException();
            }
            if (value == null)
            {
                throw new InvalidOperationException();
            }
            node_set_param_value(node_, key, value);
        }
        internal void set_param_value_uint(uint group_index, uint param_index, uint value) {
            check_ptr();
            node_set_param_value_uint(node_, group_index, param_index, value);
        }
        internal void set_param_value_float(uint group_index, uint param_index, float value) {
            check_ptr();
            node_set_param_value_float(node_, group_index, param_index, value);
        }
        internal void set_param_value_color(uint group_index, uint param_index, float r, float g, float b, float alpha) {
            check_ptr();
            node_set_param_value_color(node_, group_index, param_index, r, g, b, alpha);
        }
        /// <summary>
        /// The curve must be non-null and hold a native pointer; the key itself is not checked.
        /// </summary>
        internal void set_param_curve(string key, Curve curve) {
            check_ptr();
            if(curve == null) {
                throw new InvalidOperationException();
            }
            var ptr = curve.native_ptr();
            if(ptr == IntPtr.Zero) {
                throw new InvalidOperationException();
            }
            node_set_param_curve_keyed(node_, key, ptr);
        }
        internal void set_param_curve(uint group_index, uint param_index, Curve curve) {
            check_ptr();
            if(curve == null) {
                throw new InvalidOperationException();
            }
            var ptr = curve.native_ptr();
            if(ptr == IntPtr.Zero) {
                throw new InvalidOperationException();
            }
            node_set_param_curve_indexed(node_, group_index, param_index, ptr);
        }
        /// <summary>
        /// The non-zero engine flag becomes true.
        /// </summary>
        internal bool param_timecurve_present(string key) {
            check_ptr();
            var ret = node_param_timecurve_present(node_, key);
            return ret != 0;
        }
        internal void set_param_timecurve(string key, Curve curve) {
            check_ptr();
            if(curve == null) {
                throw new InvalidOperationException();
            }
            var ptr = curve.native_ptr();
            if(ptr == IntPtr.Zero) {
                throw new InvalidOperationException();
            }
            node_set_param_timecurve(node_, key, ptr);
        }
        /// <summary>
        /// Unlike param_curve, this needs a curve that already has a native pointer, hands that
        /// pointer to the engine to fill, and returns nothing to tell whether a time curve existed;
        /// check param_timecurve_present first.
        /// </summary>
        internal void param_timecurve(ref Curve curve_out, string key) {
            check_ptr();
            if(curve_out == null) {
                throw new InvalidOperationException();
            }
            var ptr = curve_out.native_ptr();
            if(ptr == IntPtr.Zero) {
                throw new InvalidOperationException();
            }
            node_param_timecurve_keyed(node_, ptr, key);
        }
        internal void remove_param_timecurve(string key) {
            check_ptr();
            node_remove_param_timecurve(node_, key);
        }
        /// <summary>
        /// The bool is sent as 1 or 0; the curve itself is kept, while remove_param_timecurve takes
        /// it away.
        /// </summary>
        internal void endisable_param_timecurve(string key, bool enable) {
            check_ptr();
            node_endisable_param_timecurve(node_, key, enable ? 1 : 0);
        }
        internal bool param_timecurve_enabled(string key) {
            check_ptr();
            var ret = node_param_timecurve_enabled(node_, key);
            return ret != 0;
        }
        /// <summary>
        /// The formal parameter schema is two levels deep: groups 0..group_count-1, each with
        /// parameters 0..formal_param_count(group)-1; every indexed parameter method takes this
        /// same pair.
        /// </summary>
        internal uint formal_param_group_count() {
            check_ptr();
            return node_formal_param_group_count(node_);
        }
        internal string formal_param_group_name(uint group_index) {
            check_ptr();
            var sb = new StringBuilder(256);
            node_formal_param_group_name(node_, group_index, sb, sb.Capacity);
            return sb.ToString();
        }
        internal uint formal_param_count(uint group_index) {
            check_ptr();
            return node_formal_param_count(node_, group_index);
        }
        internal string formal_param_name(uint group_index, uint param_index) {
            check_ptr();
            var sb = new StringBuilder(256);
            node_formal_param_name(node_, group_index, param_index, sb, sb.Capacity);
            return sb.ToString();
        }
        internal string formal_param_description(uint group_index, uint param_index) {
            check_ptr();
            var sb = new StringBuilder(1024);
            node_formal_param_description(node_, group_index, param_index, sb, sb.Capacity);
            return sb.ToString();
        }
        internal uint formal_param_type(uint group_index, uint param_index) {
            check_ptr();
            return node_formal_param_type_indexed(node_, group_index, param_index);
        }
        internal uint formal_param_type(string key) {
            check_ptr();
            return node_formal_param_type_keyed(node_, key);
        }
        internal bool formal_param_uint_has_minval(uint group_index, uint param_index) {
            check_ptr();
            var ret = node_formal_param_uint_has_minval(node_, group_index, param_index);
            return ret != 0;
        }
        /// <summary>
        /// Returns true in every case, so the bool carries no information; ask
        /// formal_param_uint_has_minval first to know whether the value is meaningful.
        /// </summary>
        internal bool formal_param_uint_minval(ref uint minval, uint group_index, uint param_index) {
            check_ptr();
            minval = node_formal_param_uint_minval(node_, group_index, param_index);
            return true;
        }
        internal bool formal_param_uint_has_maxval(uint group_index, uint param_index) {
            check_ptr();
            var ret = node_formal_param_uint_has_maxval(node_, group_index, param_index);
            return ret != 0;
        }
        /// <summary>
        /// As with the minimum, the return is always true; formal_param_uint_has_maxval tells
        /// whether a maximum exists.
        /// </summary>
        internal bool formal_param_uint_maxval(ref uint maxval, uint group_index, uint param_index) {
            check_ptr();
            maxval = node_formal_param_uint_maxval(node_, group_index, param_index);
            return true;
        }
        internal bool formal_param_float_has_minval(uint group_index, uint param_index) {
            check_ptr();
            var ret = node_formal_param_float_has_minval(node_, group_index, param_index);
            return ret != 0;
        }
        /// <summary>
        /// Returns the raw float with no flag; pair it with formal_param_float_has_minval.
        /// </summary>
        internal float formal_param_float_minval(uint group_index, uint param_index) {
            check_ptr();
            return node_formal_param_float_minval(node_, group_index, param_index);
        }
        internal bool formal_param_float_has_maxval(uint group_index, uint param_index) {
            check_ptr();
            var ret = node_formal_param_float_has_maxval(node_, group_index, param_index);
            return ret != 0;
        }
        internal float formal_param_float_maxval(uint group_index, uint param_index) {
            check_ptr();
            return node_formal_param_float_maxval(node_, group_index, param_index);
        }
        /// <summary>
        /// Valid enum_index values for formal_param_enum_name run from 0 to this count minus 1.
        /// </summary>
        internal uint formal_param_enum_count(uint group_index, uint param_index) {
            check_ptr();
            return node_formal_param_enum_count(node_, group_index, param_index);
        }
        internal string formal_param_enum_name(uint group_index, uint param_index, uint enum_index) {
            check_ptr();
            var sb = new StringBuilder(128);
            node_formal_param_enum_name(node_, group_index, param_index, enum_index, sb, sb.Capacity);
            return sb.ToString();
        }
        internal bool formal_param_time_curveable(uint group_index, uint param_index) {
            check_ptr();
            var ret = node_formal_param_time_curveable_indexed(node_, group_index, param_index);
            return ret != 0;
        }
        internal bool formal_param_time_curveable(string key) {
            check_ptr();
            var ret = node_formal_param_time_curveable_keyed(node_, key);
            return ret != 0;
        }
        /// <summary>
        /// Per-node disabled state, unlike type_is_disabled which asks about the node's type.
        /// </summary>
        internal bool is_disabled() {
            check_ptr();
            var ret = node_is_disabled(node_);
            return ret != 0;
        }
        internal void set_disabled(bool val) {
            check_ptr();
            node_set_disabled(node_, val ? 1 : 0);
        }
        /// <summary>
        /// Same result as set_disabled(true), with no argument.
        /// </summary>
        internal void disable() {
            check_ptr();
            node_disable(node_);
        }
        internal void enable() {
            check_ptr();
            node_enable(node_);
        }
        /// <summary>
        /// These getters return the cached fields without check_ptr, so they work on a deleted or
        /// zero wrapper and return the last cached values.
        /// </summary>
        internal int display_x() {
            return display_x_;
        }
        internal int display_y() {
            return display_y_;
        }
        internal int display_w() {
            return display_w_;
        }
        internal int display_h() {
            return display_h_;
        }
        /// <summary>
        /// Writes to the engine first, then to the cache, so both agree; check_ptr runs before
        /// either, so a zero wrapper throws with the cache unchanged.
        /// </summary>
        internal void set_display_x(int val) {
            check_ptr();
            node_set_display_x(node_, val);
            display_x_ = val;
        }
        internal void set_display_y(int val) {
            check_ptr();
            node_set_display_y(node_, val);
            display_y_ = val;
        }
        internal void set_display_w(int val) {
            check_ptr();
            node_set_display_w(node_, val);
            display_w_ = val;
        }
        internal void set_display_h(int val) {
            check_ptr();
            node_set_display_h(node_, val);
            display_h_ = val;
        }
        internal bool is_primary_selected() {
            check_ptr();
            var ret = node_is_primary_selected(node_);
            return ret != 0;
        }
        internal void set_primary_selected(bool selected) {
            check_ptr();
            node_set_primary_selected(node_, selected ? 1 : 0);
        }
        internal bool is_secondary_selected() {
            check_ptr();
            var ret = node_is_secondary_selected(node_);
            return ret != 0;
        }
        internal void set_secondary_selected(bool selected) {
            check_ptr();
            node_set_secondary_selected(node_, selected ? 1 : 0);
        }
        internal string name() {
            check_ptr();
            var sb = new StringBuilder(128);
            node_name(node_, sb, sb.Capacity);
            return sb.ToString();
        }
        internal void set_name(string name) {
            check_ptr();
            node_set_name(node_, name);
        }
        /// <summary>
        /// Moves the native node only; the managed cache is not refreshed, so display_x() and
        /// display_y() keep their earlier values until set_display_* is called or a new wrapper is
        /// built.
        /// </summary>
        internal void move_display_pos(int delta_x, int delta_y) {
            check_ptr();
            node_move_display_pos(node_, delta_x, delta_y);
        }
        /// <summary>
        /// Like move_display_pos, the edge moves below change only the native rectangle and leave
        /// the cached fields as they were.
        /// </summary>
        internal void move_display_pos_leftedge(int delta, int min_width) {
            check_ptr();
            node_move_display_pos_leftedge(node_, delta, min_width);
        }
        internal void move_display_pos_topedge(int delta, int min_height) {
            check_ptr();
            node_move_display_pos_topedge(node_, delta, min_height);
        }
        internal void move_display_pos_rightedge(int delta, int min_width) {
            check_ptr();
            node_move_display_pos_rightedge(node_, delta, min_width);
        }
        internal void move_display_pos_bottomedge(int delta, int min_height) {
            check_ptr();
            node_move_display_pos_bottomedge(node_, delta, min_height);
        }
        /// <summary>
        /// The non-zero engine flag becomes true; toggle_minimized flips it in the engine.
        /// </summary>
        internal bool minimized() {
            check_ptr();
            var ret = node_minimized(node_);
            return ret != 0;
        }
        internal void toggle_minimized() {
            check_ptr();
            node_toggle_minimized(node_);
        }
        /// <summary>
        /// Works only on the cached fields of both wrappers: no check_ptr and no engine call, so
        /// the native rectangle is not updated by this method. A null other throws
        /// NullReferenceException.
        /// </summary>
        internal void align_with(e_displaypos_align align, Node other) {
            switch(align) {
                case e_displaypos_align.LEFT:
                    display_x_ = other.display_x_;
                    break;
                case e_displaypos_align.RIGHT:
                    // Right-aligns by matching right edges: other at x=100 with w=80 gives 180,
                    // and with this w=50 the new x is 130.
                    var right = other.display_x_ + other.display_w_;
                    display_x_ = right - display_w_;
                    break;
                case e_displaypos_align.TOP:
                    display_y_ = other.display_y_;
                    break;
                case e_displaypos_align.BOTTOM:
                    var bot = other.display_y_ + other.display_h_;
                    display_y_ = bot - display_h_;
                    break;
            }
        }
        /// <summary>
        /// The bool picks which cache to ask about and is sent as 1 or 0.
        /// </summary>
        internal bool is_caching_dirty(bool for_thumbnail) {
            check_ptr();
            var ret = node_is_caching_dirty(node_, for_thumbnail ? 1 : 0);
            return ret != 0;
        }
        /// <summary>
        /// dirty() reports the engine flag and reset_dirty clears it; neither touches the managed
        /// cache.
        /// </summary>
        internal bool dirty() {
            check_ptr();
            var ret = node_dirty(node_);
            return ret != 0;
        }
        internal void reset_dirty() {
            check_ptr();
            node_reset_dirty(node_);
        }
        /// <summary>
        /// The context must be non-null and hold a native pointer; both cases throw
        /// InvalidOperationException, not an argument exception.
        /// </summary>
        internal void render(RenderCtx ctx) {
            check_ptr();
            if (ctx == null)
            {
                throw new InvalidOperationException();
            }
            var ctx_ptr = ctx.native_ptr();
            if (ctx_ptr == IntPtr.Zero)
            {
                throw new InvalidOperationException();
            }
            node_render(node_, ctx_ptr);
        }
        /// <summary>
        /// Returns the engine's float directly, with no success flag.
        /// </summary>
        internal float scalar_value(RenderCtx ctx) {
            check_ptr();
            if (ctx == null)
            {
                throw new InvalidOperationException();
            }
            var ctx_ptr = ctx.native_ptr();
            if (ctx_ptr == IntPtr.Zero)
            {
                throw new InvalidOperationException();
            }
            return node_scalar_value(node_, ctx_ptr);
        }
        /// <summary>
        /// Writes the three channels through ref; there is no alpha and no success flag, unlike
        /// param_value_as_color.
        /// </summary>
        internal void color_rgb_value(RenderCtx ctx, ref float r, ref float g, ref float b) {
            check_ptr();
            if (ctx == null)
            {
                throw new InvalidOperationException();
            }
            var ctx_ptr = ctx.native_ptr();
            if (ctx_ptr == IntPtr.Zero)
            {
                throw new InvalidOperationException();
            }
            node_color_rgb_value(node_, ctx_ptr, ref r, ref g, ref b);
        }
        /// <summary>
        /// Same context checks as render before the engine is asked for the node's string value.
        /// </summary>
        internal string string_value(RenderCtx ctx) {
            check_ptr();
            if (ctx == null)
            {
                throw new InvalidOperationException();
            }
            var ctx_ptr = ctx.native_ptr();
            if (ctx_ptr == IntPtr.Zero)
            {
                throw new InvalidOperationException();
            }
            // The engine is told the buffer holds 1024 characters, the largest buffer used in this
            // class.
            var sb = new StringBuilder(1024);
            node_string_value(node_, ctx_ptr, sb, sb.Capacity);
            return sb.ToString();
        }
    }
}
