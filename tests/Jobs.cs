using System;
using System.IO;

namespace editorwpf.tests
{
    /// <summary>
    /// The engine calls that MainController makes for its jobs, in the same order.
    /// </summary>
    static class Jobs
    {
        internal const uint RGB = 0, BLUR = 1005;

        /// <summary>
        /// A 2x2 JPEG image, for an asset.
        /// </summary>
        internal static readonly string orange_jpg = Path.Combine(AppContext.BaseDirectory, "data", "orange.jpg");

        internal static Graph project_with_graph(out Project project)
        {
            project = new Project();
            return project.add_graph_and_activate();
        }

        /// <summary>
        /// connect_nodes: the source's output goes to the target's first free input of its type.
        /// </summary>
        internal static bool connect(Node target, Node source)
        {
            uint source_type = source.output_count() > 0 ? source.output_type(0) : (uint)Node.e_connection_type.NONE;
            for (uint i = 0; i < target.input_count(); i++)
            {
                if (target.outputnode_for_input_at(i) == null && target.input_type(i) == source_type)
                {
                    target.set_output_for_input(i, source);
                    source.add_input_for_output(0, target);
                    return true;
                }
            }
            return false;
        }

        internal static void unconnect(Node primary, Node secondary)
        {
            primary.remove_all_outputs_for_input(secondary);
            secondary.remove_all_inputs_for_output(primary);
            secondary.remove_all_outputs_for_input(primary);
            primary.remove_all_inputs_for_output(secondary);
        }

        /// <summary>
        /// render_node; the caller deletes the buffer.
        /// </summary>
        internal static ImageBufferFloat4 render(Project project, Node node, uint width, uint height)
        {
            ImageBufferFloat4 imgbuf = new ImageBufferFloat4(width, height);
            RenderBufferPool pool = new RenderBufferPool(width, height, 1);
            RenderCtx ctx = new RenderCtx();
            ctx.set_project(project);
            ctx.set_target_buf(imgbuf);
            ctx.set_pool(pool);
            ctx.set_for_preview(true);
            ctx.set_preview_supersampling(false);
            node.render(ctx);
            ctx.delete();
            pool.delete();
            return imgbuf;
        }

        /// <summary>
        /// The first pixel of row y as render_preview_bitmap converts it.
        /// </summary>
        internal static byte[] first_pixel(ImageBufferFloat4 imgbuf, uint width, uint y, bool with_alpha)
        {
            byte[] line = new byte[width * 4];
            if (with_alpha)
                Engine.engine_convertline_b8g8r8x8_withalpha(line, imgbuf.native_ptr(), y);
            else
                Engine.engine_convertline_b8g8r8x8(line, imgbuf.native_ptr(), y);
            return new byte[] { line[0], line[1], line[2], line[3] };
        }

        internal static string temp_path(string filename)
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, filename);
        }
    }
}
