/*
 * Keeps an editor project's state in memory: an ordered list of graphs with an optional active
 * graph chosen by index, an asset collection, preview settings and a project-level dirty flag.
 * Methods that add or remove graphs set the flag, and reset_dirty clears it together with each
 * graph's own flag. Changing the active graph also passes -1 to the assets' activate_asset.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace editorwpf
{
    class ProjectMock
    {
        /// <summary>
        /// Set by graph-list changes and cleared only by reset_dirty; dirty() returns this flag
        /// alone and does not look at the graphs' own flags.
        /// </summary>
        private bool dirty_ = false;
        private bool preview_showalpha_ = false;
        private bool preview_supersampling_ = false;

        private List<GraphMock> graphs_ = new List<GraphMock>();
        /// <summary>
        /// Index into graphs_, or -1 for no active graph, in which case active_graph returns null.
        /// </summary>
        private int active_graph_idx_ = -1;

        private AssetsMock assets_ = new AssetsMock();

        /// <summary>
        /// Starts at 1000; set_preview_permille stores any value unchanged.
        /// </summary>
        private uint preview_permille_ = 1000;

        internal ProjectMock()
        {
        }

        internal bool empty_graphs()
        {
            return graphs_.Count == 0;
        }

        internal bool dirty()
        {
            return dirty_;
        }

        internal void reset_dirty()
        {
            foreach (GraphMock graph in graphs_)
            {
                graph.reset_dirty();
            }
            dirty_ = false;
        }

        internal uint graph_count()
        {
            return (uint)graphs_.Count;
        }

        /// <summary>
        /// Indexes past the end give null instead of throwing, e.g. with 3 graphs, index 3 returns
        /// null.
        /// </summary>
        internal GraphMock graph_at(uint index)
        {
            if (index >= graphs_.Count)
            {
                return null;
            }
            return graphs_[(int)index];
        }

        /// <summary>
        /// The flag is set whether or not Remove found the graph.
        /// </summary>
        internal void delete_graph(GraphMock graph)
        {
            graphs_.Remove(graph);
            dirty_ = true;
        }

        /// <summary>
        /// Deletes first, then clears the index so active_graph returns null.
        /// </summary>
        internal void delete_active_graph()
        {
            if (active_graph_idx_ < 0)
            {
                return;
            }

            delete_graph(graphs_[active_graph_idx_]);
            active_graph_idx_ = -1;
        }

        internal GraphMock add_graph()
        {
            GraphMock graph = new GraphMock();
            graphs_.Add(graph);
            dirty_ = true;
            return graph;
        }

        /// <summary>
        /// A null graph is ignored, leaving the list and the flag unchanged.
        /// </summary>
        internal void append_graph(GraphMock graph)
        {
            if (graph == null)
            {
                return;
            }
            graphs_.Add(graph);
            dirty_ = true;
        }

        internal GraphMock active_graph()
        {
            if (active_graph_idx_ < 0)
            {
                return null;
            }

            return graphs_[active_graph_idx_];
        }

        /// <summary>
        /// Returns false only when the index is already active. Callers must pass -1 or a valid
        /// index, because active_graph reads graphs_ at this index directly.
        /// </summary>
        internal bool activate_graph(int index)
        {
            if (active_graph_idx_ == index)
            {
                return false;
            }

            active_graph_idx_ = index;
            assets_.activate_asset(-1);

            return true;
        }

        /// <summary>
        /// The new graph is appended last, so its index is Count - 1.
        /// </summary>
        internal GraphMock add_graph_and_activate()
        {
            GraphMock graph = new GraphMock();
            graphs_.Add(graph);
            active_graph_idx_ = graphs_.Count - 1;
            assets_.activate_asset(-1);
            dirty_ = true;
            return graph;
        }

        internal AssetsMock assets()
        {
            return this.assets_;
        }

        internal uint preview_permille()
        {
            return this.preview_permille_;
        }

        internal void set_preview_permille(uint val)
        {
            this.preview_permille_ = val;
        }

        internal bool preview_showalpha()
        {
            return this.preview_showalpha_;
        }

        internal void set_preview_showalpha(bool val)
        {
            this.preview_showalpha_ = val;
        }

        internal bool preview_supersampling()
        {
            return this.preview_supersampling_;
        }

        internal void set_preview_supersampling(bool val)
        {
            this.preview_supersampling_ = val;
        }

        internal bool read_from_file_xml(string filepath)
        {
            return false;
        }

        internal bool write_xml_to_file(string filepath)
        {
            return false;
        }
    }
}
