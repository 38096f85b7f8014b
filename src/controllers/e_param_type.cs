/*
 * Lists parameter value kinds, with FLOAT and RGB swapped relative to e_proptype.
 */
namespace editorwpf.controllers
{
    enum e_param_type
    {
        NONE,

        UINT, 
        FLOAT,
        RGB,
        ENUM, 
        BOOL 
    }
}
