/*
 * Wraps a single native asset object from engine.dll behind a managed class. The class holds only
 * an opaque handle; each accessor forwards the handle and its arguments to the matching exported C
 * function. Strings come back through a fixed-size buffer and go out as UTF-16 strings. Once
 * delete has run, the handle is zero and every later call throws.
 */
using System;
using System.Net.Mime;
using System.Runtime.InteropServices;
using System.Text;

namespace editorwpf
{
    class Asset
    {
        /// <summary>
        /// All imports use the C calling convention; the functions that take or return text use
        /// CharSet.Unicode, so strings cross the boundary as UTF-16.
        /// </summary>
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr asset_create();
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)] private static extern void asset_delete(IntPtr asset);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr asset_deep_copy(IntPtr asset);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)] private static extern void asset_name(IntPtr asset, StringBuilder name, Int32 size);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)] private static extern void asset_set_name(IntPtr asset, String name);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr asset_imgbuf(IntPtr asset);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)] private static extern void asset_set_imgbuf(IntPtr asset, IntPtr imgbuf);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)] private static extern UInt32 asset_linkage(IntPtr asset);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)] private static extern void asset_set_linkage(IntPtr asset, UInt32 linkage);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)] private static extern void asset_filepath(IntPtr asset, StringBuilder filepath, Int32 size);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)] private static extern void asset_set_filepath(IntPtr asset, String filepath);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)] private static extern UInt32 asset_link_filepath(IntPtr asset);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)] private static extern void asset_set_link_filepath(IntPtr asset, UInt32 link_filepath);

        /// <summary>
        /// The native handle; zero means no asset, either after delete or when a zero pointer was
        /// wrapped.
        /// </summary>
        private IntPtr asset_ = IntPtr.Zero;


        internal IntPtr native_ptr()
        {
            return asset_;
        }

        internal Asset()
        {
            asset_ = asset_create();
        }

        /// <summary>
        /// Wraps an existing native pointer without creating anything; Assets uses this to hand out
        /// assets it returns by index or as the active one.
        /// </summary>
        internal Asset(IntPtr ptr)
        {
            asset_ = ptr;
        }

        /// <summary>
        /// Guard used by every member except native_ptr and the constructors, so a deleted or empty
        /// wrapper fails with InvalidOperationException instead of passing zero to the engine.
        /// </summary>
        private void check_ptr()
        {
            if (asset_ == IntPtr.Zero)
                throw new InvalidOperationException();
        }

        /// <summary>
        /// Zeroing the handle after the native delete makes any further call on this wrapper throw
        /// instead of reaching freed memory.
        /// </summary>
        internal void delete()
        {
            check_ptr();
            asset_delete(asset_);
            asset_ = IntPtr.Zero;
        }

        /// <summary>
        /// The copy gets its own native handle in a new wrapper; null means the engine returned no
        /// copy.
        /// </summary>
        internal Asset deep_copy()
        {
            check_ptr();
            IntPtr result = asset_deep_copy(asset_);
            if (result == IntPtr.Zero)
                return null;
            return new Asset(result);
        }

        internal String name()
        {
            check_ptr();
            // The engine writes into a 1024-character buffer, and its capacity is passed as the
            // size limit.
            StringBuilder sb = new StringBuilder(1024);
            asset_name(asset_, sb, sb.Capacity);
            return sb.ToString();
        }

        internal void set_name(String name)
        {
            check_ptr();
            asset_set_name(asset_, name);
        }

        internal IntPtr imgbuf()
        {
            check_ptr();
            return asset_imgbuf(asset_);
        }

        internal void set_imgbuf(IntPtr imgbuf)
        {
            check_ptr();
            asset_set_imgbuf(asset_, imgbuf);
        }

        internal UInt32 linkage()
        {
            check_ptr();
            return asset_linkage(asset_);
        }

        internal void set_linkage(UInt32 linkage)
        {
            check_ptr();
            asset_set_linkage(asset_, linkage);
        }

        internal String filepath()
        {
            check_ptr();
            // Same buffer scheme as name.
            StringBuilder sb = new StringBuilder(1024);
            asset_filepath(asset_, sb, sb.Capacity);
            return sb.ToString();
        }

        internal void set_filepath(String filepath)
        {
            check_ptr();
            asset_set_filepath(asset_, filepath);
        }

        internal UInt32 link_filepath()
        {
            check_ptr();
            return asset_link_filepath(asset_);
        }

        internal void set_link_filepath(UInt32 link_filepath)
        {
            check_ptr();
            asset_set_link_filepath(asset_, link_filepath);
        }
    } // class Asset
} // namespace editorwpf
