/*
 * Contract for a controller that fills a WPF TreeView, handles selection and supplies tooltips by
 * uint parameter.
 */
using System.Windows.Controls;

namespace editorwpf.controllers
{
    interface ITreeViewController
    {
        void set_view(TreeView view);
        void item_selected(uint param);
        string get_tooltip_text(uint param);
        void fill();
    }
}
