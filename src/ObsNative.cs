/*
 * Declares the P/Invoke surface between the managed engine and the native libobs and avutil
 * libraries, plus the user32, kernel32 and ole32 calls used for windows, monitors, processes, DLL
 * loading and COM. Text goes to libobs as NUL-terminated UTF-8 byte arrays built by U and comes
 * back as native pointers read by S, since libobs takes and returns const char* throughout. Each
 * struct mirrors its native counterpart field for field in declaration order, so reordering or
 * retyping a field shifts every field after it. A delegate handed to native code must stay
 * referenced by its caller for as long as the native side may call it, or the garbage collector
 * can reclaim the thunk.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace BrinoZo
{
	/// <summary>
	/// Bindings to OBS Studio 30 (obs.dll, avutil-58.dll) and to the Windows calls that Engine uses.
	/// </summary>
	internal static class ObsNative
	{
		/// <summary>
		/// Bare file names, so Windows resolves each library through its DLL search order on the
		/// first call through a binding; SetDllDirectory and LoadLibraryEx below can change where
		/// that search finds them.
		/// </summary>
		const string Obs = "obs.dll";
		const string AvUtil = "avutil-58.dll";

		/// <summary>
		/// The window capture method value for Windows Graphics Capture.
		/// </summary>
		internal const int CAPTURE_METHOD_WGC = 2;

		/// <summary>
		/// The window capture priority that matches a window by its title first.
		/// </summary>
		internal const int CAPTURE_PRIORITY_WINDOW_TITLE = 1;

		/// <summary>
		/// Access right for OpenProcess that is enough for QueryFullProcessImageName and is granted
		/// on more processes than full query access.
		/// </summary>
		internal const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

		/// <summary>
		/// Text as NUL-terminated UTF-8 for a const char* parameter. The caller may zero the array
		/// after the call.
		/// </summary>
		internal static byte[] U(string text)
		{
			// GetByteCount gives the encoded length without a terminator, and the extra element
			// stays zero from array creation to act as the NUL. Example: "abc" encodes to 3 bytes,
			// so the array is 4 long with a zero at index 3. An empty text gives a one-byte array
			// holding only the terminator, and a null text throws ArgumentNullException here.
			byte[] bytes = new byte[Encoding.UTF8.GetByteCount(text) + 1];
			// Writes from index 0 and leaves the last byte untouched. Characters UTF-8 cannot
			// encode, such as lone surrogates, become the replacement character in both the count
			// and the write, so the two sizes agree.
			Encoding.UTF8.GetBytes(text, 0, text.Length, bytes, 0);
			return bytes;
		}

		/// <summary>
		/// A native UTF-8 const char* as text. A null pointer gives an empty string.
		/// </summary>
		internal static string S(IntPtr text)
		{
			// A null pointer yields an empty string without throwing, so callers always get a
			// string back.
			if (text == IntPtr.Zero) return "";
			// Scans byte by byte for the terminating zero to find the length, so the pointer must
			// reference a NUL-terminated buffer. Example: a buffer holding "obs" followed by a
			// zero gives length 3.
			int length = 0;
			while (Marshal.ReadByte(text, length) != 0) length++;
			// Copies exactly the counted bytes, leaving out the terminator, so the decoded text
			// has no trailing NUL.
			byte[] bytes = new byte[length];
			Marshal.Copy(text, bytes, 0, length);
			// Invalid UTF-8 sequences decode to the replacement character without an exception.
			return Encoding.UTF8.GetString(bytes);
		}

		/// <summary>
		/// Cdecl matches libobs callbacks; callData is the calldata pointer to read with
		/// calldata_get_string and calldata_get_data while the callback runs.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate void SignalCallback(IntPtr data, IntPtr callData);

		/// <summary>
		/// level is the libobs log level; format is a native format string readable with S and args
		/// is the native argument list that goes with it.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate void LogCallback(int level, IntPtr format, IntPtr args, IntPtr parameter);

		/// <summary>
		/// Registered through obs_add_tick_callback, where seconds is the time since the previous
		/// frame.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate void TickCallback(IntPtr parameter, float seconds);

		/// <summary>
		/// Each array holds MAX_AUDIO_CHANNELS (8) floats.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate void VolmeterCallback(IntPtr parameter, IntPtr magnitude, IntPtr peak, IntPtr inputPeak);

		/// <summary>
		/// StdCall matches user32 callbacks; returning false stops EnumWindows early.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		internal delegate bool EnumWindowsCallback(IntPtr window, IntPtr parameter);

		/// <summary>
		/// rectangle arrives by reference holding the monitor bounds; returning false stops
		/// EnumDisplayMonitors early.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		internal delegate bool EnumMonitorsCallback(IntPtr monitor, IntPtr dc, ref Rect rectangle, IntPtr parameter);

		/// <summary>
		/// struct obs_audio_info.
		/// </summary>
		internal struct AudioInfo
		{
			/// <summary>
			/// Samples per second and the speaker layout enum value, in the native field order.
			/// </summary>
			internal uint samples_per_sec;
			internal int speakers;
		}

		/// <summary>
		/// struct obs_video_info. gpu_conversion is a one-byte C bool.
		/// </summary>
		internal struct VideoInfo
		{
			/// <summary>
			/// Field order and widths follow obs_video_info; graphics_module is a pointer to a
			/// native C string, so it stays an IntPtr.
			/// </summary>
			internal IntPtr graphics_module;
			/// <summary>
			/// The frame rate is fps_num / fps_den: 30 and 1 give 30 FPS, while 30000 and 1001 give
			/// about 29.97.
			/// </summary>
			internal uint fps_num;
			internal uint fps_den;
			/// <summary>
			/// base_* is the canvas size scenes are composed at and output_* the size frames are
			/// scaled to, so equal pairs mean no scaling.
			/// </summary>
			internal uint base_width;
			internal uint base_height;
			internal uint output_width;
			internal uint output_height;
			/// <summary>
			/// output_format, colorspace, range and scale_type carry native enum values as 32-bit
			/// ints.
			/// </summary>
			internal int output_format;
			internal uint adapter;
			/// <summary>
			/// Marshalled as one byte to match the C bool; a four-byte value would also read and
			/// write the three padding bytes that follow it.
			/// </summary>
			[MarshalAs(UnmanagedType.I1)] internal bool gpu_conversion;
			internal int colorspace;
			internal int range;
			internal int scale_type;
		}

		/// <summary>
		/// Two floats matching the native vec2 used for scene item positions and bounds in canvas
		/// pixels.
		/// </summary>
		internal struct Vec2
		{
			internal float x;
			internal float y;
			internal Vec2(float x, float y)
			{
				this.x = x;
				this.y = y;
			}
		}

		/// <summary>
		/// The Win32 RECT.
		/// </summary>
		internal struct Rect
		{
			/// <summary>
			/// Right and Bottom are exclusive edges, so width is Right - Left; a rectangle from
			/// GetClientRect has Left and Top at 0.
			/// </summary>
			internal int Left;
			internal int Top;
			internal int Right;
			internal int Bottom;
		}

		/// <summary>
		/// MONITORINFOEXW. Size must be set to the marshalled size before GetMonitorInfo.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		internal struct MonitorInfo
		{
			/// <summary>
			/// Marshal.SizeOf of this struct is 104 bytes (4 + 16 + 16 + 4 + 64); setting Size to
			/// that tells GetMonitorInfo to fill the extended layout that includes Device.
			/// </summary>
			internal int Size;
			internal Rect Monitor;
			internal Rect Work;
			internal uint Flags;
			/// <summary>
			/// A fixed 32-character UTF-16 buffer as in the native struct; the marshaller cuts the
			/// string at the first NUL, leaving names like \\.\DISPLAY1.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] internal string Device;
		}

		// Core

		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.I1)]
		internal static extern bool obs_startup(byte[] locale, byte[] moduleConfigPath, IntPtr store);

		/// <summary>
		/// Ends the libobs session opened by obs_startup; handles obtained from the calls below
		/// belong to that session.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_shutdown();

		/// <summary>
		/// Returns a static native string to read with S; the caller never frees it.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr obs_get_version_string();

		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_add_data_path(byte[] path);

		/// <summary>
		/// false means libobs rejected the audio settings.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.I1)]
		internal static extern bool obs_reset_audio(ref AudioInfo info);

		/// <summary>
		/// Returns a status code instead of a bool: 0 is success and negative values are failures
		/// such as an unsupported graphics module or invalid parameters.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern int obs_reset_video(ref VideoInfo info);

		/// <summary>
		/// Fills info with the active video settings; false means video is not initialized.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.I1)]
		internal static extern bool obs_get_video_info(ref VideoInfo info);

		/// <summary>
		/// The main video output handle that encoders bind to with obs_encoder_set_video.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr obs_get_video();

		/// <summary>
		/// The main audio output handle that audio encoders bind to with obs_encoder_set_audio.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr obs_get_audio();

		/// <summary>
		/// Returns a status code and hands the module handle back through module; the module is
		/// usable only after obs_init_module succeeds on it.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern int obs_open_module(out IntPtr module, byte[] path, byte[] dataPath);

		/// <summary>
		/// Runs the module's load entry point; false leaves the types it provides unregistered.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.I1)]
		internal static extern bool obs_init_module(IntPtr module);

		/// <summary>
		/// Called once after all modules are opened and initialized, so modules can finish setup
		/// that depends on the others.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_post_load_modules();

		/// <summary>
		/// Enumerate by calling with index 0, 1, 2 and so on until it returns false; each id is a
		/// static native string to read with S.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.I1)]
		internal static extern bool obs_enum_encoder_types(UIntPtr index, out IntPtr id);

		/// <summary>
		/// Gives the codec name for an encoder id, or a null pointer for an unknown id, which S
		/// turns into an empty string.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr obs_get_encoder_codec(byte[] id);

		/// <summary>
		/// Resolves an unversioned input id to the newest registered versioned id, or a null
		/// pointer when no such input type exists.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr obs_get_latest_input_type_id(byte[] unversionedId);

		/// <summary>
		/// libobs keeps only the native thunk of handler, so the managed delegate must stay
		/// referenced for as long as logging can happen.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void base_set_log_handler(LogCallback handler, IntPtr parameter);

		/// <summary>
		/// Sets the global log threshold of the avutil library, separate from the libobs handler
		/// above.
		/// </summary>
		[DllImport(AvUtil, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void av_log_set_level(int level);

		/// <summary>
		/// The callback is called on the graphics thread once a frame, with the seconds passed.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_add_tick_callback(TickCallback tick, IntPtr parameter);

		/// <summary>
		/// Removal matches both the callback pointer and parameter, so pass the same delegate
		/// instance used to add it; a new delegate instance marshals to a different thunk.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_remove_tick_callback(TickCallback tick, IntPtr parameter);

		/// <summary>
		/// Frames actually rendered per second recently, which can fall below the configured rate
		/// under load.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern double obs_get_active_fps();

		/// <summary>
		/// Average render time per frame in nanoseconds; about 33,333,333 fills a whole frame at 30
		/// FPS.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern ulong obs_get_average_frame_time_ns();

		/// <summary>
		/// Frames the renderer missed; dividing by obs_get_total_frames gives the lag share, so 3
		/// of 300 is 1 percent.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern uint obs_get_lagged_frames();

		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern uint obs_get_total_frames();

		/// <summary>
		/// Channel 0 is the main output mix; IntPtr.Zero clears the channel.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_set_output_source(uint channel, IntPtr source);

		// Settings data

		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr obs_data_create();

		/// <summary>
		/// Settings objects are reference counted; release each one from obs_data_create once the
		/// call that used it has returned.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_data_release(IntPtr data);

		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_data_set_string(IntPtr data, byte[] name, byte[] value);

		/// <summary>
		/// libobs stores integer settings as 64-bit values, hence long.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_data_set_int(IntPtr data, byte[] name, long value);

		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_data_set_bool(IntPtr data, byte[] name, [MarshalAs(UnmanagedType.I1)] bool value);

		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_data_set_double(IntPtr data, byte[] name, double value);

		// Sources

		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr obs_source_create_private(byte[] id, byte[] name, IntPtr settings);

		/// <summary>
		/// Drops one reference; each source created above needs exactly one release from its owner.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_source_release(IntPtr source);

		/// <summary>
		/// Width and height read 0 until the source has produced a frame.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern uint obs_source_get_width(IntPtr source);

		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern uint obs_source_get_height(IntPtr source);

		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_source_set_enabled(IntPtr source, [MarshalAs(UnmanagedType.I1)] bool enabled);

		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.I1)]
		internal static extern bool obs_source_enabled(IntPtr source);

		/// <summary>
		/// Muting keeps the volume value, so unmuting restores the previous level.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_source_set_muted(IntPtr source, [MarshalAs(UnmanagedType.I1)] bool muted);

		/// <summary>
		/// Volume is a linear multiplier, not decibels: 1.0 leaves audio unchanged and 0.5 is about
		/// -6 dB.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_source_set_volume(IntPtr source, float volume);

		/// <summary>
		/// mixers is a bit mask of audio tracks: bit 0 is track 1, so 1 sends only to track 1 and
		/// 0x3F to all six.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_source_set_audio_mixers(IntPtr source, uint mixers);

		/// <summary>
		/// Marks the source as shown outside a scene; each call needs exactly one matching
		/// obs_source_dec_showing.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_source_inc_showing(IntPtr source);

		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_source_dec_showing(IntPtr source);

		/// <summary>
		/// The handler belongs to the source and is not released by the caller; disconnect its
		/// signals before the source is released.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr obs_source_get_signal_handler(IntPtr source);

		/// <summary>
		/// The source takes its own reference on the filter, so the creator still releases its own.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_source_filter_add(IntPtr source, IntPtr filter);

		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_source_filter_remove(IntPtr source, IntPtr filter);

		/// <summary>
		/// A returned filter carries a reference that the caller releases.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr obs_source_get_filter_by_name(IntPtr source, byte[] name);

		// Properties

		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr obs_get_source_properties(byte[] id);

		/// <summary>
		/// The returned property lives inside properties and becomes invalid when
		/// obs_properties_destroy runs on it.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr obs_properties_get(IntPtr properties, byte[] property);

		/// <summary>
		/// Frees the object from obs_get_source_properties together with every property read from
		/// it.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_properties_destroy(IntPtr properties);

		/// <summary>
		/// Items are indexed 0 to count - 1; the count is a native size_t, hence UIntPtr.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern UIntPtr obs_property_list_item_count(IntPtr property);

		/// <summary>
		/// The item's display name, owned by the property.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr obs_property_list_item_name(IntPtr property, UIntPtr index);

		/// <summary>
		/// The item's string value to store in settings, which can differ from its display name.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr obs_property_list_item_string(IntPtr property, UIntPtr index);

		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern long obs_property_list_item_int(IntPtr property, UIntPtr index);

		/// <summary>
		/// Disabled items are listed but cannot be chosen.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.I1)]
		internal static extern bool obs_property_list_item_disabled(IntPtr property, UIntPtr index);

		// Scenes and views

		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr obs_scene_create_private(byte[] name);

		/// <summary>
		/// Releases the scene's reference; items added with obs_scene_add hold their own references
		/// to their sources.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_scene_release(IntPtr scene);

		/// <summary>
		/// The scene's own source without a new reference, for obs_set_output_source or
		/// obs_view_set_source.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr obs_scene_get_source(IntPtr scene);

		/// <summary>
		/// The returned item is owned by the scene and is not released separately.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr obs_scene_add(IntPtr scene, IntPtr source);

		/// <summary>
		/// Position in canvas pixels of the item's alignment point, measured from the top-left.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_sceneitem_set_pos(IntPtr item, ref Vec2 position);

		/// <summary>
		/// Bounds take effect only once a bounds type other than none is set.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_sceneitem_set_bounds(IntPtr item, ref Vec2 bounds);

		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_sceneitem_set_bounds_type(IntPtr item, int type);

		/// <summary>
		/// alignment is a bit mask where 0 is centered, 1 left, 2 right, 4 top and 8 bottom, so 5
		/// is top-left.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_sceneitem_set_alignment(IntPtr item, uint alignment);

		/// <summary>
		/// The C bool result is marshalled as one byte like the other bool returns here.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.I1)]
		internal static extern bool obs_sceneitem_set_visible(IntPtr item, [MarshalAs(UnmanagedType.I1)] bool visible);

		/// <summary>
		/// A view has its own channels separate from the main output and renders nothing until
		/// obs_view_add2 gives it a video output.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr obs_view_create();

		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_view_destroy(IntPtr view);

		/// <summary>
		/// Channels work as with obs_set_output_source, but on this view only.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_view_set_source(IntPtr view, uint channel, IntPtr source);

		/// <summary>
		/// Creates a video output for the view from info and returns it, or a null pointer if the
		/// settings are refused; a base of 720 by 1280 gives a portrait canvas.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr obs_view_add2(IntPtr view, ref VideoInfo info);

		/// <summary>
		/// Removes the view's video output; call it before obs_view_destroy.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_view_remove(IntPtr view);

		// Signals

		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void signal_handler_connect(IntPtr handler, byte[] signal, SignalCallback callback, IntPtr data);

		/// <summary>
		/// Disconnecting matches signal, callback pointer and data, so pass the same delegate
		/// instance used to connect.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void signal_handler_disconnect(IntPtr handler, byte[] signal, SignalCallback callback, IntPtr data);

		/// <summary>
		/// text is owned by the calldata and valid only during the callback; copy it with S before
		/// returning.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.I1)]
		internal static extern bool calldata_get_string(IntPtr data, byte[] name, out IntPtr text);

		/// <summary>
		/// Copies size bytes of the named value into value; a size of 8 fills the whole long, and
		/// false means the name was not found.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.I1)]
		internal static extern bool calldata_get_data(IntPtr data, byte[] name, out long value, UIntPtr size);

		// Audio meters

		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr obs_volmeter_create(int type);

		/// <summary>
		/// Detach and remove callbacks first so no callback is left pointing at a destroyed meter.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_volmeter_destroy(IntPtr volmeter);

		/// <summary>
		/// false means the source could not be attached.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.I1)]
		internal static extern bool obs_volmeter_attach_source(IntPtr volmeter, IntPtr source);

		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_volmeter_detach_source(IntPtr volmeter);

		/// <summary>
		/// Called on the audio thread with per-channel levels in dB: RMS magnitude, sampled peak
		/// and input peak.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_volmeter_add_callback(IntPtr volmeter, VolmeterCallback callback, IntPtr parameter);

		/// <summary>
		/// Nullable so the delegate can be passed as stored; removal matches callback and
		/// parameter.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_volmeter_remove_callback(IntPtr volmeter, VolmeterCallback? callback, IntPtr parameter);

		// Encoders, services and outputs

		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr obs_video_encoder_create(byte[] id, byte[] name, IntPtr settings, IntPtr hotkeyData);

		/// <summary>
		/// mixerIndex selects the audio track the encoder reads, 0 meaning track 1.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr obs_audio_encoder_create(byte[] id, byte[] name, IntPtr settings, UIntPtr mixerIndex, IntPtr hotkeyData);

		/// <summary>
		/// Returns a new settings object filled with the encoder's defaults, which the caller
		/// releases with obs_data_release.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr obs_encoder_defaults(byte[] id);

		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_encoder_release(IntPtr encoder);

		/// <summary>
		/// An encoder must be bound to a video output, such as obs_get_video or a view's output,
		/// before an output starts with it.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_encoder_set_video(IntPtr encoder, IntPtr video);

		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_encoder_set_audio(IntPtr encoder, IntPtr audio);

		/// <summary>
		/// Holds the server and key settings that a streaming output reads.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr obs_service_create_private(byte[] id, byte[] name, IntPtr settings);

		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_service_release(IntPtr service);

		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr obs_output_create(byte[] id, byte[] name, IntPtr settings, IntPtr hotkeyData);

		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_output_release(IntPtr output);

		/// <summary>
		/// false means the output did not start; details come through its signal handler.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.I1)]
		internal static extern bool obs_output_start(IntPtr output);

		/// <summary>
		/// Lets the output finish and signal its stop, while obs_output_force_stop below ends it at
		/// once.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_output_stop(IntPtr output);

		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_output_force_stop(IntPtr output);

		/// <summary>
		/// True from a successful start until the output stops.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.I1)]
		internal static extern bool obs_output_active(IntPtr output);

		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr obs_output_get_signal_handler(IntPtr output);

		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_output_set_video_encoder(IntPtr output, IntPtr encoder);

		/// <summary>
		/// index is the output's audio track slot, 0 for a single-track output.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_output_set_audio_encoder(IntPtr output, IntPtr encoder, UIntPtr index);

		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_output_set_service(IntPtr output, IntPtr service);

		/// <summary>
		/// A retryCount of 0 turns reconnecting off; otherwise retrySeconds is the wait before each
		/// attempt.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void obs_output_set_reconnect_settings(IntPtr output, int retryCount, int retrySeconds);

		/// <summary>
		/// Bytes sent so far; growth of 312,500 bytes in one second is 2,500 kbps.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern ulong obs_output_get_total_bytes(IntPtr output);

		/// <summary>
		/// Dividing dropped frames by obs_output_get_total_frames gives the drop share, so 15 of
		/// 1,500 is 1 percent.
		/// </summary>
		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern int obs_output_get_frames_dropped(IntPtr output);

		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern int obs_output_get_total_frames(IntPtr output);

		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern uint obs_output_get_width(IntPtr output);

		[DllImport(Obs, CallingConvention = CallingConvention.Cdecl)]
		internal static extern uint obs_output_get_height(IntPtr output);

		// Windows

		[DllImport("user32.dll")]
		internal static extern bool EnumWindows(EnumWindowsCallback callback, IntPtr parameter);

		[DllImport("user32.dll")]
		internal static extern bool IsWindow(IntPtr window);

		[DllImport("user32.dll")]
		internal static extern bool IsWindowVisible(IntPtr window);

		/// <summary>
		/// True for a minimized window.
		/// </summary>
		[DllImport("user32.dll")]
		internal static extern bool IsIconic(IntPtr window);

		/// <summary>
		/// Returns the copied length without the terminator; capacity must not exceed the
		/// StringBuilder capacity, and longer titles are cut.
		/// </summary>
		[DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode)]
		internal static extern int GetWindowText(IntPtr window, StringBuilder text, int capacity);

		[DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)]
		internal static extern int GetClassName(IntPtr window, StringBuilder text, int capacity);

		[DllImport("user32.dll")]
		internal static extern bool GetClientRect(IntPtr window, out Rect rectangle);

		/// <summary>
		/// The return value is the thread id; the owning process id comes back through processId
		/// for OpenProcess.
		/// </summary>
		[DllImport("user32.dll")]
		internal static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

		/// <summary>
		/// IntPtr.Zero for both dc and clip enumerates every monitor of the desktop.
		/// </summary>
		[DllImport("user32.dll")]
		internal static extern bool EnumDisplayMonitors(IntPtr dc, IntPtr clip, EnumMonitorsCallback callback, IntPtr parameter);

		/// <summary>
		/// info.Size must be set first, as noted on MonitorInfo.
		/// </summary>
		[DllImport("user32.dll", EntryPoint = "GetMonitorInfoW", CharSet = CharSet.Unicode)]
		internal static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

		/// <summary>
		/// Returns IntPtr.Zero on failure with the error in Marshal.GetLastWin32Error; a non-zero
		/// handle must be closed with CloseHandle.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern IntPtr OpenProcess(uint access, bool inheritHandle, uint processId);

		/// <summary>
		/// size is the buffer capacity in characters going in and the written length without
		/// terminator coming out; flags 0 asks for a Win32 path.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", CharSet = CharSet.Unicode, SetLastError = true)]
		internal static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder name, ref uint size);

		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern bool CloseHandle(IntPtr handle);

		/// <summary>
		/// Sets the one extra DLL search directory for the whole process, so dependencies of
		/// libraries loaded later are found there; null restores the default order.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "SetDllDirectoryW", CharSet = CharSet.Unicode, SetLastError = true)]
		internal static extern bool SetDllDirectory(string path);

		/// <summary>
		/// flags chooses the search mode; the module handle is zero on failure.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "LoadLibraryExW", CharSet = CharSet.Unicode, SetLastError = true)]
		internal static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);

		/// <summary>
		/// Initializes COM on the calling thread; every success result, including S_FALSE when
		/// already initialized, needs one CoUninitialize on that same thread.
		/// </summary>
		[DllImport("ole32.dll")]
		internal static extern int CoInitializeEx(IntPtr reserved, uint model);

		[DllImport("ole32.dll")]
		internal static extern void CoUninitialize();
	}
}
