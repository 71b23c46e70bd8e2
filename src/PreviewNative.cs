/*
 * Declares the native entry points in obs.dll that a preview needs: a display bound to a window
 * handle, its size and enabled state, draw callbacks that render the main texture, and the
 * graphics-state stacks used while drawing. Each push on the viewport, projection and matrix
 * stacks has a matching pop that restores the saved state.
 */
using System;
using System.Runtime.InteropServices;

namespace BrinoZo
{
	internal static class PreviewNative
	{
		/// <summary>
		/// A C bool is one byte, while the default bool marshalling reads a four-byte Win32 BOOL,
		/// so I1 keeps the result exact.
		/// </summary>
		[DllImport("obs.dll", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.I1)]
		internal static extern bool obs_initialized();

		/// <summary>
		/// The returned handle feeds every other display call and is released with
		/// obs_display_destroy.
		/// </summary>
		[DllImport("obs.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr obs_display_create(ref InitData data, uint color);

		[DllImport("obs.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_display_destroy(IntPtr display);

		[DllImport("obs.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_display_resize(IntPtr display, uint width, uint height);

		/// <summary>
		/// The delegate passed here must stay referenced from managed code while registered,
		/// because the garbage collector cannot see the native copy; removal takes the same
		/// callback and data pair.
		/// </summary>
		[DllImport("obs.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_display_add_draw_callback(IntPtr display, DrawCallback callback, IntPtr data);

		[DllImport("obs.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_display_remove_draw_callback(IntPtr display, DrawCallback callback, IntPtr data);

		[DllImport("obs.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_display_set_enabled(IntPtr display, [MarshalAs(UnmanagedType.I1)] bool value);

		[DllImport("obs.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_render_main_texture();

		[DllImport("obs.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern void gs_viewport_push();

		[DllImport("obs.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern void gs_viewport_pop();

		[DllImport("obs.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern void gs_projection_push();

		[DllImport("obs.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern void gs_projection_pop();

		[DllImport("obs.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern void gs_matrix_push();

		[DllImport("obs.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern void gs_matrix_pop();

		[DllImport("obs.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern void gs_matrix_identity();

		[DllImport("obs.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern void gs_set_viewport(int x, int y, int cx, int cy);

		/// <summary>
		/// For a display of cx by cy pixels, left 0, right cx, top 0, bottom cy maps one unit to
		/// one pixel.
		/// </summary>
		[DllImport("obs.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern void gs_ortho(float left, float right, float top, float bottom, float near, float far);

		/// <summary>
		/// The native side passes back the data pointer given at registration plus the display's
		/// current width and height.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate void DrawCallback(IntPtr data, uint cx, uint cy);

		/// <summary>
		/// Field order and types must match the native struct, since it is passed by reference with
		/// sequential layout.
		/// </summary>
		internal struct InitData
		{
			internal IntPtr hwnd;
			internal uint cx;
			internal uint cy;
			internal uint num_backbuffers;
			internal int format;
			internal int zsformat;
			internal uint adapter;
		}
	}
}
