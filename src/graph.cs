/*
 * Graph wraps a native node graph from engine.dll through one IntPtr. It either creates a graph on
 * construction or adopts a given handle, and every member first runs check_ptr, which throws
 * InvalidOperationException once the handle is zero. Nodes travel as Node objects built around
 * native pointers: each lookup wraps the returned pointer in a fresh Node, or returns null when
 * the engine gives zero. Members that take a Node throw if that Node's pointer is zero. Selection
 * has a single primary and toggled secondary selections, and the engine keeps a dirty flag that
 * reset_dirty clears.
 */
using System;
using System.Runtime.InteropServices;

namespace editorwpf
{
    internal class Graph
    {
        private IntPtr graph_ = IntPtr.Zero;

        /// <summary>
        /// Creates a native graph at once. The result is not checked, so a zero handle only shows
        /// up when the first member call throws.
        /// </summary>
        internal Graph() { graph_ = graph_create(); }
        /// <summary>
        /// Adopts an existing handle as it is; deep_copy uses this to wrap the copy it gets back.
        /// </summary>
        internal Graph(IntPtr ptr) { graph_ = ptr; }

        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr graph_create();

        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void graph_delete(System.IntPtr graph);

        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern System.IntPtr graph_deep_copy(System.IntPtr graph);

        [DllImport("engine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern void graph_name(System.IntPtr graph, System.Text.StringBuilder name, int size);

        [DllImport("engine.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern void graph_set_name(System.IntPtr graph, string name);

        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int graph_empty(System.IntPtr graph);

        /// <summary>
        /// Several imports are internal, so other classes can call them with a raw handle, which
        /// bypasses check_ptr.
        /// </summary>
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt32 graph_node_count(System.IntPtr graph);

        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern System.IntPtr graph_node_at(System.IntPtr graph, UInt32 index);

        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern System.IntPtr graph_primary_selection(System.IntPtr graph);

        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern System.IntPtr graph_first_secondary_selection(System.IntPtr graph);

        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void graph_set_primary_selection(System.IntPtr graph, System.IntPtr node);

        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void graph_toggle_secondary_selection(System.IntPtr graph, System.IntPtr node);

        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void graph_clear_secondary_selections(System.IntPtr graph);

        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void graph_delete_all_nodes(System.IntPtr graph);

        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void graph_delete_node(System.IntPtr graph, System.IntPtr node);

        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void graph_delete_primary_selection(System.IntPtr graph);

        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void graph_delete_selected_nodes(System.IntPtr graph);

        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void graph_extract_node(System.IntPtr graph, System.IntPtr node);

        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern System.IntPtr graph_create_node(System.IntPtr graph, uint node_type);

        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void graph_add_node(System.IntPtr graph, System.IntPtr node);

        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern System.IntPtr graph_duplicate_node(System.IntPtr graph, System.IntPtr node);

        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int graph_dirty(System.IntPtr graph);

        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void graph_reset_dirty(System.IntPtr graph);

        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern UInt32 graph_get_node_count_of_type(System.IntPtr graph, UInt32 node_type);

        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void graph_get_nodes_of_type(System.IntPtr graph, [In, Out] IntPtr[] nodes_out, UInt32 size, UInt32 node_type);

        internal IntPtr native_ptr() { return graph_; }
        /// <summary>
        /// Forgets the handle without calling graph_delete, so this wrapper no longer frees the
        /// native graph and every later call throws.
        /// </summary>
        internal void reset_native_ptr() { graph_ = IntPtr.Zero; }

        private void check_ptr()
        {
            if (graph_ == IntPtr.Zero) throw new System.InvalidOperationException();
        }

        // delete the native pointer -> invalidate C# item
        internal void delete()
        {
            // Because the check runs first, a second delete throws instead of passing the same
            // handle to graph_delete twice.
            check_ptr();
            graph_delete(graph_);
            graph_ = IntPtr.Zero;
        }

        /// <summary>
        /// Returns null when the engine yields no copy. Otherwise the copy's handle lives in a new
        /// Graph and is released by calling delete on that returned object.
        /// </summary>
        internal Graph deep_copy()
        {
            check_ptr();
            IntPtr copy = graph_deep_copy(graph_);
            if (copy == System.IntPtr.Zero) return null;
            return new Graph(copy);
        }

        internal string name()
        {
            check_ptr();
            // With CharSet.Unicode the engine writes the name as UTF-16 into this 256-character
            // buffer, and the buffer's capacity is passed as the size limit.
            System.Text.StringBuilder name = new System.Text.StringBuilder(256);
            graph_name(graph_, name, name.Capacity);
            return name.ToString();
        }

        internal void set_name(string name)
        {
            check_ptr();
            graph_set_name(graph_, name);
        }

        internal bool empty()
        {
            check_ptr();
            int empty = graph_empty(graph_);
            // The engine returns an int flag; any nonzero value means empty.
            return empty != 0 ? true : false;
        }

        internal UInt32 node_count()
        {
            check_ptr();
            return graph_node_count(graph_);
        }

        internal Node node_at(UInt32 index)
        {
            check_ptr();
            // index is not bounds-checked here; a zero pointer from the engine becomes null.
            IntPtr item = graph_node_at(graph_, index);
            if(item == IntPtr.Zero) return null;
            // Each call wraps a new Node, so two calls for the same index give different objects,
            // and reference equality compares the wrappers, not the nodes.
            return new Node(item);
        }

        internal Node primary_selection()
        {
            check_ptr();
            IntPtr item = graph_primary_selection(graph_);
            if (item == IntPtr.Zero) return null;

            return new Node(item);
        }

        /// <summary>
        /// Runs the same query as primary_selection but only tests the pointer for nonzero, without
        /// building a Node.
        /// </summary>
        internal bool has_primary_selection()
        {
            check_ptr();
            System.IntPtr prim_sel = graph_primary_selection(graph_);
            return prim_sel != System.IntPtr.Zero ? true : false;
        }

        internal Node first_secondary_selection()
        {
            check_ptr();
            System.IntPtr item = graph_first_secondary_selection(graph_);
            if (item == System.IntPtr.Zero) return null;
            return new Node(item);
        }

        /// <summary>
        /// Only the first secondary selection is reachable through this class; this reports whether
        /// one exists.
        /// </summary>
        internal bool has_secondary_selection()
        {
            check_ptr();
            System.IntPtr item = graph_first_secondary_selection(graph_);
            return item == System.IntPtr.Zero ? false : true;
        }

        /// <summary>
        /// A null node sends IntPtr.Zero to the engine, while a Node whose pointer is zero throws,
        /// so null is the only way to pass a zero selection.
        /// </summary>
        internal void set_primary_selection(Node node)
        {
            check_ptr();
            System.IntPtr node_in = System.IntPtr.Zero;
            if (node != null) {
                node_in = node.native_ptr();
                if(node_in == IntPtr.Zero) throw new System.InvalidOperationException();
            }

            graph_set_primary_selection(graph_, node_in);
        }

        internal void toggle_secondary_selection(Node node)
        {
            check_ptr();
            
            // node is not checked for null, so passing null throws NullReferenceException here
            // rather than InvalidOperationException.
            System.IntPtr node_in = node.native_ptr();
            if (node_in == IntPtr.Zero) throw new System.InvalidOperationException();

            graph_toggle_secondary_selection(graph_, node_in);
        }

        internal void clear_secondary_selections()
        {
            check_ptr();
            graph_clear_secondary_selections(graph_);
        }

        internal void delete_all_nodes()
        {
            check_ptr();
            graph_delete_all_nodes(graph_);
        }

        internal void delete_node(Node node)
        {
            check_ptr();
            // A null node throws NullReferenceException, and a Node with a zero pointer throws
            // before the engine sees it. This method does not clear the pointer held inside node.
            System.IntPtr node_in = node.native_ptr();
            if(node_in == IntPtr.Zero) throw new System.InvalidOperationException();
            graph_delete_node(graph_, node_in);
        }


        internal void delete_primary_selection()
        {
            check_ptr();
            graph_delete_primary_selection(graph_);
        }

        internal void delete_selected_nodes()
        {
            check_ptr();
            graph_delete_selected_nodes(graph_);
        }

        internal void extract_node(Node node)
        {
            check_ptr();
            // Uses the same null and zero checks as delete_node; node keeps its pointer
            // afterwards.
            IntPtr node_in = node.native_ptr();
            if (node_in == IntPtr.Zero) throw new System.InvalidOperationException();
            graph_extract_node(graph_, node_in);
        }

        /// <summary>
        /// node_type goes to the engine as a raw number with no check here, and a zero result
        /// becomes null.
        /// </summary>
        internal Node create_node(UInt32 node_type)
        {
            check_ptr();
            System.IntPtr ret = graph_create_node(graph_, node_type);
            if (ret == System.IntPtr.Zero) return null;

            return new Node(ret);
        }

        internal void add_node(Node node)
        {
            check_ptr();
            IntPtr node_in = node.native_ptr();
            if (node_in == IntPtr.Zero) throw new System.InvalidOperationException();
            graph_add_node(graph_, node_in);
        }

        /// <summary>
        /// The source node must have a nonzero pointer. The engine's copy comes back as a new Node,
        /// or as null when the engine returns zero.
        /// </summary>
        internal Node duplicate_node(Node node)
        {
            check_ptr();
            IntPtr node_in = node.native_ptr();
            if (node_in == IntPtr.Zero) throw new InvalidOperationException();

            IntPtr ret = graph_duplicate_node(graph_, node_in);
            if (ret == System.IntPtr.Zero) return null;
            return new Node(ret);
        }

        internal bool dirty()
        {
            check_ptr();
            int is_dirty = graph_dirty(graph_);
            // A nonzero flag from the engine means dirty; on this side, reset_dirty clears it.
            return is_dirty == 0 ? false : true;
        }

        internal void reset_dirty()
        {
            check_ptr();
            graph_reset_dirty(graph_);
        }

        internal UInt32 get_node_count_of_type(UInt32 node_type)
        {
            check_ptr();
            return graph_get_node_count_of_type(graph_, node_type);
        }

        /// <summary>
        /// Makes two engine calls: first the count, then an array of that size for the engine to
        /// fill. Returns null rather than an empty list when the count is 0. With 3 matches it
        /// allocates three IntPtr slots and returns three new Node objects in the order the engine
        /// wrote them.
        /// </summary>
        internal System.Collections.Generic.List<Node> get_nodes_of_type(UInt32 node_type)
        {
            check_ptr();
            UInt32 node_count = get_node_count_of_type(node_type);

            if (node_count == 0) return null;

            IntPtr[] nodes = new IntPtr[node_count];
            // The array is passed In/Out so the engine can fill the slots, and it is read back up
            // to node_count entries.
            graph_get_nodes_of_type(graph_, nodes, node_count, node_type);

            System.Collections.Generic.List<Node> ret = new System.Collections.Generic.List<Node>();

            // Each slot is wrapped without a zero check, so a slot the engine leaves unfilled
            // becomes a Node holding IntPtr.Zero.
            for(int i = 0; i < node_count; ++i) {
                ret.Add(new Node(nodes[i]));
            }

            return ret;
        }
    }
}
