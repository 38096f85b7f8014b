/*
 * Keeps an in-memory graph of NodeMock objects, with a selection model and a dirty flag. One node
 * can be the primary selection and any number of others can be secondary selections. The graph
 * keeps each node's own selected flags in step with its selection fields, so selection changes
 * should go through these methods rather than the node setters. Deleting a node also unlinks it
 * from the nodes wired to its inputs and outputs, while extract_node only drops it from the list.
 * Structural changes set the graph's dirty flag, and dirty() also reports true when any node is
 * dirty.
 */
using System.Collections.Generic;

namespace editorwpf
{
    class GraphMock
    {
        string name_ = "";
        bool dirty_ = false;
        /// <summary>
        /// Holds the node order; node_at indexes into it, so an index is only valid until the next
        /// add or remove.
        /// </summary>
        List<NodeMock> nodes_ = new List<NodeMock>();
        /// <summary>
        /// Null when nothing is selected. set_primary_selection clears the secondary list whenever
        /// the primary changes, and toggle_secondary_selection ignores the primary node.
        /// </summary>
        NodeMock primary_selection_ = null;
        List<NodeMock> secondary_selections_ = new List<NodeMock>();

        internal GraphMock()
        { 
        
        }
        
        internal string name()
        {
            return name_;
        }
        internal void set_name(string name)
        {
            name_ = name;
        }
       
        internal bool empty()
        {
            return nodes_.Count == 0;
        }
        internal uint node_count()
        {
            return (uint)nodes_.Count;
        }
        /// <summary>
        /// Throws ArgumentOutOfRangeException when index is not below node_count().
        /// </summary>
        internal NodeMock node_at(uint index)
        {
            return nodes_[(int)index];
        }    

        internal NodeMock primary_selection()
        {
            return primary_selection_;
        }
        /// <summary>
        /// Returns null rather than throwing when there are no secondary selections.
        /// </summary>
        internal NodeMock first_secondary_selection()
        {
            if (secondary_selections_.Count == 0)
                return null;
                
           return secondary_selections_[0];
        }
        /// <summary>
        /// Returning early on the same node keeps the existing secondary selections. Any other
        /// call, including one with null, moves the primary flag and then clears every secondary
        /// selection.
        /// </summary>
        internal void set_primary_selection(NodeMock node)
        {
            if (primary_selection_ == node)
                return;

            if (primary_selection_ != null)
                primary_selection_.set_primary_selected(false);
            if (node != null)
                node.set_primary_selected(true);
            primary_selection_ = node;            
            clear_secondary_selections();
        }
        /// <summary>
        /// Adds the node when its flag is off and removes it otherwise. The node flag and the list
        /// change together so they stay in agreement.
        /// </summary>
        internal void toggle_secondary_selection(NodeMock node)
        {
            if (primary_selection_ == node)
                return;
            if (node.is_secondary_selected() == false)
            {
                node.set_secondary_selected(true);
                secondary_selections_.Add(node);
            }
            else
            {
                node.set_secondary_selected(false);
                secondary_selections_.Remove(node);
            }              
        }    
        internal void clear_secondary_selections()
        {
            if (secondary_selections_.Count == 0)
                return;
            foreach(NodeMock node in secondary_selections_)
                node.set_secondary_selected(false);
            secondary_selections_.Clear();
        }

        /// <summary>
        /// Only drops the graph's references; the selection flags stored on the removed nodes are
        /// left as they were.
        /// </summary>
        internal void delete_all_nodes()
        {
            nodes_.Clear();  
            primary_selection_ = null;
            secondary_selections_.Clear();
            dirty_ = true;
        }

        /// <summary>
        /// Removes the node from the list, then walks both directions of its wiring. For each input
        /// it finds the node feeding it and asks that node to drop its links to this one. For each
        /// output slot it tries every connection index up to max_output_connections, so 2 outputs
        /// with 4 connections make 8 lookups, and empty slots are skipped.
        /// </summary>
        internal void delete_node(NodeMock node)
        {

            nodes_.Remove(node);

            uint input_count = node.input_count();
            for (uint input_index = 0; input_index < input_count; ++input_index)
            {
                string inputname = node.input_name(input_index);
                NodeMock output_node = node.outputnode_for_inputname(inputname);               
                if (output_node != null)
                {
                    output_node.remove_all_inputs_for_output(node);
                }
            }


            uint max_output_connections = node.max_output_connections();
            uint output_count = node.output_count();
            for (uint output_index = 0; output_index < output_count; ++output_index)
            {
                for (uint connection_index = 0; connection_index < max_output_connections; ++connection_index)
                {
                    NodeMock input_node = node.input_for_output(output_index, connection_index);
                    if (input_node != null)
                    {
                        input_node.remove_all_outputs_for_input(node);
                    }
                }
            }
            dirty_ = true; 
        }
        /// <summary>
        /// After the delete, the first secondary selection, if there is one, is promoted: it leaves
        /// the list and its flags swap from secondary to primary.
        /// </summary>
        internal void delete_primary_selection()
        {
            delete_node(primary_selection_);

            if (secondary_selections_.Count > 0)
            {
                // Select the first secondary seleciton as primary instead.
                NodeMock node = secondary_selections_[0];
                secondary_selections_.Remove(node);
                node.set_primary_selected(true);
                node.set_secondary_selected(false);
                primary_selection_ = node;                                
            }
            else
            {
                primary_selection_ = null;
            }
            dirty_ = true; 
        }
        /// <summary>
        /// Does nothing unless there is a primary selection, even when secondary nodes are
        /// selected.
        /// </summary>
        internal void delete_selected_nodes()
        {
            if (primary_selection_ == null)
                return;

            delete_node(primary_selection_);
            primary_selection_ = null;

            foreach (NodeMock node in secondary_selections_)            
                delete_node(node);
            secondary_selections_.Clear();
            dirty_ = true; 
        }

        /// <summary>
        /// Unlike delete_node, this leaves the node's connections in place and only removes it from
        /// the list.
        /// </summary>
        internal void extract_node(NodeMock node)
        {
            nodes_.Remove(node);
            dirty_ = true; 
        }

        internal NodeMock create_node(uint node_type)
        {   
            NodeMock node = new NodeMock(node_type);
            nodes_.Add(node);
            dirty_ = true;    
            return node;
        }
        internal void add_node(NodeMock node)
        {            
            nodes_.Add(node);
            dirty_ = true;    
        }
        /// <summary>
        /// The copy has no connections and starts unselected, so it enters neither selection.
        /// </summary>
        internal NodeMock duplicate_node(NodeMock node)
        {
            NodeMock newnode = new NodeMock();
            newnode.copy_from_without_connections(node);
            newnode.set_primary_selected(false);
            newnode.set_secondary_selected(false);
            nodes_.Add(newnode);
            dirty_ = true;
            return newnode;            
        }
        /// <summary>
        /// True when the graph itself changed or when at least one node reports a change. The loop
        /// stops at the first dirty node.
        /// </summary>
        internal bool dirty()
        {
            if (dirty_ == true)
                return true;

            bool has_dirty_node = false;
            foreach (NodeMock node in nodes_)
            {
                if (node.dirty())
                {
                    has_dirty_node = true;
                    break;
                }
            }
            return has_dirty_node;
        }

        /// <summary>
        /// Clears both the graph flag and every node flag, so dirty() stays false until something
        /// changes again.
        /// </summary>
        internal void reset_dirty()
        {
            foreach (NodeMock node in nodes_)            
                node.reset_dirty();
            dirty_ = false;
        }
        internal uint get_node_count_of_type(uint node_type)
        {
            uint count = 0;
            foreach (NodeMock node in nodes_)
            {                
                    if (node.type() == node_type)
                        ++count;
            }
            return count;
        }
        internal List<NodeMock> get_nodes_of_type(uint node_type)
        {
           List<NodeMock> list = new List<NodeMock>();
            foreach (NodeMock node in nodes_)
            {              
                    if (node.type() == node_type)
                        list.Add(node);
            }
            return list;
        }
        
    }
}
