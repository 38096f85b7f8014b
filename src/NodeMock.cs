/*
 * Models the nodes of an image-processing graph editor: a node type, its parameters, its on-screen
 * box and its connections to other nodes. A static constructor fills private lists with two node
 * types, one generator and one operation, and with the generator and operation categories. Each
 * instance holds a type number, and nearly every query looks up the matching type entry through
 * find_node_type_spec. If no entry matches, the query returns an empty or zero result. Parameter
 * values are kept as invariant-culture strings keyed by parameter name, and the typed getters and
 * setters parse or format that text. Input links are kept by input name and downstream links in
 * one list, and calls on one node never update the other node.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace editorwpf
{
    class NodeMock
    {
        #region Public Definitions

        /// <summary>
        /// Used by align_with. LEFT and TOP copy the other node's x or y. RIGHT and BOTTOM move
        /// this node so its right or bottom edge lines up with the other node's edge.
        /// </summary>
        internal enum e_displaypos_align
        {
            LEFT=0,
            RIGHT,            
            TOP,
            BOTTOM
        }

        /// <summary>
        /// The kind of data an input or output carries. NONE is also what input_type returns when a
        /// type, index or list can't be found.
        /// </summary>
        internal enum e_connection_type
        {
            NONE=0,
            SCALAR,
            GREYSTREAM,
            RGBSTREAM,
            SCALAR_COLOR_RGB
        }

        /// <summary>
        /// The declared kind of a formal parameter. The typed setters compare against it before
        /// they write, and NONE is the answer for a lookup that fails.
        /// </summary>
        internal enum e_param_type
        {
            NONE=0,
            UINT,
            FLOAT,
            RGB,
            ENUM,
            BOOL
        }

        /// <summary>
        /// Tells the caller of param_value which ref argument was filled. STRING means str_out
        /// holds the stored text. FLOAT means the key was not set and fout was set to 0.0.
        /// </summary>
        internal enum e_paramvalue_ret
        {
            STRING=0,
            FLOAT            
        }


        #endregion

        #region Private Definitions
        /// <summary>
        /// One entry in either the generator or the operation category list. A node type's category
        /// number is an index into the list that its is_generator flag selects.
        /// </summary>
        class CategorySpec
        {
            internal string name;
            internal string description;
        }

        class OutputSpec
        {
            internal string name;
            internal string description;
            internal e_connection_type type;
        }

        class InputSpec
        {
            internal string name;
            internal string description;
            internal e_connection_type type;
        }

        /// <summary>
        /// One choice of an enum parameter. get_enum_val returns the choice's position in the list,
        /// not this value field. In the specs built here the two are equal, for example 0, 1 and 2
        /// for Box, Gaussian and Bartlett.
        /// </summary>
        class EnumValueSpec
        {
            internal string name;
            internal string description;
            internal uint value;
        }

        /// <summary>
        /// Describes one parameter. The has_min_val and has_max_val flags apply to both the uint
        /// and the float bounds. The bound values are read only when their flag is set. enum_values
        /// is filled only for ENUM parameters. A non-empty default_val is copied into param_values_
        /// by set_default_params.
        /// </summary>
        class FormalParamSpec
        {
            internal string name;
            internal string description;
            internal e_param_type type;
            internal bool has_min_val, has_max_val;            
            internal uint uint_min_val, uint_max_val;
            internal float float_min_val, float_max_val;
            internal List<EnumValueSpec> enum_values;
            internal string default_val;
        }

        /// <summary>
        /// A named group of parameters. Group and parameter indexes passed to the formal_param_*
        /// methods index first this group list and then formal_param_specs.
        /// </summary>
        class ParamGroupSpec
        {
            internal string name;
            internal List<FormalParamSpec> formal_param_specs;        
        }

        /// <summary>
        /// Everything known about one node type. type is the key matched against a node's type_.
        /// category indexes the generator or operation category list depending on is_generator.
        /// resource_id is what bmpresource_id returns.
        /// </summary>
        class NodeTypeSpec
        {
            internal bool is_generator;
            internal uint type;
            internal string name;
            internal string description;
            internal uint resource_id;
            internal uint category;
            internal List<ParamGroupSpec> param_group_specs;
            internal List<OutputSpec> output_specs;
            internal List<InputSpec> input_specs;
        }

        /// <summary>
        /// The three static lists are filled once by the static constructor and only read
        /// afterwards. Field initializers run before the static constructor body, so the lists
        /// already exist when it adds to them.
        /// </summary>
        static List<CategorySpec> categories_specs_gen_ = new List<CategorySpec>();
        static List<CategorySpec> categories_specs_op_ = new List<CategorySpec>();
        static List<NodeTypeSpec> node_type_specs_ = new List<NodeTypeSpec>();

        #endregion
        #region Public Static Data

        /// <summary>
        /// Generator type numbers start at 1 and operation numbers at 1000. Static initializers run
        /// in textual order, so LAST is 1+0 = 1 and COUNT is 1-1+1 = 1.
        /// </summary>
        internal static uint NODETYPE_GEN_FIRST = 1;
        internal static uint NODETYPE_GEN_LAST = (NODETYPE_GEN_FIRST+0);
        internal static uint NODETYPE_GEN_COUNT = (NODETYPE_GEN_LAST-NODETYPE_GEN_FIRST+1);

        internal static uint NODETYPE_OP_FIRST = 1000;
        internal static uint NODETYPE_OP_LAST = (NODETYPE_OP_FIRST + 0);

        /// <summary>
        /// Bitmap resource numbers: the generator RGB entry is 105+0 = 105 and the Blur entry is
        /// 300+5 = 305. Each type spec stores its number in resource_id.
        /// </summary>
        internal static uint IDB_NEWNODE_GEN_BASE = 105;
        internal static uint IDB_NEWNODE_OP_BASE = 300;

        internal static uint IDB_NEWNODE_GEN_RGB = (IDB_NEWNODE_GEN_BASE+0);
        internal static uint IDB_NEWNODE_OP_BLUR = (IDB_NEWNODE_OP_BASE+5);
        #endregion
        #region Members
        /// <summary>
        /// Key into node_type_specs_. It defaults to 0, which matches no registered type, so a node
        /// made with the parameterless constructor answers every spec query with an empty result
        /// until set_type is called.
        /// </summary>
        uint type_;
        /// <summary>
        /// Position and size of the node's box. move_display_pos_leftedge and align_with change
        /// them together, while the plain setters change one value at a time.
        /// </summary>
        int display_x_;
        int display_y_;
        int display_w_;
        int display_h_;
        bool minimized_ = false;
        bool primary_selected_ = false;
        bool secondary_selected_ = false;
        bool is_dragging_ = false;
        bool is_disabled_ = false;
        /// <summary>
        /// Set by copy_from_without_connections, align_with and the methods that add or remove
        /// links. It is cleared only by reset_dirty. The plain display, selection and parameter
        /// setters leave it unchanged.
        /// </summary>
        bool dirty_ = false;

        /// <summary>
        /// Maps an input name to the upstream node feeding it, so each input has at most one
        /// source. output_connections_ lists downstream nodes for the single output. Neither
        /// collection updates the other node's side.
        /// </summary>
        Dictionary<string, NodeMock> input_conns_ = new Dictionary<string, NodeMock>();
        List<NodeMock> output_connections_ = new List<NodeMock>();
        string name_ = "";
        /// <summary>
        /// Parameter values as text keyed by parameter name, for example "size" to "0.03". Numbers
        /// are written with the invariant culture so that the float parser reads them back the same
        /// way.
        /// </summary>
        Dictionary<string, string> param_values_ = new Dictionary<string,string>();


        #endregion

        #region Methods

        /// <summary>
        /// Builds the type and category tables. Each block fills one NodeTypeSpec and then appends
        /// it. The order within node_type_specs_ doesn't matter because lookups match the type
        /// field.
        /// </summary>
        static NodeMock() {
            // generators
            {
                NodeTypeSpec spec = new NodeTypeSpec();

                spec.is_generator = true;
                spec.type = NODETYPE_GEN_FIRST;
                spec.name = "RGB";
                spec.description = "Generates a uniformly colored image.";
                spec.resource_id = IDB_NEWNODE_GEN_RGB;
                // Category 0 in the generator list is the "Simple" entry added below.
                spec.category = 0;
                spec.param_group_specs = new List<ParamGroupSpec>();

                ParamGroupSpec pg;

                pg = new ParamGroupSpec();
                pg.name = "General";
                pg.formal_param_specs = new List<FormalParamSpec>();

                FormalParamSpec fp;
                fp = new FormalParamSpec();
                fp.name = "color";
                fp.description = "color that the output RGB image has in all its pixels";
                fp.type = e_param_type.RGB;
                fp.has_min_val = false;
                fp.has_max_val = false;
                fp.uint_min_val = 0;
                fp.uint_max_val = 0;
                fp.float_min_val = 0.0f;
                fp.float_max_val = 0.0f;
                // Same text form that format_color writes and parse_color reads. With only three
                // numbers, alpha comes out as 1.0.
                fp.default_val = "(0.0,0.0,0.0)";

                pg.formal_param_specs.Add(fp);

                spec.param_group_specs.Add(pg);


                spec.output_specs = new List<OutputSpec>();

                OutputSpec op = new OutputSpec();
                op.name = "RGB";
                op.description = "";
                op.type = e_connection_type.RGBSTREAM;
                spec.output_specs.Add(op);

                spec.input_specs = new List<InputSpec>();

                // This input shares the name "color" with the parameter, and input links and
                // parameter values are both keyed by such names.
                InputSpec ip;
                ip = new InputSpec();
                ip.name = "color";
                ip.description = "color that the output RGB image has in all its pixels";
                ip.type = e_connection_type.SCALAR_COLOR_RGB;
                spec.input_specs.Add(ip);



                node_type_specs_.Add(spec);
            }


            // operations
            {
                // The Blur operation gets type 1000 and category 0, which in the operation list is
                // the "Blur" entry.
                NodeTypeSpec spec = new NodeTypeSpec();

                spec.is_generator = false;
                spec.type = NODETYPE_OP_FIRST;
                spec.name = "Blur";
                spec.description = "Blurs an image.";
                spec.resource_id = IDB_NEWNODE_OP_BLUR;
                spec.category = 0;
                spec.param_group_specs = new List<ParamGroupSpec>();

                ParamGroupSpec pg;

                pg = new ParamGroupSpec();
                pg.name = "General";
                pg.formal_param_specs = new List<FormalParamSpec>();

                FormalParamSpec fp;
                fp = new FormalParamSpec();
                fp.name = "type";
                fp.description = "type of blur operation";
                fp.type = e_param_type.ENUM;
                fp.has_min_val = false;
                fp.has_max_val = false;
                fp.uint_min_val = 0;
                fp.uint_max_val = 0;
                fp.float_min_val = 0.0f;
                fp.float_max_val = 0.0f;
                fp.enum_values = new List<EnumValueSpec>();

                EnumValueSpec ev;
                ev = new EnumValueSpec();
                ev.name = "Box";
                ev.description = "";
                ev.value = 0;
                fp.enum_values.Add(ev);

                ev = new EnumValueSpec();
                ev.name = "Gaussian";
                ev.description = "";
                ev.value = 1;
                fp.enum_values.Add(ev);

                ev = new EnumValueSpec();
                ev.name = "Bartlett";
                ev.description = "";
                ev.value = 2;
                fp.enum_values.Add(ev);

                // The default is a choice name, not a number. get_enum_val turns "Box" into
                // position 0 when the value is read as an enum.
                fp.default_val = "Box";

                pg.formal_param_specs.Add(fp);

                fp = new FormalParamSpec();
                fp.name = "size";
                fp.description = "size of blur operation (0=0px, 1=100px)";
                fp.type = e_param_type.FLOAT;
                fp.has_min_val = true;
                fp.has_max_val = true;
                fp.uint_min_val = 0;
                fp.uint_max_val = 0;
                fp.float_min_val = 0.0f;
                fp.float_max_val = 1.0f;
                // Stored as text. param_value_as_float parses it with the invariant culture,
                // giving 0.03f within the 0..1 bounds set above.
                fp.default_val = "0.03";

                pg.formal_param_specs.Add(fp);

                fp = new FormalParamSpec();
                fp.name = "direction";
                fp.description = "direction(s) of blur operation";
                fp.type = e_param_type.ENUM;
                fp.has_min_val = false;
                fp.has_max_val = false;
                fp.uint_min_val = 0;
                fp.uint_max_val = 0;
                fp.float_min_val = 0.0f;
                fp.float_max_val = 0.0f;
                fp.enum_values = new List<EnumValueSpec>();

                ev = new EnumValueSpec();
                ev.name = "horizontal";
                ev.description = "";
                ev.value = 0;
                fp.enum_values.Add(ev);

                ev = new EnumValueSpec();
                ev.name = "vertical";
                ev.description = "";
                ev.value = 1;
                fp.enum_values.Add(ev);

                ev = new EnumValueSpec();
                ev.name = "both";
                ev.description = "";
                ev.value = 2;
                fp.enum_values.Add(ev);

                fp.default_val = "both";                

                pg.formal_param_specs.Add(fp);

                spec.param_group_specs.Add(pg);

                // Second group, so the four region parameters are addressed with group index 1 and
                // parameter indexes 0 to 3.
                pg = new ParamGroupSpec();
                pg.name = "Region Of Interest";
                pg.formal_param_specs = new List<FormalParamSpec>();

                fp = new FormalParamSpec();
                fp.name = "roi-left";
                fp.description = "x coordinate of top-left corner of region-of-interest window";
                fp.type = e_param_type.FLOAT;
                fp.has_min_val = true;
                fp.has_max_val = true;
                fp.uint_min_val = 0;
                fp.uint_max_val = 0;
                fp.float_min_val = 0.0f;
                fp.float_max_val = 1.0f;
                fp.default_val = "0.0";

                pg.formal_param_specs.Add(fp);

                fp = new FormalParamSpec();
                fp.name = "roi-top";
                fp.description = "y coordinate of top-left corner of region-of-interest window";
                fp.type = e_param_type.FLOAT;
                fp.has_min_val = true;
                fp.has_max_val = true;
                fp.uint_min_val = 0;
                fp.uint_max_val = 0;
                fp.float_min_val = 0.0f;
                fp.float_max_val = 1.0f;
                fp.default_val = "0.0";

                pg.formal_param_specs.Add(fp);

                fp = new FormalParamSpec();
                fp.name = "roi-right";
                fp.description = "x coordinate of lower-right corner of region-of-interest window";
                fp.type = e_param_type.FLOAT;
                fp.has_min_val = true;
                fp.has_max_val = true;
                fp.uint_min_val = 0;
                fp.uint_max_val = 0;
                fp.float_min_val = 0.0f;
                fp.float_max_val = 1.0f;
                fp.default_val = "1.0";

                pg.formal_param_specs.Add(fp);

                fp = new FormalParamSpec();
                fp.name = "roi-bottom";
                fp.description = "y coordinate of lower-right corner of region-of-interest window";
                fp.type = e_param_type.FLOAT;
                fp.has_min_val = true;
                fp.has_max_val = true;
                fp.uint_min_val = 0;
                fp.uint_max_val = 0;
                fp.float_min_val = 0.0f;
                fp.float_max_val = 1.0f;
                fp.default_val = "1.0";

                pg.formal_param_specs.Add(fp);

                spec.param_group_specs.Add(pg);


                spec.output_specs = new List<OutputSpec>();

                OutputSpec op;
                op = new OutputSpec();
                op.name = "RGB";
                op.description = "";
                op.type = e_connection_type.RGBSTREAM;
                
                // Input 0 is the image. Inputs 1 to 7 are SCALAR inputs named after the
                // parameters, in the same order as the parameters across both groups.
                spec.input_specs = new List<InputSpec>();

                InputSpec ip;
                ip = new InputSpec();
                ip.name = "RGB";
                ip.description = "input image";
                ip.type = e_connection_type.RGBSTREAM;
                spec.input_specs.Add(ip);

                ip = new InputSpec();
                ip.name = "type";
                ip.description = "type of blur operation";
                ip.type = e_connection_type.SCALAR;
                spec.input_specs.Add(ip);

                ip = new InputSpec();
                ip.name = "size";
                ip.description = "size of blur operation (0=0px, 1=100px)";
                ip.type = e_connection_type.SCALAR;
                spec.input_specs.Add(ip);

                ip = new InputSpec();
                ip.name = "direction";
                ip.description = "direction(s) of blur operation";
                ip.type = e_connection_type.SCALAR;
                spec.input_specs.Add(ip);

                ip = new InputSpec();
                ip.name = "roi-left";
                ip.description = "x coordinate of top-left corner of region-of-interest window";
                ip.type = e_connection_type.SCALAR;
                spec.input_specs.Add(ip);

                ip = new InputSpec();
                ip.name = "roi-top";
                ip.description = "y coordinate of top-left corner of region-of-interest window";
                ip.type = e_connection_type.SCALAR;
                spec.input_specs.Add(ip);

                ip = new InputSpec();
                ip.name = "roi-right";
                ip.description = "x coordinate of lower-right corner of region-of-interest window";
                ip.type = e_connection_type.SCALAR;
                spec.input_specs.Add(ip);

                ip = new InputSpec();
                ip.name = "roi-bottom";
                ip.description = "y coordinate of lower-right corner of region-of-interest window";
                ip.type = e_connection_type.SCALAR;
                spec.input_specs.Add(ip);


                node_type_specs_.Add(spec);
            }


            // categories
            {
                // One category per list. Each type's category number 0 indexes these entries.
                CategorySpec cs = new CategorySpec();
                cs.name = "Simple";
                cs.description = "simple generators";
                categories_specs_gen_.Add(cs);
                
                cs = new CategorySpec();
                cs.name = "Blur";
                cs.description = "operators which blur images";
                categories_specs_op_.Add(cs);
            }
        }

        /// <summary>
        /// Fills param_values_ with every non-empty default of the current node type. A name that
        /// already has a value keeps it, for example when set_type is called again or two groups
        /// share a parameter name.
        /// </summary>
        private void set_default_params()
        {
            NodeTypeSpec ntspec = find_node_type_spec();
            if (ntspec == null)
            {
                return;
            }
            foreach (ParamGroupSpec pgspec in ntspec.param_group_specs)
            {
                foreach (FormalParamSpec fpspec in pgspec.formal_param_specs)
                {
                    if (fpspec.default_val!=null && fpspec.default_val.Length>0 && !param_values_.ContainsKey(fpspec.name))
                    {
                        param_values_.Add(fpspec.name, fpspec.default_val);
                    }
                }
            }
        }

        /// <summary>
        /// type_ is still 0 here, so set_default_params finds no spec and stores nothing. Calling
        /// set_type later fills the defaults.
        /// </summary>
        internal NodeMock()
        {
            set_default_params();
        }

        /// <summary>
        /// With a registered type, for example 1000, the defaults are stored at once: type "Box",
        /// size "0.03", direction "both" and the four roi values.
        /// </summary>
        internal NodeMock(uint type)
        {
            type_ = type;

            set_default_params();
        }

        /// <summary>
        /// Copies type, box, selection flags and name. Connections, parameter values, the
        /// minimized, dragging and disabled flags are left as they were on this node. It marks the
        /// node dirty.
        /// </summary>
        internal void copy_from_without_connections(NodeMock other)
        {
            type_ = other.type_;
            display_x_ = other.display_x_;
            display_y_ = other.display_y_;
            display_w_ = other.display_w_;
            display_h_ = other.display_h_;
            primary_selected_ = other.primary_selected_;
            secondary_selected_ = other.secondary_selected_;
            name_ = other.name_;

            dirty_ = true;
        }

        internal uint type() { return type_; }
        /// <summary>
        /// Defaults of the new type are added, but values stored under the old type stay in
        /// param_values_. Names the two types share keep their old value.
        /// </summary>
        internal void set_type(uint type) { 
            type_ = type;
            
            set_default_params();
        }

        /// <summary>
        /// Returns "" when type_ has no spec, for example a node still at type 0.
        /// </summary>
        internal string type_name()
        {
            NodeTypeSpec spec = find_node_type_spec();
            if (spec == null)
            {
                return "";
            }

            return spec.name;
        }

        /// <summary>
        /// Returns 0 both for an unknown type and for a type in category 0, so callers can't tell
        /// the two apart from this value.
        /// </summary>
        internal uint category()
        {
            NodeTypeSpec spec = find_node_type_spec();
            if (spec == null)
            {
                return 0;
            }

            return spec.category;
        }

        /// <summary>
        /// The category number is checked against the list chosen by is_generator before indexing,
        /// so a number past the end yields "" instead of an exception.
        /// </summary>
        internal string category_name()
        {
            NodeTypeSpec spec = find_node_type_spec();
            if (spec == null)
            {
                return "";
            }

            if (spec.category >= (spec.is_generator ? categories_specs_gen_.Count : categories_specs_op_.Count))
            {
                return "";
            }

            CategorySpec cspec = spec.is_generator ? categories_specs_gen_[(int)spec.category] : categories_specs_op_[(int)spec.category];

            return cspec.name;
        }

        /// <summary>
        /// An unknown type falls back to the generator RGB resource number, 105, instead of 0.
        /// </summary>
        internal uint bmpresource_id()
        {
            NodeTypeSpec spec = find_node_type_spec();
            if (spec == null)
            {
                return IDB_NEWNODE_GEN_RGB;
            }

            
            return spec.resource_id;            
        }

        /// <summary>
        /// The flag picks the list: true gives the generator categories, false the operation
        /// categories. Each list has one entry here.
        /// </summary>
        internal static uint all_categories_count(bool generators)
        {
            return (uint)(generators ? categories_specs_gen_ : categories_specs_op_).Count;
        }

        /// <summary>
        /// An index at or past the count returns "". A uint index can't be negative, so this one
        /// check covers the whole range.
        /// </summary>
        internal static string all_categories_name(bool generators, uint index)
        {
            List<CategorySpec> cat_specs = (generators ? categories_specs_gen_ : categories_specs_op_);
            if (index >= cat_specs.Count)
            {
                return "";
            }
            
            return cat_specs[(int)index].name;
        }

        /// <summary>
        /// Same list choice and range check as all_categories_name.
        /// </summary>
        internal static string all_categories_description(bool generators, uint index)
        {
            List<CategorySpec> cat_specs = (generators ? categories_specs_gen_ : categories_specs_op_);
            if (index >= cat_specs.Count)
            {
                return "";
            }

            return cat_specs[(int)index].description;
        }

        internal uint max_output_connections()
        {
            return 8;
        }

        /// <summary>
        /// For the Blur type this is 8, one image input plus seven scalar inputs; for RGB it is 1.
        /// </summary>
        internal uint input_count()
        {
            NodeTypeSpec spec = find_node_type_spec();
            if (spec == null)
            {
                return 0;
            }
            if (spec.input_specs == null)
            {
                return 0;
            }
            return (uint)spec.input_specs.Count;
        }
        /// <summary>
        /// An unknown type returns e_connection_type.NONE, the same as the other failure paths.
        /// </summary>
        internal e_connection_type input_type(uint input_index)
        {
            NodeTypeSpec spec = find_node_type_spec();
            if (spec == null)
            {
                return e_connection_type.NONE;
            }
            if (spec.input_specs == null)
            {
                return e_connection_type.NONE;
            }
            if (input_index >= spec.input_specs.Count) {
                return e_connection_type.NONE;
            }

            return spec.input_specs[(int)input_index].type;
        }
        /// <summary>
        /// Returns "" for any failed lookup. set_output_for_input(uint, ...) passes that result on
        /// as a dictionary key.
        /// </summary>
        internal string input_name(uint input_index)
        {
            NodeTypeSpec spec = find_node_type_spec();
            if (spec == null)
            {
                return "";
            }
            if (spec.input_specs == null)
            {
                return "";
            }
            if (input_index >= spec.input_specs.Count)
            {
                return "";
            }

            return spec.input_specs[(int)input_index].name;
        }


        /// <summary>
        /// Every node reports a single output. The connection methods below accept output index 0
        /// only.
        /// </summary>
        internal uint output_count()
        {
            return 1;
        }
        internal e_connection_type output_type(uint output_index)
        {
            return e_connection_type.RGBSTREAM;
        }
        internal string output_name(uint output_index)
        {
            return "RGB";
        }


        internal string name() { return name_; }
        internal void set_name(string name) { name_ = name; }


        /// <summary>
        /// Counts of 0 here also mean the type wasn't found, so loops over groups simply do
        /// nothing.
        /// </summary>
        internal uint formal_param_group_count()
        {
            NodeTypeSpec spec = find_node_type_spec();
            if (spec == null)
            {
                return 0;
            }

            if (spec.param_group_specs == null)
            {
                return 0;
            }

            return (uint)spec.param_group_specs.Count;            
        }

        internal string formal_param_group_name(uint group_index)
        {
            NodeTypeSpec spec = find_node_type_spec();
            if (spec == null)
            {
                return "";
            }

            if (spec.param_group_specs == null)
            {
                return "";
            }

            if (group_index >= spec.param_group_specs.Count)
            {
                return "";
            }


            return spec.param_group_specs[(int)group_index].name;
        }

        /// <summary>
        /// Each guard checks one level of the spec tree in turn: the type, the group list, the
        /// group index, then the parameter list. Any miss returns 0.
        /// </summary>
        internal uint formal_param_count(uint group_index)
        {
            NodeTypeSpec spec = find_node_type_spec();
            if (spec == null)
            {
                return 0;
            }
            if (spec.param_group_specs == null)
            {
                return 0;
            }
            if (group_index >= spec.param_group_specs.Count)
            {
                return 0;
            }
            if (spec.param_group_specs[(int)group_index].formal_param_specs == null)
            {
                return 0;
            }
            return (uint)spec.param_group_specs[(int)group_index].formal_param_specs.Count;
        }

        /// <summary>
        /// Name of a parameter by position. The names are the keys into param_values_, so this is
        /// how the index-based getters and setters find their stored text.
        /// </summary>
        internal string formal_param_name(uint group_index, uint param_index)
        {
            NodeTypeSpec spec = find_node_type_spec();
            if (spec == null)
            {
                return "";
            }
            if (spec.param_group_specs == null)
            {
                return "";
            }
            if (group_index >= spec.param_group_specs.Count)
            {
                return "";
            }
            if (spec.param_group_specs[(int)group_index].formal_param_specs == null)
            {
                return "";
            }
            if (param_index >= spec.param_group_specs[(int)group_index].formal_param_specs.Count)
            {
                return "";
            }

            return spec.param_group_specs[(int)group_index].formal_param_specs[(int)param_index].name;
        }

        /// <summary>
        /// The typed setters call this first. A NONE result for a bad index stops them, because
        /// NONE never equals the type they require.
        /// </summary>
        internal e_param_type formal_param_type(uint group_index, uint param_index)
        {
            NodeTypeSpec spec = find_node_type_spec();
            if (spec == null)
            {
                return e_param_type.NONE;
            }
            if (spec.param_group_specs == null)
            {
                return e_param_type.NONE;
            }
            if (group_index >= spec.param_group_specs.Count)
            {
                return e_param_type.NONE;
            }
            if (spec.param_group_specs[(int)group_index].formal_param_specs == null)
            {
                return e_param_type.NONE;
            }
            if (param_index >= spec.param_group_specs[(int)group_index].formal_param_specs.Count)
            {
                return e_param_type.NONE;
            }

            return spec.param_group_specs[(int)group_index].formal_param_specs[(int)param_index].type;
        }

        /// <summary>
        /// minval is written only on success. On a false result the caller's variable keeps
        /// whatever it held before the call.
        /// </summary>
        internal bool formal_param_uint_minval(ref uint minval, uint group_index, uint param_index)
        {
            NodeTypeSpec spec = find_node_type_spec();
            if (spec == null)
            {
                return false;
            }
            if (spec.param_group_specs == null)
            {
                return false;
            }
            if (group_index >= spec.param_group_specs.Count)
            {
                return false;
            }
            if (spec.param_group_specs[(int)group_index].formal_param_specs == null)
            {
                return false;
            }
            if (param_index >= spec.param_group_specs[(int)group_index].formal_param_specs.Count)
            {
                return false;
            }
            
            if (spec.param_group_specs[(int)group_index].formal_param_specs[(int)param_index].has_min_val)
            {
                minval = spec.param_group_specs[(int)group_index].formal_param_specs[(int)param_index].uint_min_val;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Like formal_param_uint_minval but reads the upper bound. maxval is changed only when the
        /// method returns true.
        /// </summary>
        internal bool formal_param_uint_maxval(ref uint maxval, uint group_index, uint param_index)
        {
            NodeTypeSpec spec = find_node_type_spec();
            if (spec == null)
            {
                return false;
            }
            if (spec.param_group_specs == null)
            {
                return false;
            }
            if (group_index >= spec.param_group_specs.Count)
            {
                return false;
            }
            if (spec.param_group_specs[(int)group_index].formal_param_specs == null)
            {
                return false;
            }
            if (param_index >= spec.param_group_specs[(int)group_index].formal_param_specs.Count)
            {
                return false;
            }

            if (spec.param_group_specs[(int)group_index].formal_param_specs[(int)param_index].has_max_val)
            {
                maxval = spec.param_group_specs[(int)group_index].formal_param_specs[(int)param_index].uint_max_val;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Only reports the flag. The bound itself comes from formal_param_float_minval, which
        /// returns 0.0 when there is no bound.
        /// </summary>
        internal bool formal_param_float_has_minval(uint group_index, uint param_index)
        {
            NodeTypeSpec spec = find_node_type_spec();
            if (spec == null)
            {
                return false;
            }
            if (spec.param_group_specs == null)
            {
                return false;
            }
            if (group_index >= spec.param_group_specs.Count)
            {
                return false;
            }
            if (spec.param_group_specs[(int)group_index].formal_param_specs == null)
            {
                return false;
            }
            if (param_index >= spec.param_group_specs[(int)group_index].formal_param_specs.Count)
            {
                return false;
            }

            return spec.param_group_specs[(int)group_index].formal_param_specs[(int)param_index].has_min_val;
        }
        /// <summary>
        /// Returns 0.0 on every failed lookup and when no minimum is set, so 0.0 is the lower end
        /// either way.
        /// </summary>
        internal float formal_param_float_minval(uint group_index, uint param_index)
        {
            NodeTypeSpec spec = find_node_type_spec();
            if (spec == null)
            {
                return 0.0f;
            }
            if (spec.param_group_specs == null)
            {
                return 0.0f;
            }
            if (group_index >= spec.param_group_specs.Count)
            {
                return 0.0f;
            }
            if (spec.param_group_specs[(int)group_index].formal_param_specs == null)
            {
                return 0.0f;
            }
            if (param_index >= spec.param_group_specs[(int)group_index].formal_param_specs.Count)
            {
                return 0.0f;
            }

            if (spec.param_group_specs[(int)group_index].formal_param_specs[(int)param_index].has_min_val)
            {
                return spec.param_group_specs[(int)group_index].formal_param_specs[(int)param_index].float_min_val;
            }
            return 0.0f;
        }

        /// <summary>
        /// Only reports the flag. The bound itself comes from formal_param_float_maxval.
        /// </summary>
        internal bool formal_param_float_has_maxval(uint group_index, uint param_index)
        {
            NodeTypeSpec spec = find_node_type_spec();
            if (spec == null)
            {
                return false;
            }
            if (spec.param_group_specs == null)
            {
                return false;
            }
            if (group_index >= spec.param_group_specs.Count)
            {
                return false;
            }
            if (spec.param_group_specs[(int)group_index].formal_param_specs == null)
            {
                return false;
            }
            if (param_index >= spec.param_group_specs[(int)group_index].formal_param_specs.Count)
            {
                return false;
            }

            return spec.param_group_specs[(int)group_index].formal_param_specs[(int)param_index].has_max_val;            
        }

        /// <summary>
        /// Falls back to 1.0 instead of 0.0, so a caller that ignores the has-max flag gets the
        /// range 0..1. For "size" the stored maximum is also 1.0.
        /// </summary>
        internal float formal_param_float_maxval(uint group_index, uint param_index)
        {
            NodeTypeSpec spec = find_node_type_spec();
            if (spec == null)
            {
                return 1.0f;
            }
            if (spec.param_group_specs == null)
            {
                return 1.0f;
            }
            if (group_index >= spec.param_group_specs.Count)
            {
                return 1.0f;
            }
            if (spec.param_group_specs[(int)group_index].formal_param_specs == null)
            {
                return 1.0f;
            }
            if (param_index >= spec.param_group_specs[(int)group_index].formal_param_specs.Count)
            {
                return 1.0f;
            }

            if (spec.param_group_specs[(int)group_index].formal_param_specs[(int)param_index].has_max_val)
            {
                return spec.param_group_specs[(int)group_index].formal_param_specs[(int)param_index].float_max_val;
            }
            return 1.0f;
        }

        /// <summary>
        /// Returns 0 for non-ENUM parameters, whose enum_values stays null, so loops over choices
        /// do nothing for them.
        /// </summary>
        internal uint formal_param_enum_count(uint group_index, uint param_index)
        {
            NodeTypeSpec spec = find_node_type_spec();
            if (spec == null)
            {
                return 0;
            }
            if (spec.param_group_specs == null)
            {
                return 0;
            }
            if (group_index >= spec.param_group_specs.Count)
            {
                return 0;
            }
            if (spec.param_group_specs[(int)group_index].formal_param_specs == null)
            {
                return 0;
            }
            if (param_index >= spec.param_group_specs[(int)group_index].formal_param_specs.Count)
            {
                return 0;
            }
            if (spec.param_group_specs[(int)group_index].formal_param_specs[(int)param_index].enum_values == null)
            {
                return 0;
            }

            return (uint)spec.param_group_specs[(int)group_index].formal_param_specs[(int)param_index].enum_values.Count;
        }

        /// <summary>
        /// Adds an index check on the choice list. For Blur's "direction" (group 0, parameter 2),
        /// index 2 gives "both".
        /// </summary>
        internal string formal_param_enum_name(uint group_index, uint param_index, uint enum_index)
        {
            NodeTypeSpec spec = find_node_type_spec();
            if (spec == null)
            {
                return "";
            }
            if (spec.param_group_specs == null)
            {
                return "";
            }
            if (group_index >= spec.param_group_specs.Count)
            {
                return "";
            }
            if (spec.param_group_specs[(int)group_index].formal_param_specs == null)
            {
                return "";
            }
            if (param_index >= spec.param_group_specs[(int)group_index].formal_param_specs.Count)
            {
                return "";
            }
            if (spec.param_group_specs[(int)group_index].formal_param_specs[(int)param_index].enum_values == null)
            {
                return "";
            }
            if (enum_index >= spec.param_group_specs[(int)group_index].formal_param_specs[(int)param_index].enum_values.Count)
            {
                return "";
            }

            return spec.param_group_specs[(int)group_index].formal_param_specs[(int)param_index].enum_values[(int)enum_index].name;

        }
        

        /// <summary>
        /// If the key is stored, the text goes to str_out and fout is left unchanged. Otherwise
        /// fout becomes 0.0 and str_out is left unchanged. The caller reads whichever argument the
        /// return value names.
        /// </summary>
        internal e_paramvalue_ret param_value(RenderCtxMock ctx, ref string str_out, ref float fout, string key)
        {
            if (param_values_.ContainsKey(key))
            {
                str_out = param_values_[key];
                return e_paramvalue_ret.STRING;
            }
            else
            {
                // return 0.0 for unset parameters
                fout = 0.0f;
                return e_paramvalue_ret.FLOAT;
            }
        }


        /// <summary>
        /// A bad index makes formal_param_name return "", so the lookup is done with key "" and
        /// normally takes the unset branch.
        /// </summary>
        internal e_paramvalue_ret param_value(RenderCtxMock ctx, ref string str_out, ref float fout,uint group_index, uint param_index)
        {
            string key = formal_param_name(group_index, param_index);

            return param_value(ctx,ref str_out,ref fout,key);            
        }

        internal bool param_value_as_uint(RenderCtxMock ctx, ref uint out_, uint group_index, uint param_index)
        {            
            return false;
        }

        /// <summary>
        /// Converts the stored choice name to its list position through get_enum_val, using 0 when
        /// the name matches no choice. For example, "Gaussian" gives 1 and an unknown name gives 0.
        /// It returns true whenever the key is stored.
        /// </summary>
        internal bool param_enum_value(RenderCtxMock ctx, ref uint out_, uint group_index, uint param_index)
        {
            string key = formal_param_name(group_index, param_index);
            if (param_values_.ContainsKey(key))
            {
                string strval = param_values_[key];                

                out_ = get_enum_val(ctx, key, 0);
                return true;
            }

            return false;
        }

        /// <summary>
        /// A stored value that doesn't parse gives 0.0 and still returns true. Only a missing key
        /// returns false, and then out_ is left unchanged.
        /// </summary>
        internal bool param_value_as_float(RenderCtxMock ctx, ref float out_, uint group_index, uint param_index)
        {
            string key = formal_param_name(group_index, param_index);
            if (param_values_.ContainsKey(key))
            {
                string strval = param_values_[key];
                float retval = 0.0f;

                try
                {
                    retval = float.Parse(strval, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                }
                catch (Exception) { }
                out_ = retval;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns parse_color's result, so text without '(' gives false. A malformed number inside
        /// the brackets makes the parser throw, because parse_color doesn't catch it.
        /// </summary>
        internal bool param_value_as_color(RenderCtxMock ctx, ref float out_r, ref float out_g, ref float out_b, ref float out_alpha, uint group_index, uint param_index)
        {
            string key = formal_param_name(group_index, param_index);
            if (param_values_.ContainsKey(key))
            {
                string strval = param_values_[key];
                return parse_color(ref out_r, ref out_g, ref out_b, ref out_alpha, strval);
            }            

            return false;
        }

        /// <summary>
        /// Inserts a new value or replaces an existing one under the key. The dirty flag is not
        /// touched.
        /// </summary>
        internal void set_param_value(string key, string value)
        {
            if (param_values_.ContainsKey(key))
            {
                param_values_[key] = value;
            }
            else
            {
                param_values_.Add(key, value);
            }
        }

        /// <summary>
        /// Writes only to a parameter declared UINT; any other type or a bad index returns
        /// silently. No parameter in the specs built here is UINT.
        /// </summary>
        internal void set_param_value_uint(uint group_index, uint param_index, uint value)
        {
            if (formal_param_type(group_index,param_index) != e_param_type.UINT)
            {
                return;
            }

            string key = formal_param_name(group_index, param_index);            
            string strval = string.Format(System.Globalization.CultureInfo.InvariantCulture.NumberFormat, "{0}", value);
            set_param_value(key, strval);
        }

        /// <summary>
        /// Checks the type and formats with the invariant culture, so 0.25f is stored as "0.25"
        /// whatever the user's locale. The min and max bounds are not checked here.
        /// </summary>
        internal void set_param_value_float(uint group_index, uint param_index, float value)
        {
            if (formal_param_type(group_index, param_index) != e_param_type.FLOAT)
            {
                return;
            }

            string key = formal_param_name(group_index, param_index);
            string strval = string.Format(System.Globalization.CultureInfo.InvariantCulture.NumberFormat, "{0}", value);
            set_param_value(key, strval);
        }

        /// <summary>
        /// Only RGB parameters accept this. The stored text has four parts, for example
        /// "(1,0.5,0,1)", which parse_color reads back including alpha.
        /// </summary>
        internal void set_param_value_color(uint group_index, uint param_index, float r, float g, float b, float alpha)
        {
            if (formal_param_type(group_index, param_index) != e_param_type.RGB)
            {
                return;
            }

            string key = formal_param_name(group_index, param_index);
            string strval = format_color(r, g, b, alpha);            
            set_param_value(key, strval);
        }
        



        internal int display_x() { return display_x_; }
        internal int display_y() { return display_y_; }
        internal int display_w() { return display_w_; }
        internal int display_h() { return display_h_; }

        internal void set_display_x(int x) { display_x_ = x; }
        internal void set_display_y(int y) { display_y_ = y; }
        internal void set_display_w(int w) { display_w_ = w; }
        internal void set_display_h(int h) { display_h_ = h; }

        /// <summary>
        /// Moves the left edge by delta and keeps the right edge fixed. For x=10, w=100, min 30:
        /// delta 20 gives x=30, w=80. Delta 80 would leave width 20, so the else branch clamps:
        /// x=10+100-30=80, w=30, and the right edge stays at 110. A negative delta widens the box.
        /// </summary>
        internal void move_display_pos_leftedge(int delta, int min_width)
        {
            int newwidth = display_w_ - delta;
            if (newwidth > min_width)
            {
                display_x_ += delta;                
                display_w_ = newwidth;
            }
            else
            {
                display_x_ = (display_x_ + display_w_) - min_width;
                display_w_ = min_width;
            }
        }




        internal bool minimized() { return minimized_; }
        internal void toggle_minimized() { minimized_ = !minimized_; }

        /// <summary>
        /// Changes only one coordinate of this node. For RIGHT, with the other box at x=100, w=80
        /// (right edge 180) and this box 50 wide, x becomes 130. An enum value outside the four
        /// cases changes nothing but still marks the node dirty.
        /// </summary>
        internal void align_with(e_displaypos_align align, NodeMock other)
        {
            int otherbottom, otherright;

            switch (align)
            {
                case NodeMock.e_displaypos_align.LEFT:
                    display_x_ = other.display_x_;
                    break;

                case NodeMock.e_displaypos_align.RIGHT:
                    otherright = other.display_x_ + other.display_w_;
                    display_x_ = otherright - display_w_;
                    break;

                case NodeMock.e_displaypos_align.TOP:
                    display_y_ = other.display_y_;
                    break;

                case NodeMock.e_displaypos_align.BOTTOM:
                    otherbottom = other.display_y_ + other.display_h_;
                    display_y_ = otherbottom - display_h_;
                    break;
            }

            dirty_ = true;
        }


        internal bool is_primary_selected() { return primary_selected_; }
        internal void set_primary_selected(bool selected) { primary_selected_ = selected; }

        internal bool is_secondary_selected() { return secondary_selected_; }
        internal void set_secondary_selected(bool selected) { secondary_selected_ = selected; }

        internal bool is_dragging() { return is_dragging_; }
        internal void set_is_dragging(bool is_dragging) { is_dragging_ = is_dragging; }

        internal bool is_disabled() { return is_disabled_; }
        internal void set_disabled(bool val) { is_disabled_ = val; }
        internal void disable() { is_disabled_ = true; }
        internal void enable () { is_disabled_ = false; }

        internal bool dirty() { return dirty_; }
        internal void reset_dirty() { dirty_ = false; }

        /// <summary>
        /// A null node removes the link for that input name. A non-null node is added with
        /// Dictionary.Add, which throws if the name is already linked, so an existing link has to
        /// be cleared first. Only this node's side is changed.
        /// </summary>
        internal void set_output_for_input(string key, NodeMock node)
        {
            if (node == null)
            {
                input_conns_.Remove(key);            
            }
            else
            {
                input_conns_.Add(key, node);
            }
        }
        /// <summary>
        /// An index past the input count maps to the name "", so the link is stored or removed
        /// under that key.
        /// </summary>
        internal void set_output_for_input(uint input_index, NodeMock node)
        {
            string input_name = this.input_name(input_index);

            set_output_for_input(input_name, node);            
        }

        /// <summary>
        /// Checks the index against input_count first, so an out-of-range index returns null
        /// instead of looking up "".
        /// </summary>
        internal NodeMock outputnode_for_input_at(uint input_index)
        {
            if (input_index >= input_count())
            {
                return null;
            }

            return outputnode_for_inputname(input_name(input_index));
        }

        /// <summary>
        /// Returns null when the input has no upstream node.
        /// </summary>
        internal NodeMock outputnode_for_inputname(string key)
        {
            if (input_conns_.ContainsKey(key))
            {
                return input_conns_[key];
            }

            return null;            
        }

        /// <summary>
        /// All downstream nodes sit in one list. With output_index limited to 0, conn_index is
        /// simply a position in that list.
        /// </summary>
        internal NodeMock input_for_output(uint output_index, uint conn_index)
        {            
            if (output_index >= output_count())
            {
                return null;
            }
        
            if (conn_index >= output_connections_.Count)
            {
                return null;
            }

            return output_connections_[(int)conn_index];
        }
        /// <summary>
        /// List.Add accepts the same node twice, so duplicate links are possible. No limit is
        /// checked here.
        /// </summary>
        internal void add_input_for_output(uint output_index, NodeMock node)
        {
            if (node == null)
            {
                return;
            }

            if (output_index >= output_count())
            {
                return;
            }
            
            output_connections_.Add(node);
            dirty_ = true;            
        }

        /// <summary>
        /// Removes only the first occurrence of the node and marks the node dirty. Nothing is
        /// changed if the node is null, the output index is out of range or the node isn't linked.
        /// </summary>
        internal void remove_input_for_output(uint output_index, NodeMock node)
        {
            if (node == null)
            {
                return;
            }

            if (output_index >= output_count())
            {
                return;
            }

            if (!output_connections_.Contains(node))
            {
                return;
            }

            output_connections_.Remove(node);
            dirty_ = true;
        }

        /// <summary>
        /// Removes by position. Unlike the node-based overload, it leaves dirty_ unchanged.
        /// </summary>
        internal void remove_input_for_output(uint output_index, uint conn_index)
        {
            if (output_index >= output_count())
            {
                return;
            }

            if (conn_index >= output_connections_.Count)
            {
                return;
            }

            output_connections_.RemoveAt((int)conn_index);
        }

        /// <summary>
        /// Runs once per output, and each call removes at most one occurrence. With one output, a
        /// node added twice keeps one link after this call.
        /// </summary>
        internal void remove_all_inputs_for_output(NodeMock node)
        {
            uint count = output_count();
            for (uint i = 0; i < count; i++)
            {
                remove_input_for_output(i, node);
            }
        }

        /// <summary>
        /// A dictionary can't be changed while a foreach runs over it. So each pass removes one
        /// matching entry, breaks out, and starts a new pass. The loop ends after a pass that finds
        /// no match. dirty_ is set only if something was removed.
        /// </summary>
        internal void remove_all_outputs_for_input(NodeMock node)
        {
            bool cont = true, found = false;

            while (cont)
            {
                cont = false;

                foreach (KeyValuePair<string, NodeMock> pair in input_conns_)
                {
                    if (pair.Value == node)
                    {
                        cont = true;
                        found = true;

                        input_conns_.Remove(pair.Key);
                        break;
                    }
                }
            }

            if (found)
            {
                dirty_ = true;
            }
        }

        /// <summary>
        /// Removes one input link fed by the node. "First" is the first match in the dictionary's
        /// enumeration order, which is not guaranteed to be insertion order. Returns whether a link
        /// was removed.
        /// </summary>
        internal bool remove_first_output_for_input(NodeMock node)
        {
            string found_key = null;

            foreach (KeyValuePair<string, NodeMock> pair in input_conns_)
            {
                if (pair.Value == node)
                {
                    found_key = pair.Key;
                    break;
                }
            }

            if (found_key!=null)
            {
                input_conns_.Remove(found_key);
                dirty_ = true;
                
                return true;
            }

            return false;
        }

        #endregion

        #region Private

        /// <summary>
        /// Linear search that stops at the first spec whose type equals type_. It returns null when
        /// none matches, for example for type 0, and every caller checks for that null.
        /// </summary>
        NodeTypeSpec find_node_type_spec()
        {
            NodeTypeSpec spec = null;
            foreach (NodeTypeSpec searchSpec in node_type_specs_)
            {
                if (searchSpec.type == type_)
                {
                    spec = searchSpec;
                    break;
                }
            }

            return spec;
        }

        /// <summary>
        /// Writes four comma-separated numbers in brackets with the invariant culture, so a decimal
        /// comma can't be mistaken for the separator.
        /// </summary>
        string format_color(float r, float g, float b, float alpha)
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture.NumberFormat, "({0},{1},{2},{3})", r, g, b, alpha);            
        }

        /// <summary>
        /// Reads "(r,g,b[,a])" or "bytes(r,g,b[,a])". For the byte form each number is divided by
        /// 255, so "bytes(255,128,0)" gives 1.0, about 0.502 and 0.0. Missing parts keep the
        /// defaults set below, 0.0 for colors and 1.0 for alpha. It returns false only when there
        /// is no '('.
        /// </summary>
        bool parse_color(ref float out_r,ref float out_g,ref float out_b,ref float out_alpha,string str)
        {            
            int start;
            int end;

            start = str.IndexOf('(');

            if (start>=0)
            {
                bool bindfloats = true;
                // Any prefix before '(' other than "bytes" is ignored and the numbers are read as
                // floats.
                if (start>0)
                {
                    string specifier = str.Substring(0, start);
                    if (specifier.Equals("bytes"))
                    {
                        bindfloats = false;
                    }
                }


                // Reset before parsing so that parts missing from the text read as 0, with alpha
                // at 1, instead of keeping the caller's old values.
                out_r = 0.0f;                
                out_g = 0.0f;
                out_b = 0.0f;
                out_alpha = 1.0f;

                end = str.IndexOf(')');
                if (end >= 0)
                {                    
                    int curend;
                    string curfloatstr;

                    start = start + 1;
                    curend = str.IndexOf(',');
                    // Without a comma, red runs up to ')'.
                    if (curend < 0) curend = end;
                    curfloatstr = str.Substring(start, (curend-start));
                    out_r = bindfloats ? float.Parse(curfloatstr, CultureInfo.InvariantCulture.NumberFormat) : (uint.Parse(curfloatstr, CultureInfo.InvariantCulture.NumberFormat) / 255.0f);                    

                    start = curend + 1;
                    if (start < end)
                    {
                        curend = str.IndexOf(',',start);
                        // Without a further comma, green runs up to ')'.
                        if (curend < 0) curend = end;
                        if (curend >= 0)
                        {
                            curfloatstr = str.Substring(start, (curend - start));
                            out_g = bindfloats ? float.Parse(curfloatstr, CultureInfo.InvariantCulture.NumberFormat) : (uint.Parse(curfloatstr, CultureInfo.InvariantCulture.NumberFormat) / 255.0f);

                            start = curend + 1;
                            if (start < end)
                            {
                                // Blue ends at the next comma if there is one, otherwise at ')'. A
                                // comma after blue is what makes the parser read an alpha value.
                                curend = str.IndexOf(',', start);
                                curfloatstr = str.Substring(start, ((curend >= 0) ? (curend - start) : (end-start)));                                
                                out_b = bindfloats ? float.Parse(curfloatstr, CultureInfo.InvariantCulture.NumberFormat) : (uint.Parse(curfloatstr, CultureInfo.InvariantCulture.NumberFormat) / 255.0f);

                                if (curend >= 0)
                                {
                                    start = curend + 1;
                                    curfloatstr = str.Substring(start, (end - start));
                                    out_alpha = bindfloats ? float.Parse(curfloatstr, CultureInfo.InvariantCulture.NumberFormat) : (uint.Parse(curfloatstr, CultureInfo.InvariantCulture.NumberFormat) / 255.0f);
                                }
                            }
                        }
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Looks up the parameter named key among ENUM parameters in every group, then finds the
        /// position of the stored text in its choice list. For "direction" stored as "both" this
        /// gives 2. An empty or unmatched value, or an unset key, returns default_val. The group
        /// loop continues after a match, so a later group with the same ENUM name would decide the
        /// result.
        /// </summary>
        uint get_enum_val(RenderCtxMock ctx,string key, uint default_val)
        {
            uint retval = default_val;
            string str_out="";
            float f_out= 0.0f;
            e_paramvalue_ret pvret = param_value(ctx, ref str_out, ref f_out, key);
            if (pvret == e_paramvalue_ret.STRING)
            {
                if (str_out.Length > 0)
                {
                    uint group_count = formal_param_group_count();
                    for (uint i = 0; i < group_count; i++)
                    {
                        uint param_count = formal_param_count(i);
                        uint j;
                        string param_name;
                        // Stops at the first ENUM parameter named key. If the loop ends without a
                        // match, j equals param_count, and the check below skips this group.
                        for (j = 0; j < param_count; j++)
                        {
                            if (formal_param_type(i, j) == e_param_type.ENUM)
                            {
                                param_name = formal_param_name(i, j);
                                if (param_name.Equals(key))
                                {
                                    break;
                                }
                            }
                        }

                        if (j < param_count)
                        {
                            // found it
                            uint enum_count = formal_param_enum_count(i, j);
                            uint k;
                            string enum_name;
                            // Name matching is exact and case-sensitive, so "box" does not match
                            // "Box".
                            for (k = 0; k < enum_count; k++)
                            {
                                enum_name = formal_param_enum_name(i, j, k);
                                if (enum_name.Equals(str_out))
                                {
                                    retval = k;
                                    break;
                                }
                            }
                        }
                    }

                }
            }

            return retval;
        }

        #endregion
    }
}
