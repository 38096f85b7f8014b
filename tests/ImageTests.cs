/*
 * Checks rendering and asset handling against the native engine through the Jobs helpers. Each
 * test builds its own Project, creates and connects nodes in its graph, and renders one node into
 * a float buffer. The test then compares single converted pixels, PNG file bytes or asset list
 * state. Every buffer and project is deleted before the test returns.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace editorwpf.tests
{
    public class ImageTests
    {
        [Fact]
        public void preview_of_a_blur_shows_the_colour_of_the_rgb_node_on_its_input()
        {
            Graph graph = Jobs.project_with_graph(out Project project);
            Node rgb = graph.create_node(Jobs.RGB);
            Node blur = graph.create_node(Jobs.BLUR);
            // Each converted pixel stores B, G, R, A, so 0.25, 0.5 and 1.0 become 64, 128 and 255.
            // The fourth byte is 255 without alpha and 128 with the alpha of 0.5.
            rgb.set_param_value_color(0, 0, 1.0f, 0.5f, 0.25f, 0.5f);
            // The blur's result matches the plain colour, since blurring a uniform colour leaves
            // it unchanged.
            Assert.True(Jobs.connect(blur, rgb));

            ImageBufferFloat4 imgbuf = Jobs.render(project, blur, 32, 16);
            Assert.Equal(new byte[] { 64, 128, 255, 255 }, Jobs.first_pixel(imgbuf, 32, 15, false));
            Assert.Equal(new byte[] { 64, 128, 255, 128 }, Jobs.first_pixel(imgbuf, 32, 0, true));
            imgbuf.delete();
            project.delete();
        }

        [Fact]
        public void disabled_and_unconnected_nodes_render_transparent_black()
        {
            Graph graph = Jobs.project_with_graph(out Project project);
            Node rgb = graph.create_node(Jobs.RGB);
            Node blur = graph.create_node(Jobs.BLUR);
            Node blur2 = graph.create_node(Jobs.BLUR);
            rgb.set_param_value_color(0, 0, 1.0f, 1.0f, 1.0f, 1.0f);
            byte[] black = { 0, 0, 0, 0 };

            // A blur with nothing on its input gives all-zero bytes even with alpha shown.
            ImageBufferFloat4 imgbuf = Jobs.render(project, blur, 4, 4);
            Assert.Equal(black, Jobs.first_pixel(imgbuf, 4, 0, true));
            imgbuf.delete();

            Assert.True(Jobs.connect(blur, rgb));
            rgb.set_disabled(true);
            // A disabled source and, below, a disabled blur both produce transparent black instead
            // of the colour.
            imgbuf = Jobs.render(project, blur, 4, 4);
            Assert.Equal(black, Jobs.first_pixel(imgbuf, 4, 0, true));
            imgbuf.delete();

            rgb.set_disabled(false);
            blur.set_disabled(true);
            imgbuf = Jobs.render(project, blur, 4, 4);
            Assert.Equal(black, Jobs.first_pixel(imgbuf, 4, 0, true));
            imgbuf.delete();

            // Two operators on each other's input.
            blur.set_disabled(false);
            // With each blur feeding the other the cycle has no source, and rendering still
            // returns transparent black.
            Jobs.unconnect(blur, rgb);
            Assert.True(Jobs.connect(blur, blur2));
            Assert.True(Jobs.connect(blur2, blur));
            imgbuf = Jobs.render(project, blur, 4, 4);
            Assert.Equal(black, Jobs.first_pixel(imgbuf, 4, 0, true));
            imgbuf.delete();
            project.delete();
        }

        [Fact]
        public void row_conversion_clamps_each_channel()
        {
            Graph graph = Jobs.project_with_graph(out Project project);
            Node rgb = graph.create_node(Jobs.RGB);
            rgb.set_param_value_color(0, 0, 2.0f, -1.0f, 0.5f, 1.5f);
            ImageBufferFloat4 imgbuf = Jobs.render(project, rgb, 2, 2);
            // Each channel is clamped before scaling. B 0.5 gives 128, G -1.0 gives 0, R 2.0 gives
            // 255, and alpha 1.5 gives 255.
            Assert.Equal(new byte[] { 128, 0, 255, 255 }, Jobs.first_pixel(imgbuf, 2, 1, true));
            imgbuf.delete();
            project.delete();
        }

        [Fact]
        public void preview_image_is_saved_as_png()
        {
            Graph graph = Jobs.project_with_graph(out Project project);
            Node rgb = graph.create_node(Jobs.RGB);
            ImageBufferFloat4 imgbuf = Jobs.render(project, rgb, project.width(), project.height());
            StringBuilder err = new StringBuilder(1024);

            string path = Jobs.temp_path("preview.png");
            Engine.engine_saveimage_png(err, err.Capacity, path, imgbuf.native_ptr(), 1);
            Assert.Equal("", err.ToString());
            byte[] png = File.ReadAllBytes(path);
            // The file header is compared byte for byte, and resaving with the alpha flag 0
            // changes byte 25.
            Assert.Equal(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, png[0..8]);
            Assert.Equal(new byte[] { 0, 0, 1, 0, 0, 0, 1, 0, 8, 6 }, png[16..26]);

            Engine.engine_saveimage_png(err, err.Capacity, path, imgbuf.native_ptr(), 0);
            Assert.Equal(2, File.ReadAllBytes(path)[25]);

            // Saving into a folder that does not exist fails, and the error text names the path.
            Engine.engine_saveimage_png(err, err.Capacity, Path.Combine(Path.GetDirectoryName(path), "missing", "preview.png"), imgbuf.native_ptr(), 0);
            Assert.Contains("missing", err.ToString());
            imgbuf.delete();
            project.delete();
        }

        [Fact]
        public void asset_is_added_from_an_image_file_and_a_non_image_fails()
        {
            Project project = new Project();
            Assets assets = project.assets();
            string png = Jobs.temp_path("stone.png");
            ImageBufferFloat4 imgbuf = new ImageBufferFloat4(3, 2);
            Engine.engine_saveimage_png(new StringBuilder(1024), 1024, png, imgbuf.native_ptr(), 1);
            imgbuf.delete();

            Assert.True(assets.load_embedded(png, true, Path.GetFileNameWithoutExtension(png)));
            // The first asset, loaded with activation on, becomes active at index 0. The second,
            // loaded with it off, leaves index 0 active.
            Assert.Equal((1u, 0, "stone"), (assets.count(), assets.active_asset_idx(), assets.at(0).name()));
            Assert.True(assets.load_embedded(Jobs.orange_jpg, false, "orange"));
            Assert.Equal((2u, 0), (assets.count(), assets.active_asset_idx()));

            string text = Jobs.temp_path("notes.png");
            File.WriteAllText(text, "no image");
            // A file whose content is not an image and a path that does not exist both fail
            // without adding an asset. The earlier loads still leave the project dirty.
            Assert.False(assets.load_embedded(text, true, "notes"));
            Assert.False(assets.load_embedded(text + ".gone", true, "gone"));
            Assert.Equal(2u, assets.count());
            Assert.True(project.dirty());
            project.delete();
        }

        [Fact]
        public void assets_are_activated_renamed_and_deleted_by_index()
        {
            Project project = new Project();
            Assets assets = project.assets();
            assets.load_embedded(Jobs.orange_jpg, false, "a");
            assets.load_embedded(Jobs.orange_jpg, false, "b");
            // Assets loaded without activation leave none active, and delete_active then deletes
            // nothing.
            Assert.Null(assets.active_asset());
            assets.delete_active();
            Assert.Equal(2u, assets.count());

            // Index 2 is out of range, and activating the already active index 1 also reports
            // false.
            Assert.False(assets.activate_asset(2));
            Assert.True(assets.activate_asset(1));
            Assert.False(assets.activate_asset(1));
            assets.active_asset().set_name("c");
            Assert.Equal("c", assets.at(1).name());
            assets.delete_active();
            // Deleting the active asset leaves the index at -1 and shifts nothing before it, so
            // "a" stays at index 0 and index 1 is gone.
            Assert.Equal((1u, -1, "a"), (assets.count(), assets.active_asset_idx(), assets.at(0).name()));
            Assert.Null(assets.at(1));
            project.delete();
        }
    }
}
