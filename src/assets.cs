/*
 * Wraps a native asset collection from engine.dll in a managed class that holds one opaque handle.
 * The collection tracks an active entry, a dirty flag and can load embedded assets from a file.
 * The engine returns flags as Int32 values, which are turned into bools (nonzero means true), and
 * bools are sent as 1 or 0. Elements come back as Asset wrappers around the native pointers, or as
 * null when the engine returns zero. After delete the handle is zero and every call throws.
 */
using System;
using System.Runtime.InteropServices;

namespace editorwpf
{
    internal class Assets
    {
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr assets_create();
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)] private static extern void assets_delete(IntPtr assets);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr assets_deep_copy(IntPtr assets);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)] private static extern Int32 assets_empty(IntPtr assets);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)] private static extern UInt32 assets_count(IntPtr assets);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr assets_at(IntPtr assets, UInt32 index);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)] private static extern void assets_add(IntPtr assets, IntPtr asset, Int32 activate);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)] private static extern void assets_delete_at(IntPtr assets, UInt32 index);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)] private static extern void assets_delete_active(IntPtr assets);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)] private static extern void assets_delete_all(IntPtr assets);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)] private static extern Int32 assets_active_asset_idx(IntPtr assets);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr assets_active_asset(IntPtr assets);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)] private static extern Int32 assets_activate_asset(IntPtr assets, Int32 index);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)] private static extern Int32 assets_dirty(IntPtr assets);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)] private static extern void assets_reset_dirty(IntPtr assets);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)] private static extern void assets_clear(IntPtr assets);
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)] private static extern Int32 assets_load_embedded(IntPtr assets, String filepath, Int32 activate, string asset_name);

        /// <summary>
        /// Native handle for the collection; zero after delete or when a zero pointer was wrapped.
        /// </summary>
        private IntPtr assets_ = IntPtr.Zero;


        internal IntPtr native_ptr()
        {
            return assets_;
        }

        internal Assets()
        {
            assets_ = assets_create();
        }
    
        /// <summary>
        /// Adopts a native pointer as is; deep_copy uses this for the copied collection.
        /// </summary>
        internal Assets(IntPtr ptr)
        {
            assets_ = ptr;
        }

        /// <summary>
        /// Shared guard: every member except native_ptr and the constructors throws
        /// InvalidOperationException while the handle is zero.
        /// </summary>
        private void check_ptr()
        {
            if (assets_ == IntPtr.Zero)
                throw new InvalidOperationException();
        }

        /// <summary>
        /// The handle is cleared right after the native delete, so this wrapper cannot be used
        /// again.
        /// </summary>
        internal void delete()
        {
            check_ptr();
            assets_delete(assets_);
            assets_ = IntPtr.Zero;
        }

        /// <summary>
        /// Returns a wrapper around the engine's copy with its own handle, or null if the engine
        /// returned zero.
        /// </summary>
        internal Assets deep_copy()
        {
            check_ptr();
            IntPtr result = assets_deep_copy(assets_);
            if (result == IntPtr.Zero)
                return null;
            return new Assets(result);
        }

        internal bool empty()
        {
            check_ptr();
            Int32 result = assets_empty(assets_);
            return result != 0 ? true: false;
        }

        internal UInt32 count()
        {
            check_ptr();
            return assets_count(assets_);
        }

        /// <summary>
        /// The returned Asset is a new wrapper around the element's native pointer, so two calls
        /// for the same index give different wrapper objects over the same pointer; null when the
        /// engine returns zero.
        /// </summary>
        internal Asset at(UInt32 index)
        {
            check_ptr();
            IntPtr result = assets_at(assets_, index);
            if (result == IntPtr.Zero)
                return null;
            return new Asset(result);
        }

        /// <summary>
        /// The file path and asset name go to the engine as UTF-16; a zero result from the engine
        /// becomes false.
        /// </summary>
        internal bool load_embedded(String filepath, bool activate, string asset_name)
        {
            check_ptr();
            Int32 success = assets_load_embedded(assets_, filepath, activate == true ? 1 : 0, asset_name);
            if (success == 0)
                return false;
            return true;
        }

        /// <summary>
        /// An Asset whose handle is zero, for example after its delete, is rejected with
        /// InvalidOperationException before anything reaches the engine.
        /// </summary>
        internal void add(Asset asset, bool activate)
        {
            check_ptr();
            IntPtr asset_ptr = asset.native_ptr();
            if (asset_ptr == IntPtr.Zero)
                throw new InvalidOperationException();
            assets_add(assets_, asset_ptr, activate == true ? 1 : 0);
        }

        internal void delete_at(UInt32 index)
        {
            check_ptr();
            assets_delete_at(assets_, index);
        }

        internal void delete_active()
        {
            check_ptr();
            assets_delete_active(assets_);
        }

        internal void delete_all()
        {
            check_ptr();
            assets_delete_all(assets_);
        }

        /// <summary>
        /// The index is signed and comes straight from the engine; its value when nothing is active
        /// is decided there.
        /// </summary>
        internal Int32 active_asset_idx()
        {
            check_ptr();
            return assets_active_asset_idx(assets_);
        }

        /// <summary>
        /// Like at, this wraps the active element's pointer in a new Asset, or returns null.
        /// </summary>
        internal Asset active_asset()
        {
            check_ptr();
            IntPtr result = assets_active_asset(assets_);
            if (result == IntPtr.Zero)
                return null;
            return new Asset(result);
        }

        /// <summary>
        /// Takes a signed index, matching active_asset_idx, and reports the engine's nonzero result
        /// as true.
        /// </summary>
        internal bool activate_asset(Int32 index)
        {
            check_ptr();
            Int32 success = assets_activate_asset(assets_, index);
            return success != 0 ? true : false;
        }

        /// <summary>
        /// Nonzero from the engine means the collection has changes; reset_dirty clears that state.
        /// </summary>
        internal bool dirty()
        {
            check_ptr();
            Int32 result = assets_dirty(assets_);
            return result != 0 ? true : false;
        }

        internal void reset_dirty() 
        {
            check_ptr();
            assets_reset_dirty(assets_);
        }

        internal void clear() 
        {
            check_ptr();
            assets_clear(assets_);
        }
    } // class assets
} // namespace editorwpf
