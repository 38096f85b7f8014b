/*
 * Contract between a property panel and the source of a node's properties. A property is addressed
 * by a group index and a property index within that group. Getters with ref parameters write the
 * value into the parameter and also return a bool. The *_changed methods pass values edited in the
 * panel back to the source.
 */
namespace editorwpf.controllers
{
    /// <summary>
    /// Member order sets the numeric values: FLOAT is 3 here but 2 in e_param_type.
    /// </summary>
    enum e_proptype
    {
        NONE,
        UINT,
        RGB,
        FLOAT,
        ENUM,
        BOOL
    }

    interface IPropViewController
    {
	    bool has_node();
	    string node_name();
        void set_node_name(string node_name);
	    /// <summary>
	    /// prop_group_count gives the range of group_index, and prop_count gives the range of
	    /// prop_index for one group.
	    /// </summary>
	    uint prop_group_count();
	    string prop_group_name(uint group_index);
	    uint prop_count(uint group_index);
	    e_proptype prop_type(uint group_index, uint prop_index);
	    string prop_name(uint group_index, uint prop_index);
	    string prop_value(uint group_index, uint prop_index);
	    bool prop_value_uint(
		    ref uint out_,
		    uint group_index,
		    uint prop_index);
	    bool prop_value_float(
		    ref float out_,
		    uint group_index,
		    uint prop_index);
	    bool prop_value_enum(
		    ref uint out_,
		    uint group_index,
		    uint prop_index);
	    /// <summary>
	    /// Colour values come as four floats: red, green, blue and alpha.
	    /// </summary>
	    bool prop_value_color(
		    ref float out_r,
            ref float out_g,
            ref float out_b,
            ref float out_alpha,
            uint group_index,
		    uint prop_index);
	    bool prop_editable(uint group_index, uint prop_index);
	    /// <summary>
	    /// The min/max getters give the bounds for uint and float properties through the same
	    /// ref-and-bool pattern.
	    /// </summary>
	    bool prop_uint_minval(
		    ref uint out_,
		    uint group_index,
		    uint prop_index);
	    bool prop_uint_maxval(
		    ref uint out_,
		    uint group_index,
		    uint prop_index);
	    bool prop_float_minval(
		    ref float out_,
		    uint group_index,
		    uint prop_index);
	    bool prop_float_maxval(
		    ref float out_,
		    uint group_index,
		    uint prop_index);
	    /// <summary>
	    /// prop_enum_count gives the range of enum_index in prop_enum_name.
	    /// </summary>
	    uint prop_enum_count(uint group_index, uint prop_index);
	    string prop_enum_name(
		    uint group_index,
		    uint prop_index,
		    uint enum_index);
	    bool prop_edit_triggered(uint group_index, uint prop_index);
	    bool prop_curveable_time(
		    uint group_index,
		    uint prop_index);
	    bool prop_curve_time_enabled(
		    uint group_index,
		    uint prop_index);
	    void prop_curveedit_time_triggered(
		    uint group_index,
		    uint prop_index);
	    void prop_curveedit_triggered(
		    uint group_index,
		    uint prop_index);
	    void uint_value_changed(
		    uint group_index,
		    uint prop_index,
		    uint value);
	    void float_value_changed(
		    uint group_index,
		    uint prop_index,
		    float value);
	    void rgb_value_changed(
		    uint group_index,
		    uint prop_index,
            float r,
            float g,
            float b,
            float alpha);
	    void enum_value_changed(
		    uint group_index,
		    uint prop_index,
		    uint value);
	    void bool_value_changed(
		    uint group_index,
		    uint prop_index,
		    bool value);
    }
}
