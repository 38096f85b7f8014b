/*
 * Wraps a natively allocated project behind one pointer and forwards each getter, setter and
 * command to a cdecl export of the engine library. Each member except native_ptr first confirms
 * that pointer is still set. Native integer flags become bools, with zero as false and anything
 * else as true, and the thread spec code becomes an enum. Graphs, nodes and assets handed out by
 * the native side are wrapped in fresh Graph, Node or Assets objects, and a zero pointer gives
 * null instead. After delete the pointer is zero, so every later checked call throws
 * InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;

// wrapper around the native project implementation
namespace editorwpf
{
    class Project
    {
        /// <summary>
        /// Every import below names this library, and each export is resolved from it the first
        /// time that import is called.
        /// </summary>
        const string ENGINELIB_NAME = "engine.dll";

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr project_create();

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern void project_delete(IntPtr project);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr project_deep_copy(IntPtr project);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern uint project_width(IntPtr project);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern uint project_height(IntPtr project);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern void project_set_width(IntPtr project, uint width);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern void project_set_height(IntPtr project, uint height);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern uint project_preview_permille(IntPtr project);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern void project_set_preview_permille(IntPtr project, uint val);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern int project_preview_showalpha(IntPtr project);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern void project_set_preview_showalpha(IntPtr project, int val);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern uint project_renderthreads_spectype_editor(IntPtr project);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern void project_set_renderthreads_spectype_editor(IntPtr project, uint val);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern uint project_renderthreads_editor(IntPtr project);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern void project_set_renderthreads_editor(IntPtr project, uint val);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern uint project_renderthreads_spectype_editor_preview(IntPtr project);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern void project_set_renderthreads_spectype_editor_preview(IntPtr project, uint val);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern uint project_renderthreads_editor_preview(IntPtr project);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern void project_set_renderthreads_editor_preview(IntPtr project, uint val);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern uint project_max_undo_redo_steps(IntPtr project);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern void project_set_max_undo_redo_steps(IntPtr project, uint val);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern uint project_animation_frames(IntPtr project);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern void project_set_animation_frames(IntPtr project, uint val);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern int project_preview_supersampling(IntPtr project);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern void project_set_preview_supersampling(IntPtr project, int val);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern int project_empty_graphs(IntPtr project);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr project_active_graph(IntPtr project);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern int project_active_graph_idx(IntPtr project);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern int project_activate_graph_by_idx(IntPtr project, int index);

        /// <summary>
        /// CharSet.Unicode marshals the managed string as UTF-16 wide text. The other string
        /// imports below use the same setting, so the native side must read wide characters.
        /// </summary>
        [DllImport(ENGINELIB_NAME, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        static extern int project_activate_graph_by_name(IntPtr project, String graph_name);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr project_add_graph_and_activate(IntPtr project);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern uint project_graph_count(IntPtr project);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr project_graph_at(IntPtr project, uint index);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern void project_delete_all_graphs(IntPtr project);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern void project_delete_graph(IntPtr project, IntPtr graph);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern void project_delete_active_graph(IntPtr project);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr project_unattach_graph(IntPtr project, uint index);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr project_add_graph(IntPtr project);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern void project_append_graph(IntPtr project, IntPtr graph);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern int project_dirty(IntPtr project);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern void project_reset_dirty(IntPtr project);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr project_assets(IntPtr project);

        [DllImport(ENGINELIB_NAME, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        static extern void project_add_setting(IntPtr project, String name, String value);

        /// <summary>
        /// The caller owns the output buffer and passes its capacity as size. The native side
        /// writes the value into that buffer instead of returning a string.
        /// </summary>
        [DllImport(ENGINELIB_NAME, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        static extern void project_setting(IntPtr project, String name, StringBuilder value_out, int size);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern void project_clear(IntPtr project);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern int project_active_graph_has_nodes(IntPtr project, uint node_type);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern uint project_active_graph_node_count(IntPtr project, uint node_type);

        /// <summary>
        /// [In, Out] makes the marshaller copy the pointers written by native code back into the
        /// managed array after the call. size tells the native side how many slots it may fill.
        /// </summary>
        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern void project_active_graph_nodes(IntPtr project, [In, Out] IntPtr[] nodes_out, uint size, uint node_type);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern void project_anim_start(IntPtr project, uint start_frame, uint end_frame);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern void project_anim_set_curframe(IntPtr project, uint frame);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern void project_anim_end(IntPtr project);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern uint project_anim_start_frame(IntPtr project);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern uint project_anim_end_frame(IntPtr project);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern uint project_anim_cur_frame(IntPtr project);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern void project_animedit_set_normalized_time(IntPtr project, float time);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern float project_animedit_normalized_time(IntPtr project);

        [DllImport(ENGINELIB_NAME, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        static extern int project_read_from_file_xml(IntPtr project, String filepath);

        [DllImport(ENGINELIB_NAME, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        static extern int project_write_xml_to_file(IntPtr project, String filepath);

        /// <summary>
        /// Returns the raw pointer without the guard, so on a deleted project it returns
        /// IntPtr.Zero instead of throwing.
        /// </summary>
        internal IntPtr native_ptr()
        {
            return project_;
        }

        // members

        private IntPtr project_ = IntPtr.Zero;

        /// <summary>
        /// A zero pointer means creation failed or delete already ran. Every engine-calling member
        /// runs this guard first, so no call reaches native code with a zero project.
        /// </summary>
        private void check_ptr()
        {
            if (project_ == IntPtr.Zero)
            {
                throw new InvalidOperationException();
            }
        }

        // constructors

        internal Project() // create new
        {
            // The created pointer is not checked here. If it is zero, the first later checked call
            // throws from check_ptr.
            project_ = project_create();
        }

        /// <summary>
        /// Takes the pointer as given, zero included, without allocating anything. deep_copy uses
        /// it to wrap the copied project.
        /// </summary>
        internal Project(IntPtr ptr) // capture existing
        {
            project_ = ptr;
        }

        /// <summary>
        /// Deletes the native storage. After this project becomes invalid.
        /// </summary>
        internal void delete()
        {
            // Running the guard first makes a second delete throw rather than hand an already
            // freed pointer to project_delete.
            check_ptr();
            project_delete(project_);
            // Zeroing after deletion turns any later use of this wrapper into an
            // InvalidOperationException.
            project_ = IntPtr.Zero;
        }

        /// <summary>
        /// Makes a full copy of this project. If something went wrong (very unlikely) return NULL.
        /// The caller has to manage the resource!
        /// </summary>
        internal Project deep_copy()
        {
            check_ptr();
            IntPtr nativ = project_deep_copy(project_);
            if (nativ == IntPtr.Zero )
            {
                return null; 
            }
            // The returned wrapper holds its own pointer and needs its own delete call. Deleting
            // this project only zeroes this wrapper's field, not the copy's.
            return new Project(nativ);
        }

        internal uint width()
        {
            check_ptr();
            return project_width(project_);
        }

        internal uint height()
        {
            check_ptr();
            return project_height(project_);
        }

        internal void set_width(uint width)
        {
            check_ptr();
            project_set_width(project_, width);
        }

        internal void set_height(uint height)
        {
            check_ptr();
            project_set_height(project_, height);
        }

        internal uint preview_permille()
        {
            check_ptr();
            return project_preview_permille(project_);
        }

        internal void set_preview_permille(uint val)
        {
            check_ptr();
            project_set_preview_permille(project_, val);
        }

        internal bool preview_showalpha()
        {
            check_ptr();
            // Any non-zero native value reads as true, so both 1 and -1 give true.
            int val = project_preview_showalpha(project_);
            return (val == 0) ? false : true;
        }

        internal void set_preview_showalpha(bool val)
        {
            check_ptr();
            // Only 0 or 1 ever reaches the native setter, whatever the native getter might
            // otherwise return.
            project_set_preview_showalpha(project_, (val == false) ? 0 : 1);
        }

        /// <summary>
        /// The enum values are never passed to native code directly. The accessors below translate
        /// them to native codes 0 for absolute and 1 for percentage.
        /// </summary>
        internal enum e_renderthreads_spectype { RENDERTHREADS_SPECTYPE_ABSOLUTE, RENDERTHREADS_SPECTYPE_PERCENTAGE };

        internal e_renderthreads_spectype renderthreads_spectype_editor()
        {
            check_ptr();
            // Starts as absolute and switches only for native code 1, so any other code, such as
            // 2, also reads as absolute.
            e_renderthreads_spectype typ = e_renderthreads_spectype.RENDERTHREADS_SPECTYPE_ABSOLUTE;
            uint val = project_renderthreads_spectype_editor(project_);
            if (val == 1) typ = e_renderthreads_spectype.RENDERTHREADS_SPECTYPE_PERCENTAGE;
            return typ;
        }

        internal void set_renderthreads_spectype_editor(e_renderthreads_spectype val)
        {
            check_ptr();
            // Absolute is sent as 0 and percentage as 1, matching what the getter treats as
            // percentage.
            uint nval = (val == e_renderthreads_spectype.RENDERTHREADS_SPECTYPE_ABSOLUTE) ? (uint)0 : (uint)1;
            project_set_renderthreads_spectype_editor(project_, nval);
        }

        internal uint renderthreads_editor()
        {
            check_ptr();
            return project_renderthreads_editor(project_);
        }

        internal void set_renderthreads_editor(uint val)
        {
            check_ptr();
            project_set_renderthreads_editor(project_, val);
        }

        /// <summary>
        /// Same code translation as renderthreads_spectype_editor, applied to the preview setting
        /// instead of the editor setting.
        /// </summary>
        internal e_renderthreads_spectype renderthreads_spectype_editor_preview()
        {
            check_ptr();
            e_renderthreads_spectype typ = e_renderthreads_spectype.RENDERTHREADS_SPECTYPE_ABSOLUTE;
            uint val = project_renderthreads_spectype_editor_preview(project_);
            if (val == 1) typ = e_renderthreads_spectype.RENDERTHREADS_SPECTYPE_PERCENTAGE;
            return typ;
        }

        internal void set_renderthreads_spectype_editor_preview(e_renderthreads_spectype val)
        {
            check_ptr();
            // Mirrors set_renderthreads_spectype_editor: absolute becomes 0 and percentage becomes
            // 1.
            uint nval = (val == e_renderthreads_spectype.RENDERTHREADS_SPECTYPE_ABSOLUTE) ? (uint)0 : (uint)1;
            project_set_renderthreads_spectype_editor_preview(project_, nval);
        }

        internal uint renderthreads_editor_preview()
        {
            check_ptr();
            return project_renderthreads_editor_preview(project_);
        }

        internal void set_renderthreads_editor_preview(uint val)
        {
            check_ptr();
            project_set_renderthreads_editor_preview(project_, val);
        }

        internal uint max_undo_redo_steps()
        {
            check_ptr();
            return project_max_undo_redo_steps(project_);
        }

        internal void set_max_undo_redo_steps(uint val)
        {
            check_ptr();
            project_set_max_undo_redo_steps(project_, val);
        }

        internal uint animation_frames()
        {
            check_ptr();
            return project_animation_frames(project_);
        }

        internal void set_animation_frames(uint val)
        {
            check_ptr();
            project_set_animation_frames(project_, val);
        }

        internal bool preview_supersampling()
        {
            check_ptr();
            // Same rule as preview_showalpha: zero is false and any other value is true.
            int val = project_preview_supersampling(project_);
            return (val == 0) ? false : true;
        }

        internal void set_preview_supersampling(bool val)
        {
            check_ptr();
            project_set_preview_supersampling(project_, (val == false) ? 0 : 1);
        }

        // test, if there are any graphs attached to the current project
        internal bool empty_graphs()
        {
            check_ptr();
            int val = project_empty_graphs(project_);
            // Here true means the project has no graphs, so it is the opposite sense of
            // has_active_graph.
            return (val == 0) ? false : true;
        }

        internal Graph active_graph() 
        {
            check_ptr();
            IntPtr nativ = project_active_graph(project_);
            // A zero pointer yields null. Otherwise each call builds a new Graph wrapper around
            // the pointer the project returns.
            if (nativ == IntPtr.Zero) return null;
            return new Graph(nativ);
        }

        /// <summary>
        /// Returns the raw pointer without building a wrapper, so has_active_graph can test for a
        /// graph without allocating one.
        /// </summary>
        internal IntPtr active_graph_nativeptr()
        {
            check_ptr();
            return project_active_graph(project_);
        }

        // check, if there is any graph at all
        internal bool has_active_graph()
        {
            // The guard is inherited through active_graph_nativeptr, so a deleted project throws
            // here rather than returning false.
            return (active_graph_nativeptr() == IntPtr.Zero) ? false : true;
        }

        /// <summary>
        /// Getting the index of current active graph
        /// </summary>
        internal int active_graph_idx() // returns -1 on error
        {
            check_ptr();
            return project_active_graph_idx(project_);
        }

        // activate a graph, return false on failure
        internal bool activate_graph(int index)
        {
            check_ptr();
            // The index goes to native code unchecked, and the native result alone decides
            // success. For example, an out-of-range index is reported only through a zero result,
            // which maps to false.
            int val = project_activate_graph_by_idx(project_, index);
            return (val == 0) ? false : true;            
        }

        // activate a graph by name, return false on failure
        internal bool activate_graph(String graph_name)
        {
            check_ptr();
            // The name is marshalled as UTF-16, and a zero native result, such as when no graph
            // matches, maps to false.
            int val = project_activate_graph_by_name(project_, graph_name);
            return (val == 0) ? false : true;
        }

        // add a new graph and activate it
        internal Graph add_graph_and_activate()
        {
            check_ptr();
            IntPtr nativ = project_add_graph_and_activate(project_);
            // Null on a zero native pointer; otherwise the wrapper refers to the newly added
            // graph.
            if (nativ == IntPtr.Zero) return null;
            return new Graph(nativ);
        }

        // number of graphs attached
        internal uint graph_count()
        {
            check_ptr();
            return project_graph_count(project_);
        }

        internal Graph graph_at(uint index)
        {
            check_ptr();
            // The index is not range-checked here and only a zero native result becomes null, so
            // callers walking the graphs should keep the index below graph_count.
            IntPtr nativ = project_graph_at(project_, index);
            if (nativ == IntPtr.Zero) return null;
            return new Graph(nativ);
        }

        internal void delete_all_graphs()
        {
            check_ptr();
            // No managed wrappers are touched, so Graph objects obtained earlier still hold their
            // old pointers after this call.
            project_delete_all_graphs(project_);
        }

        // passing the graph to delete
        internal void delete_graph(Graph graph)
        {
            check_ptr();
            // A null wrapper throws before any native call is made.
            if (graph == null) throw new InvalidOperationException();
            IntPtr ptr = graph.native_ptr();
            // A wrapper whose pointer was already cleared, for example by an earlier delete_graph,
            // also throws here.
            if (ptr == IntPtr.Zero) throw new InvalidOperationException();
            project_delete_graph(project_, ptr);
            // Runs only after the native deletion, and asks the wrapper to drop its pointer so
            // that Graph is not used again.
            graph.reset_native_ptr();
        }

        internal void delete_active_graph()
        {
            check_ptr();
            // Unlike delete_graph, no wrapper is cleared here, so a Graph obtained earlier from
            // active_graph still holds the old pointer.
            project_delete_active_graph(project_);
        }

        // just remove the graph at index, caller is managing the resource
        internal Graph unattach_graph(uint index)
        {
            check_ptr();
            IntPtr nativ = project_unattach_graph(project_, index);
            // A zero result, such as from an index with no graph, gives null. Otherwise the
            // returned wrapper can later be passed to append_graph.
            if (nativ == IntPtr.Zero) return null;
            return new Graph(nativ);
        }

        // add a new graph
        internal Graph add_graph()
        {
            check_ptr();
            IntPtr nativ = project_add_graph(project_);
            // Null on a zero native pointer; otherwise a new wrapper around the added graph.
            if (nativ == IntPtr.Zero) return null;
            return new Graph(nativ);
        }

        // append an existing
        internal void append_graph(Graph graph)
        {
            check_ptr();
            // The same null and zero-pointer checks as delete_graph run before the native call.
            if (graph == null) throw new InvalidOperationException();
            IntPtr ptr = graph.native_ptr();
            if (ptr == IntPtr.Zero) throw new InvalidOperationException();

            // Unlike delete_graph, the wrapper keeps its pointer after appending, so the same
            // Graph object stays usable.
            project_append_graph(project_, ptr);
        }

        internal bool dirty()
        {
            check_ptr();
            // Non-zero means the native project reports unsaved changes; reset_dirty clears that
            // state.
            int val = project_dirty(project_);
            return (val == 0) ? false : true;
        }

        internal void reset_dirty()
        {
            check_ptr();
            project_reset_dirty(project_);
        }

        internal Assets assets()
        {
            check_ptr();
            // Builds a new Assets wrapper on each call around the pointer the project returns, or
            // null when that pointer is zero.
            IntPtr nativ = project_assets(project_);
            if (nativ == IntPtr.Zero) return null;
            return new Assets(nativ);
        }

        internal void add_setting(String name, String value)
        {
            check_ptr();
            // Both strings are marshalled as UTF-16 and passed to native code without a managed
            // null check.
            project_add_setting(project_, name, value);
        }

        // lookup, if there is already a setting with this name, return empty string, if not
        internal String setting(String name)
        {
            check_ptr();
            // The builder's capacity of 1024 characters is passed as the size limit, so the native
            // side knows how much it may write.
            StringBuilder st = new StringBuilder(1024);
            project_setting(project_, name, st, st.Capacity);
            // Whatever text the native side left in the builder is returned as a new string.
            return st.ToString();
        }

        internal void clear()
        {
            check_ptr();
            project_clear(project_);
        }

        // will return true, if the active graph has nodes of type
        internal bool active_graph_has_nodes(uint node_type)
        {
            check_ptr();
            // Non-zero from native code maps to true, zero to false.
            int val = project_active_graph_has_nodes(project_, node_type);
            return (val == 0) ? false : true;
        }

        // count the number of nodes in graph, that are of requested type
        internal uint active_graph_node_count(uint node_type)
        {
            check_ptr();
            return project_active_graph_node_count(project_, node_type);
        }

        // dump all nodes of a specific type in one go
        internal List<Node> active_graph_nodes(uint node_type)
        {
            check_ptr();
            // Counting first sizes the pointer array exactly. For example, 3 matching nodes give a
            // 3-slot array, one native fill call and a list of 3 Node wrappers.
            uint count = active_graph_node_count(node_type);
            // A count of zero returns an empty list and skips the fill call, so callers never
            // receive null.
            if (count == 0)
            {
                return new List<Node>();
            }
            IntPtr[] nodes = new IntPtr[count];
            // The count is passed as size, so the native side writes at most that many pointers,
            // and the marshaller copies them back into nodes.
            project_active_graph_nodes(project_, nodes, count, node_type);

            List<Node> res = new List<Node>();
            for (int i = 0; i < count; ++i)
            {
                // Each entry becomes a new Node wrapper. Entries are not checked for zero, so a
                // slot the native side left unfilled still yields a Node holding IntPtr.Zero.
                res.Add(new Node(nodes[i]));
            }

            return res;
        }


        // animation related stuff

        internal void anim_start(uint start_frame, uint end_frame)
        {
            check_ptr();
            // Both frames are forwarded unchecked; no ordering between start_frame and end_frame
            // is enforced on the managed side.
            project_anim_start(project_, start_frame, end_frame);
        }

        // set current frame for animation (this is the WYSIWYG rendering)
        internal void anim_set_curframe(uint frame)
        {
            check_ptr();
            // The frame is forwarded without a range check against anim_start_frame or
            // anim_end_frame.
            project_anim_set_curframe(project_, frame);
        }

        internal void anim_end()
        {
            check_ptr();
            project_anim_end(project_);
        }

        internal uint anim_start_frame()
        {
            check_ptr();
            // Reads back the start frame stored natively, for example by anim_start.
            return project_anim_start_frame(project_);
        }

        internal uint anim_end_frame()
        {
            check_ptr();
            // Reads back the end frame stored natively, for example by anim_start.
            return project_anim_end_frame(project_);
        }

        internal uint anim_cur_frame()
        {
            check_ptr();
            // Reads back the frame most recently stored natively, for example by
            // anim_set_curframe.
            return project_anim_cur_frame(project_);
        }

        // for the animation editor wich uses a normalized time [0.0f-1.0f]
        internal void animedit_set_normalized_time(float time)
        {
            check_ptr();
            // The time is forwarded unclamped, so keeping it within the stated range is up to the
            // caller.
            project_animedit_set_normalized_time(project_, time);
        }

        internal float animedit_normalized_time()
        {
            check_ptr();
            return project_animedit_normalized_time(project_);
        }

        // do some basic i/o on projects
        internal bool read_from_file_xml(String filepath)
        {
            check_ptr();
            // The path is marshalled as UTF-16, and a zero native result maps to false.
            int val = project_read_from_file_xml(project_, filepath);
            if (val == 0 ) return false;
            return true;
        }

        internal bool write_xml_to_file(String filepath)
        {
            check_ptr();
            // Same result mapping as read_from_file_xml: zero means failure, anything else
            // success.
            int val = project_write_xml_to_file(project_, filepath);
            if (val == 0) return false;
            return true;
        }
    }
}
