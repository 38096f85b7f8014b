/*
 * Curve holds a handle to a native curve in engine.dll that is made of items of type line, Bezier
 * or ITEMTYPE_CRSPLINE. Items cross the boundary as flat arrays of ten floats, with the x and y of
 * five control points interleaved; append_item builds these arrays and item_at unpacks them. The
 * handle arrives through reinit_from_native_ptr, and every wrapper calls check_ptr, so after
 * delete any call throws InvalidOperationException. Point and Item are plain managed holders that
 * never call the engine themselves.
 */
using System;
using System.Runtime.InteropServices;

namespace editorwpf
{
    internal class Curve
    {
        /// <summary>
        /// Every Item stores this many points whatever its type, and the native calls always
        /// exchange exactly this many x/y pairs.
        /// </summary>
        private const int MAX_CONTROL_POINT_COUNT = 5;

        internal class Point
        {
            private float x_;
            private float y_;

            internal Point() { x_ = y_ = 0f; }
            internal Point(float x, float y) { x_ = x; y_ = y; }

            internal float x() { return x_; }
            internal float y() { return y_; }
            internal void set_x(float x) { x_ = x; }
            internal void set_y(float y) { y_ = y; }
            internal void set(float x, float y) { x_ = x; y_ = y; }
        }

        internal class Item
        {
            public enum e_item_type
            {
                ITEMTYPE_LINE = 0,
                ITEMTYPE_BEZIER = 1,
                ITEMTYPE_CRSPLINE = 2
            }

            private e_item_type item_type_;
            private Point[] points_;

            /// <summary>
            /// A new Item is a line from (0,0) to (1,1). The other three points stay at (0,0): they
            /// fall outside point_count for a line, but append_item still copies them to the
            /// engine.
            /// </summary>
            public Item()
            {
                item_type_ = e_item_type.ITEMTYPE_LINE;
                points_ = new Point[MAX_CONTROL_POINT_COUNT];
                for (int i = 0; i < points_.Length; ++i) points_[i] = new Point();
                points_[1].set_x(1f);
                points_[1].set_y(1f);
            }

            public e_item_type type() { return item_type_; }
            public void set_type(e_item_type type) { item_type_ = type; }

            /// <summary>
            /// Gives how many stored points the type uses: 2 for a line, 4 for a Bezier, and all 5
            /// for ITEMTYPE_CRSPLINE or any other value cast into the enum, such as a raw number
            /// read back in item_at. in_range relies on this to find the last point.
            /// </summary>
            public uint point_count()
            {
                switch (item_type_)  {
                    case e_item_type.ITEMTYPE_LINE: return 2;
                    case e_item_type.ITEMTYPE_BEZIER: return 4;
                    default: return MAX_CONTROL_POINT_COUNT;
                }
            }

            /// <summary>
            /// Same as point_count, except that ITEMTYPE_CRSPLINE and other types give 3, two fewer
            /// than the 5 points they store.
            /// </summary>
            public uint user_point_count()
            {
                switch (item_type_) {
                    case e_item_type.ITEMTYPE_LINE: return 2;
                    case e_item_type.ITEMTYPE_BEZIER: return 4;
                    default: return MAX_CONTROL_POINT_COUNT - 2;
                }
            }

            public Point point_at(uint idx)
            {
                switch (item_type_) {
                    case e_item_type.ITEMTYPE_LINE:
                    case e_item_type.ITEMTYPE_BEZIER:
                    default:
                        return points_[idx];
                }
            }

            /// <summary>
            /// idx indexes the fixed five-element array, so 0 to 4 are valid and anything larger
            /// throws IndexOutOfRangeException, whatever the item type.
            /// </summary>
            public void set_point_at(uint idx, float x, float y)
            {
                points_[idx].set_x(x);
                points_[idx].set_y(y);
            }

            /// <summary>
            /// True when val lies between the x of point 0 and the x of the last point in use, with
            /// both ends included. For the default line (0,0)-(1,1), 0.5 and 1.0 give true and 1.2
            /// gives false; for a Bezier the upper bound is point 3, and for other types it is
            /// point 4. The points must be ordered so that the first x is not above the last.
            /// </summary>
            public bool in_range(float val)
            {
                uint pt_count = point_count();
                uint back_idx = pt_count - 1;

                bool greater_than_ref = val > points_[0].x() || almost_equal(val, points_[0].x());
                bool less_than_ref = val < points_[back_idx].x() || almost_equal(val, points_[back_idx].x());

                return greater_than_ref && less_than_ref;
            }

            /// <summary>
            /// The tolerance is float.Epsilon, the smallest positive float, so for values away from
            /// zero this comes down to ordinary equality.
            /// </summary>
            private bool almost_equal(float value, float ref_value)
            {
                return value >= (ref_value - float.Epsilon) && value <= (ref_value + float.Epsilon);
            }
        }

        private IntPtr curve_ = IntPtr.Zero;

        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr curve_create();

        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void curve_delete(IntPtr curve);

        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern float curve_calc_value(IntPtr curve, float normalized_val);

        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern uint curve_item_count(IntPtr curve);

        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void curve_append_item(IntPtr curve, uint type, float[] point_vals, int size);

        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void curve_erase_item(IntPtr curve, uint index);

        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int curve_enabled(IntPtr curve);

        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void curve_endisable(IntPtr curve, int enable);

        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void curve_clear(IntPtr curve);

        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void curve_item_at(IntPtr curve, uint index, ref uint type, [In, Out] float[] point_vals, int size);

        internal IntPtr native_ptr()
        {
            return curve_;
        }

        private void check_ptr()
        {
            if (curve_ == IntPtr.Zero) throw new System.InvalidOperationException();
        }

        /// <summary>
        /// Frees any curve already held and then adopts ptr, so the previous native curve is
        /// released here and must not also be freed elsewhere.
        /// </summary>
        internal void reinit_from_native_ptr(IntPtr ptr)
        {
            if (curve_ != IntPtr.Zero) curve_delete(curve_);
            curve_ = ptr;
        }

        internal void delete()
        {
            check_ptr();
            curve_delete(curve_);
            // Zeroing the handle after the free makes later calls, including a second delete,
            // throw through check_ptr.
            curve_ = IntPtr.Zero;
        }

        private uint item_count()
        {
            check_ptr();
            return curve_item_count(curve_);
        }

        private Item item_at(uint index)
        {
            check_ptr();
            uint type = 0;
            // The array holds ten floats: point i goes to slots 2i and 2i+1, so point 2 lands at
            // indices 4 and 5. The size argument passed next is the point count, 5, not the array
            // length.
            float[] points = new float[MAX_CONTROL_POINT_COUNT * 2];
            // The array is marshalled In/Out so the engine's writes come back into it, and type is
            // filled by reference.
            curve_item_at(curve_, index, ref type, points, MAX_CONTROL_POINT_COUNT);

            Item item = new Item();
            for (uint i = 0; i < MAX_CONTROL_POINT_COUNT; ++i)  {
                item.set_point_at(i, points[i * 2], points[i * 2 + 1]);
            }

            // The engine's raw type number is cast straight into the enum with no range check.
            // Values outside 0 to 2 are kept as they are, and point_count treats them like
            // ITEMTYPE_CRSPLINE.
            item.set_type((Item.e_item_type)type);
            return item;
        }

        private void append_item(Item item)
        {
            check_ptr();
            uint item_type = (uint)item.type();
            // All five points are packed whatever the item type, so a line still sends its three
            // unused points.
            float[] points = new float[MAX_CONTROL_POINT_COUNT * 2];

            for (uint i = 0; i < MAX_CONTROL_POINT_COUNT; ++i) {
                Point point = item.point_at(i);
                points[i * 2] = point.x();
                points[i * 2 + 1] = point.y();
            }

            // Uses the same interleaved layout and point count that item_at unpacks.
            curve_append_item(curve_, item_type, points, MAX_CONTROL_POINT_COUNT);
        }

        private void erase_item(uint index)
        {
            check_ptr();
            curve_erase_item(curve_, index);
        }

        private float calc_value(float normalized_val)
        {
            check_ptr();
            return curve_calc_value(curve_, normalized_val);
        }

        private bool enabled()
        {
            check_ptr();
            int enabled = curve_enabled(curve_);
            // The engine reports the flag as an int and any nonzero value counts as true;
            // endisable sends back 1 or 0.
            return enabled != 0;
        }

        private void endisable(bool enable)
        {
            check_ptr();
            curve_endisable(curve_, enable ? 1 : 0);
        }

        private void clear()
        {
            check_ptr();
            curve_clear(curve_);
        }
    }
}
