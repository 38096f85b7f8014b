/*
 * Declares the native entry points of engine.dll, all using the cdecl convention: setup, teardown,
 * converting one image row into a byte array, and saving an image as PNG.
 */
using System.Runtime.InteropServices;

namespace editorwpf {

    class Engine {

        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void init();

        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void cleanup();

        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void engine_convertline_b8g8r8x8(byte[] out_, System.IntPtr imgbuf, uint y);

        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void engine_convertline_b8g8r8x8_withalpha(byte[] out_, System.IntPtr imgbuf, uint y);

        /// <summary>
        /// CharSet.Unicode marshals filepath and the StringBuilder as UTF-16. err_msg_out_size
        /// tells the native side how many characters err_msg_out can take.
        /// </summary>
        [DllImport("engine.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern void engine_saveimage_png(System.Text.StringBuilder err_msg_out, int err_msg_out_size, string filepath, System.IntPtr imgbuf, int with_alpha);

    }
}
