/*
 * Wraps an image buffer owned by engine.dll behind one IntPtr. The public constructor asks the
 * engine to create a buffer of the given width and height, and the IntPtr constructor adopts an
 * existing handle. w, h and delete first call check_ptr, so any of them throws
 * InvalidOperationException once the handle is zero.
 */
using System;
using System.Runtime.InteropServices;

namespace editorwpf
{
    internal class ImageBufferFloat4
    {
        private IntPtr buf_ = IntPtr.Zero;

        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr imgbuf4f_create(UInt32 width, UInt32 height);

        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void imgbuf4f_delete(IntPtr buf);

        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern UInt32 imgbuf4f_width(IntPtr buf);

        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern UInt32 imgbuf4f_height(IntPtr buf);

        internal IntPtr native_ptr() { return buf_; }
        /// <summary>
        /// Forgets the handle without calling imgbuf4f_delete, so this object no longer frees the
        /// buffer, and later calls to w, h or delete throw.
        /// </summary>
        internal void reset_native_ptr() { buf_ = IntPtr.Zero; }

        private void check_ptr()
        {
            if(buf_ == IntPtr.Zero) throw new System.InvalidOperationException();
        }

        private ImageBufferFloat4() { }
        internal ImageBufferFloat4(UInt32 width, UInt32 height)
        {
            // The returned handle is stored without a zero check; a zero result only shows up
            // later, when check_ptr throws.
            buf_ = imgbuf4f_create(width, height);
        }

        internal ImageBufferFloat4(IntPtr ptr)
        {
            buf_ = ptr;
        }

        internal void delete()
        {
            check_ptr();
            imgbuf4f_delete(buf_);
            // Zeroing the handle after the native delete makes a second delete throw instead of
            // passing the same handle to the engine again.
            buf_ = IntPtr.Zero;
        }

        internal UInt32 w()
        {
            check_ptr();
            return imgbuf4f_width(buf_);
        }

        internal UInt32 h()
        {
            check_ptr();
            return imgbuf4f_height(buf_);
        }
    }
}
