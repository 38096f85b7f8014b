using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace editorwpf
{
    /// <summary>
    /// ColorBar
    /// </summary>
    public partial class ColorBar : UserControl
    {
        private Color32f min_color_;    // Minimum colorbar value
        private Color32f max_color_;    // Maximum colorbar value
        private float pos_;             // Slider pos (0..1)
        /// <summary>
        /// Every setter checks this before InvalidateVisual, so while false, changes only take
        /// effect on the next render caused elsewhere.
        /// </summary>
        private bool redraw_enabled_;   // If true, OnRender() is called when c.bar pixels changed

        private WriteableBitmap bmp_;   // Colorbar pixel data
        /// <summary>
        /// Equals 1 / RenderSize.Width, set in render_colorbar_bmp at each rebuild. It stays 0
        /// until the first render, so a click before that sets pos to 0.
        /// </summary>
        private float dx_;              // Step for anti-aliased slider positioning inside colorbar pixels (0..1)

        // Handle drawing
        private Pen pen_handle_white_;
        private Pen pen_handle_black_;

        private bool captured_;

        public abstract class abs_observer_t
        {
            public abstract void value_changed(float value, object user_data);
        }

        private abs_observer_t observer_;
        private object observer_user_data_;

        // Ctor
        public ColorBar()
        {
            InitializeComponent();

            min_color_ = new Color32f(0f, 0f, 0f);
            max_color_ = new Color32f(1f, 1f, 1f);
            pos_ = 0.5f;
            redraw_enabled_ = true;
            dx_ = 0f;
        }

        // Set observer
        public void set_observer(abs_observer_t observer, object user_data)
        {
            observer_ = observer;
            observer_user_data_ = user_data;
        }

        // Use in xaml
        public Color32f MinColor
        {
            set
            {
                // Dropping bmp_ makes OnRender build it again with the new colour.
                min_color_ = value; bmp_ = null; if (redraw_enabled_) InvalidateVisual();
            }
        }
        public Color32f MaxColor
        {
            set
            {
                max_color_ = value; bmp_ = null; if (redraw_enabled_) InvalidateVisual();
            }
        }
        public float Pos
        {
            get { return pos_; }
            // Only this setter clamps; update_pos writes pos_ directly.
            set { pos_ = clamp(value, 0f, 1f); if (redraw_enabled_) InvalidateVisual(); }
        }

        // Use in code
        public Color32f Color
        {
            get { return calc_color(min_color_, max_color_, pos_); }
        }
        public void set_colors(Color32f min_color, Color32f max_color)
        {
            min_color_ = min_color;
            max_color_ = max_color;
            bmp_ = null;

            if (redraw_enabled_) InvalidateVisual();
        }

        /**
         * Private implementation
        */
        enum e_handle_pos { HANDLEPOS_TOP, HANDLEPOS_BOTTOM }

        /// <summary>
        /// Call only while bmp_ is null. Size is rounded to whole pixels, so a width of 120.6 gives
        /// 121 columns.
        /// </summary>
        private void create_color_bmp()
        {
            System.Diagnostics.Debug.Assert(bmp_ == null);

            int width  = (int)(RenderSize.Width + 0.5);
            int height = (int)(RenderSize.Height + 0.5);

            bmp_ = new WriteableBitmap(width, height, 96d, 96d, PixelFormats.Bgr32, null);
        }

        /**
         * Redraws slider bar
        */
        protected override void OnRender(DrawingContext ctx)
        {
            base.OnRender(ctx);

            // Initialize pens
            if (pen_handle_white_ == null)
            {
                pen_handle_white_ = new Pen(new SolidColorBrush(Colors.White), 1d);
                pen_handle_black_ = new Pen(new SolidColorBrush(Colors.Black), 1d);
            }

            // The bitmap is built at the current size, and again after a colour or width change,
            // so that dx_ follows the width.
            if (bmp_ != null && bmp_.PixelWidth != (int)(RenderSize.Width + 0.5))
                bmp_ = null;
            if (bmp_ == null)
            {
                create_color_bmp();
                render_colorbar_bmp();
            }

            System.Diagnostics.Debug.Assert(bmp_ != null);

            // We position the bar itself at the upper left corner; size of it is set by the parent
            Rect rc = new Rect(0, 0, RenderSize.Width, RenderSize.Height);

            ctx.DrawImage(bmp_, rc);

            // Draw two handles, top and bottom
            float w = (float)RenderSize.Width;
            // Adds 0.5 to land on a pixel centre; pos 0.5 on a 200-wide bar puts the handle at x =
            // 100.5.
            double dx = pos_ * w + 0.5;

            var pt = new Point(dx, RenderSize.Height);

            // Black handle at bottom pointing to top
            draw_handle(ctx, pt, 5, 5, e_handle_pos.HANDLEPOS_BOTTOM, pen_handle_black_);

            // White handle at top pointing to bottom
            pt.Y = 0;
            draw_handle(ctx, pt, 5, 5, e_handle_pos.HANDLEPOS_TOP,   pen_handle_white_);
        }

        /**
         * Renders single handle that has shape:
         * _
         * |\
         * |/
         * -
        */
        private void draw_handle(DrawingContext ctx, Point pt, double handle_width, double handle_height,
                                 e_handle_pos handle_pos, Pen pen)
        {
            
            //
            //  1 _
            //    |\
            //    |/ 2
            //  0 -
            //
            // Points
            Point p0 = new Point(pt.X, pt.Y);
            // p0 and p2 sit handle_width either side of pt; p1 points into the bar, down for the
            // top handle and up for the bottom one.
            p0.Offset(-handle_width, 0d);

            Point p1 = new Point(pt.X, pt.Y + (handle_pos == e_handle_pos.HANDLEPOS_TOP ? handle_height : -handle_height));
            ctx.DrawLine(pen, p0, p1);

            Point p2 = new Point(pt.X + handle_width, pt.Y);

            ctx.DrawLine(pen, p1, p2);
            ctx.DrawLine(pen, p2, p0);
        }

        private void render_colorbar_bmp()
        {
            int width = bmp_.PixelWidth;
            int height = bmp_.PixelHeight;

            // One BGR32 row: 4 bytes per pixel, the 4th byte unused by Bgr32 but set to 255.
            byte[] bmp_bytes = new byte[width * 4];

            // Step is 1 / width ...
            float render_width = (float)RenderSize.Width;

            // ... unless the bar has no width
            dx_ = !almost_equal(render_width, 0) ? 1f / render_width : 0;

            // Generate the only row of pixels first
            for (int col = 0; col < width; ++col)
            {
                // t runs from 0 to (width-1)/width, so the last column never quite reaches
                // max_color_; width 4 gives t = 0, 0.25, 0.5, 0.75.
                float t = col * dx_;
                Color32f clr = calc_color(min_color_, max_color_, t);

                // To BGRA (4 bytes)
                bmp_bytes[col*4] = (byte)((int)(clr.B * 255 + 0.5f) & 255);
                // The & 255 wraps values outside 0..1 rather than clamping: 1.2 becomes 306 & 255
                // = 50.
                bmp_bytes[col*4 + 1] = (byte)((int)(clr.G * 255 + 0.5f) & 255);
                bmp_bytes[col*4 + 2] = (byte)((int)(clr.R * 255 + 0.5f) & 255);
                bmp_bytes[col*4 + 3] = 255;
            }

            // Copy 1-pixel-high row to the other rows
            Int32Rect rc = new Int32Rect(0, 0, width, 1);

            for (int row = 0; row < height; ++row)
            {
                // WritePixels is called once per row with the same source row, building the
                // vertical gradient.
                bmp_.WritePixels(rc, bmp_bytes, width * 4, 0/*offset*/, row/*y pos*/);
            }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);

            var pt = e.GetPosition(this);

            // No clamp here, unlike move and up, because a press is always inside the control.
            update_pos(pt.X);

            // Capture mouse to allow user to set slider pos even outside colorbar area
            if (CaptureMouse()) captured_ = true;

            // Send STATE_CHANGE event to observer
            fire_change_event();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            // captured_ is cleared in OnLostMouseCapture too, so moves stop if another element
            // takes capture.
            if (!captured_) return; // Handle mouse move events only when captured

            var pt = e.GetPosition(this);

            update_pos(clamp(pt.X, 0, RenderSize.Width));

            // Send STATE_CHANGE event to observer
            fire_change_event();
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);

            if (!captured_) return;

            var pt = e.GetPosition(this);

            update_pos(clamp(pt.X, 0, RenderSize.Width));

            // Send STATE_CHANGE event to observer
            fire_change_event();

            // ReleaseMouseCapture raises OnLostMouseCapture, which also clears captured_.
            ReleaseMouseCapture();
            captured_ = false;
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            captured_ = false;
        }

        private void update_pos(double x)
        {
            // x = 100 on a 200-wide bar with dx_ = 0.005 gives pos 0.5.
            pos_ = (float)x * dx_;
        }

        private void fire_change_event()
        {
            // Redraws the handle before notifying, so the observer sees the bar already updated.
            if (redraw_enabled_) InvalidateVisual();

            if (observer_ != null)
                observer_.value_changed(pos_, observer_user_data_);
        }

        private static Color32f calc_color(Color32f col1, Color32f col2, float t)
        {
            // Linear blend: t = 0 gives col1, t = 1 gives col2, t = 0.25 gives 0.75*col1 +
            // 0.25*col2.
            return (1f - t) * col1 + t * col2;
        }

        private float clamp(float val, float min, float max)
        {
            return Math.Max(min, Math.Min(val, max));
        }

        private double clamp(double val, double min, double max)
        {
            return Math.Max(min, Math.Min(val, max));
        }

        private bool almost_equal(float value, float ref_value)
        {
            // float.Epsilon is the smallest positive float, so this is almost an exact comparison.
            return value >= ref_value - float.Epsilon && value <= ref_value + float.Epsilon;
        }
    }
}
