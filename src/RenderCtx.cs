/*
 * Wraps a render context created and owned by engine.dll behind a managed handle. Each getter and
 * setter passes the stored handle to a matching Cdecl export, after check_ptr throws
 * InvalidOperationException if the handle is zero. Flags cross the boundary as int: nonzero reads
 * as true, and setters send 1 or 0. Getters that return objects wrap the returned pointer in
 * ImageBufferFloat4, RenderBufferPool or Project, or give null for a zero pointer. The native
 * context is released only when delete is called.
 */
using System;

namespace editorwpf
{
    class RenderCtx
    {
        /// <summary>
        /// Every import uses the Cdecl convention, and all flags are declared as int rather than
        /// bool.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("engine.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern IntPtr renderctx_create();
        [System.Runtime.InteropServices.DllImport("engine.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void renderctx_delete(IntPtr ctx);
        [System.Runtime.InteropServices.DllImport("engine.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern IntPtr renderctx_shallow_copy(IntPtr ctx);
        [System.Runtime.InteropServices.DllImport("engine.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern IntPtr renderctx_target_buf(IntPtr ctx);
        [System.Runtime.InteropServices.DllImport("engine.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern int renderctx_targetbuf_from_cache(IntPtr ctx);
        [System.Runtime.InteropServices.DllImport("engine.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern IntPtr renderctx_pool(IntPtr ctx);
        [System.Runtime.InteropServices.DllImport("engine.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern int renderctx_for_thumbnail(IntPtr ctx);
        [System.Runtime.InteropServices.DllImport("engine.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern int renderctx_for_preview(IntPtr ctx);
        [System.Runtime.InteropServices.DllImport("engine.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern int renderctx_preview_supersampling(IntPtr ctx);
        [System.Runtime.InteropServices.DllImport("engine.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern int renderctx_is_anim(IntPtr ctx);
        [System.Runtime.InteropServices.DllImport("engine.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern IntPtr renderctx_project(IntPtr ctx);
        [System.Runtime.InteropServices.DllImport("engine.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void renderctx_set_target_buf(IntPtr ctx, IntPtr imgbuf);
        [System.Runtime.InteropServices.DllImport("engine.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void renderctx_set_targetbuf_from_cache(IntPtr ctx, int val);
        [System.Runtime.InteropServices.DllImport("engine.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void renderctx_set_pool(IntPtr ctx, IntPtr pool);
        [System.Runtime.InteropServices.DllImport("engine.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void renderctx_set_for_thumbnail(IntPtr ctx, int val);
        [System.Runtime.InteropServices.DllImport("engine.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void renderctx_set_for_preview(IntPtr ctx, int val);
        [System.Runtime.InteropServices.DllImport("engine.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void renderctx_set_preview_supersampling(IntPtr ctx, int val);
        [System.Runtime.InteropServices.DllImport("engine.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void renderctx_set_is_anim(IntPtr ctx, int val);
        [System.Runtime.InteropServices.DllImport("engine.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern void renderctx_set_project(IntPtr ctx, IntPtr project);
        /// <summary>
        /// Zero means there is no native context, either because it was never set or because delete
        /// has run; every accessor except native_ptr rejects that state.
        /// </summary>
        private IntPtr ctx_ = System.IntPtr.Zero;
        /// <summary>
        /// Returns the raw handle without checking it, so the result can be zero, for example after
        /// delete.
        /// </summary>
        internal IntPtr native_ptr()
        {
            return ctx_;
        }
        /// <summary>
        /// The new native context belongs to this wrapper and is freed through delete.
        /// </summary>
        internal RenderCtx()
        {
            ctx_ = renderctx_create();
        }
        /// <summary>
        /// Adopts the given pointer as it is; delete will later pass it to renderctx_delete like
        /// any other handle.
        /// </summary>
        internal RenderCtx(IntPtr ptr)
        {
            ctx_ = ptr;
        }
        /// <summary>
        /// When the source has no context, this wrapper also stays at zero and every checked call
        /// on it throws. Otherwise it holds a separate handle returned by renderctx_shallow_copy.
        /// </summary>
        internal RenderCtx(RenderCtx other)
        {
            if (other.ctx_ == System.IntPtr.Zero)
            {
                return;
            }
            ctx_ = renderctx_shallow_copy(other.ctx_);
        }
        /// <summary>
        /// A second call does nothing, because the first call resets the handle to zero.
        /// </summary>
        internal void delete()
        {
            if (ctx_ == System.IntPtr.Zero)
            {
                return;
            }
            renderctx_delete(ctx_);
            // Clearing the handle keeps a repeated delete from passing the same pointer to
            // renderctx_delete again, and makes check_ptr reject any later use.
            ctx_ = System.IntPtr.Zero;
        }
        /// <summary>
        /// Every getter and setter calls this first, so using a wrapper after delete throws
        /// InvalidOperationException.
        /// </summary>
        private void check_ptr()
        {
            if (ctx_ == System.IntPtr.Zero)
            {
                throw new InvalidOperationException();
            }
        }
        /// <summary>
        /// Returns null when the context has no buffer. Each call builds a new wrapper, so two
        /// calls return two distinct ImageBufferFloat4 objects around the same pointer.
        /// </summary>
        internal ImageBufferFloat4 target_buf()
        {
            check_ptr();
            var ptr = renderctx_target_buf(ctx_);
            if (ptr == System.IntPtr.Zero)
            {
                return null;
            }
            return new ImageBufferFloat4(ptr);
        }
        internal bool targetbuf_from_cache()
        {
            check_ptr();
            var ret = renderctx_targetbuf_from_cache(ctx_);
            // Any nonzero result counts as true, so a native 2 gives true and only 0 gives false.
            return ret != 0;
        }
        /// <summary>
        /// Follows the same rule as target_buf: null for a zero pointer, otherwise a fresh
        /// RenderBufferPool wrapper on each call.
        /// </summary>
        internal RenderBufferPool pool()
        {
            check_ptr();
            var ptr = renderctx_pool(ctx_);
            if (ptr == System.IntPtr.Zero)
            {
                return null;
            }
            return new RenderBufferPool(ptr);
        }
        internal bool for_thumbnail()
        {
            check_ptr();
            var ret = renderctx_for_thumbnail(ctx_);
            return ret != 0;
        }
        internal bool for_preview()
        {
            check_ptr();
            var ret = renderctx_for_preview(ctx_);
            return ret != 0;
        }
        internal bool preview_supersampling()
        {
            check_ptr();
            var ret = renderctx_preview_supersampling(ctx_);
            return ret != 0;
        }
        internal bool is_anim()
        {
            check_ptr();
            var ret = renderctx_is_anim(ctx_);
            return ret != 0;
        }
        /// <summary>
        /// Returns null when no project is set, otherwise a new Project wrapper around the native
        /// pointer.
        /// </summary>
        internal Project project()
        {
            check_ptr();
            var ptr = renderctx_project(ctx_);
            if (ptr == System.IntPtr.Zero)
            {
                return null;
            }
            return new Project(ptr);
        }
        /// <summary>
        /// A null argument and a wrapper whose handle is zero both throw InvalidOperationException,
        /// so this method cannot clear the target buffer.
        /// </summary>
        internal void set_target_buf(ImageBufferFloat4 imgbuf)
        {
            check_ptr();
            if (imgbuf == null)
            {
                throw new InvalidOperationException();
            }
            var imgbuf_ptr = imgbuf.native_ptr();
            if(imgbuf_ptr == System.IntPtr.Zero)
            {
                throw new InvalidOperationException();
            }
            renderctx_set_target_buf(ctx_, imgbuf_ptr);
        }
        internal void set_targetbuf_from_cache(bool val)
        {
            check_ptr();
            // Sends true as 1 and false as 0.
            renderctx_set_targetbuf_from_cache(ctx_, val ? 1 : 0);
        }
        /// <summary>
        /// Applies the same two checks as set_target_buf before handing the pool's handle to the
        /// native context.
        /// </summary>
        internal void set_pool(RenderBufferPool pool)
        {
            check_ptr();
            if (pool == null)
            {
                throw new InvalidOperationException();
            }
            var pool_ptr = pool.native_ptr();
            if (pool_ptr == System.IntPtr.Zero)
            {
                throw new InvalidOperationException();
            }
            renderctx_set_pool(ctx_, pool_ptr);
        }
        internal void set_for_thumbnail(bool val)
        {
            check_ptr();
            renderctx_set_for_thumbnail(ctx_, val ? 1 : 0);
        }
        internal void set_for_preview(bool val)
        {
            check_ptr();
            renderctx_set_for_preview(ctx_, val ? 1 : 0);
        }
        internal void set_preview_supersampling(bool val)
        {
            check_ptr();
            renderctx_set_preview_supersampling(ctx_, val ? 1 : 0);
        }
        internal void set_is_anim(bool val)
        {
            check_ptr();
            renderctx_set_is_anim(ctx_, val ? 1 : 0);
        }
        /// <summary>
        /// Rejects a null project and a project whose handle is zero, so a project cannot be unset
        /// through this method.
        /// </summary>
        internal void set_project(Project project)
        {
            check_ptr();
            if (project == null)
            {
                throw new InvalidOperationException();
            }
            var project_ptr = project.native_ptr();
            if (project_ptr == System.IntPtr.Zero)
            {
                throw new InvalidOperationException();
            }
            renderctx_set_project(ctx_, project_ptr);
        }
    }
}
