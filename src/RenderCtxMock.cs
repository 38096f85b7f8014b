/*
 * Holds one project reference, which set_project stores and project() hands back unchanged.
 */
using System.Windows;
using System.Windows.Controls;

namespace editorwpf
{
    internal class RenderCtxMock
    {
        internal ProjectMock project() { return project_; }

        internal void set_project(ProjectMock project)
        {
            project_ = project;
        }

        private ProjectMock project_;

    }
}
