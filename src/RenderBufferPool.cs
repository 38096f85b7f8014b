/*
 * Wraps one native pool of color buffers and forwards creation, deletion, buffer checkout and
 * buffer return to the engine library through a single pointer. Every member except native_ptr and
 * reset_native_ptr first requires that pointer to be non-zero, so it throws
 * InvalidOperationException on a deleted or cleared pool.
 */
using System;
using System.Runtime.InteropServices;

namespace editorwpf
{
    class RenderBufferPool
    {
        const string ENGINELIB_NAME = "engine.dll";

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr pool4f_create(uint width, uint height, uint initial_count);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern void pool4f_delete(IntPtr pool);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr pool4f_acquire_color_buffer(IntPtr pool);

        [DllImport(ENGINELIB_NAME, CallingConvention = CallingConvention.Cdecl)]
        static extern void pool4f_return_color_buffer(IntPtr pool, IntPtr imgbuf);

        internal IntPtr native_ptr()
        {
            return pool_;
        }

        /// <summary>
        /// Drops the pointer without calling pool4f_delete. The native pool is not freed here, but
        /// later checked calls on this wrapper throw.
        /// </summary>
        internal void reset_native_ptr()
        {
            pool_ = IntPtr.Zero;
        }

        void check_ptr()
        {
            if (pool_ == IntPtr.Zero)
            {
                throw new InvalidOperationException();
            }
        }

        private IntPtr pool_ = IntPtr.Zero;

        private RenderBufferPool()
        { }

        /// <summary>
        /// A zero result from pool4f_create is stored as is, and it only shows up as an exception
        /// on the first later checked call.
        /// </summary>
        internal RenderBufferPool(uint width, uint height, uint initial_count) // create new
        {
            pool_ = pool4f_create(width, height, initial_count);
        }

        internal RenderBufferPool(IntPtr ptr) // capture existing
        {
            pool_ = ptr;
        }

        internal void delete()
        {
            check_ptr();
            pool4f_delete(pool_);
            // Zeroing after deletion makes a second delete throw instead of passing a freed
            // pointer back to the engine.
            pool_ = IntPtr.Zero;
        }

        internal ImageBufferFloat4 acquire_color_buffer()
        {
            check_ptr();
            IntPtr buf = pool4f_acquire_color_buffer(pool_);
            // A zero pointer from the pool becomes null rather than an empty wrapper, so callers
            // must test the result.
            if (buf == IntPtr.Zero) return null;
            return new ImageBufferFloat4(buf);
        }

        internal void return_color_buffer(ImageBufferFloat4 buf)
        {
            check_ptr();
            // Null buffers and buffers with a zero pointer are silently ignored, but the pool
            // check above still throws first on a deleted pool.
            if (buf == null) return;
            IntPtr ibuf = buf.native_ptr();
            if (ibuf == IntPtr.Zero) return;

            pool4f_return_color_buffer(pool_, ibuf);
        }
    }
}
