/*
 * Holds an RGBA colour as four floats with no range clamping, and supplies scaling and addition so
 * colours can be blended as (1 - t) * a + t * b, as the colour bar does.
 */
namespace editorwpf
{
    public class Color32f
    {
        private float r_;
        private float g_;
        private float b_;
        private float a_;

        /// <summary>
        /// Default is opaque black.
        /// </summary>
        public Color32f()
        {
            this.r_ = this.g_ = this.b_ = 0f;
            this.a_ = 1f;
        }

        public Color32f(float r, float g, float b)
        {
            this.r_ = r;
            this.g_ = g;
            this.b_ = b;
            this.a_ = 1f;
        }

        public Color32f(float r, float g, float b, float a)
        {
            this.r_ = r;
            this.g_ = g;
            this.b_ = b;
            this.a_ = a;
        }

        public float R
        {
            get { return r_; } set { r_ = value; }
        }
        public float G
        {
            get { return g_; } set { g_ = value; }
        }
        public float B
        {
            get { return b_; } set { b_ = value; }
        }
        public float A
        {
            get { return a_; } set { a_ = value; }
        }

        /// <summary>
        /// Alpha is scaled too: 0.5 * opaque white gives (0.5, 0.5, 0.5, 0.5).
        /// </summary>
        public static Color32f operator *(float s, Color32f c)
        {
            return new Color32f(s * c.R, s * c.G, s * c.B, s * c.A);
        }

        /// <summary>
        /// Channels are summed without clamping. Weights that sum to 1 keep alpha at 1, e.g. 0.25 *
        /// white + 0.75 * black gives (0.25, 0.25, 0.25, 1).
        /// </summary>
        public static Color32f operator +(Color32f c1, Color32f c2)
        {
            return new Color32f(c1.R + c2.R,
                                c1.G + c2.G,
                                c1.B + c2.B,
                                c1.A + c2.A);
        }
    }
}
