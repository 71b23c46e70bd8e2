/*
 * Drives the native OBS runtime through ObsNative to compose one wide canvas and an optional
 * 720x1280 portrait view. The same views feed RTMP streams and a local FLV test recording.
 * Initialize checks an installation, claims the process-wide runtime and builds a starting scene.
 * Each later scene change builds a complete Composition first, stages new sources until they
 * produce frames, and commits it under compositionGate, so a failure leaves the previous scene on
 * the outputs. Audio sources, meters, a pause slate and shared H.264/AAC encoders are created on
 * demand and released when nothing uses them. A render-tick guard hides capture layers whose
 * window or display disappears, and Dispose tears everything down on a background thread before
 * the runtime can be claimed again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;

namespace BrinoZo;

/// <summary>
/// Only one initialized instance may exist per process, enforced through the static processState;
/// every native handle this class creates is released either by the method that replaces it or by
/// Dispose.
/// </summary>
public sealed class Engine : IDisposable {
 const string MicLimiterName = "BrinoZo microphone limiter";
 /// <summary>
 /// Status is raised only through Report, which swallows handler exceptions. captureCallbacks holds
 /// each window source's "hooked" delegate, keyed by source handle, so the delegate stays reachable
 /// while native code can call it and ReleaseCapture can disconnect it.
 /// </summary>
 public event Action<string>? Status; readonly Dictionary<IntPtr, ObsNative.SignalCallback> captureCallbacks = new();
 /// <summary>
 /// compositionGate serializes composition swaps and layout fields against GuardCapture, which runs
 /// on the render tick thread. Background path strings are either empty (no image) or full paths
 /// already checked by ValidateBackground.
 /// </summary>
 string cameraDeviceId = "", wideBackground = "", portraitBackground = "", layoutTitle = ""; readonly object compositionGate = new();
 /// <summary>
 /// Last availability GuardCapture acted on; it only changes layer visibility on a transition, and
 /// CommitComposition resets it to true because newly built layers start visible.
 /// </summary>
 bool captureWasAvailable = true;
 /// <summary>
 /// Volumes are kept in 0..1 by SetAudioMix and applied to any audio source created later;
 /// encoderIds is the ranked list built by RefreshEncoders.
 /// </summary>
 float desktopVolume = 1, micVolume = 1; readonly List<Output> outputs = new(); string[] encoderIds = new string[0];
 /// <summary>
 /// Moves 0 to 1 only through the CompareExchange in Initialize, 1 to 2 when Dispose starts, and
 /// back to 0 after obs_shutdown or after a failed obs_startup.
 /// </summary>
 static int processState; // 0 available, 1 owned by an engine, 2 shutting down
 public static bool CanInitialize => Thread.VolatileRead(ref processState) == 0;
 public static string DefaultObsPath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"obs-studio");
 /// <summary>
 /// Static readonly, so the delegate handed to the native log hook stays reachable for the whole
 /// process rather than for one engine.
 /// </summary>
 static readonly ObsNative.LogCallback DropNativeLog=(level,format,args,parameter)=>{};

 /// <summary>
 /// A fully built scene set: wide scene, optional portrait scene, the scene items holding the
 /// content source, plus background sources and temporary PNG files it alone owns. The shared
 /// capture and camera sources are added to its scenes but are not owned here.
 /// </summary>
 sealed class Composition {
  internal IntPtr Wide,Portrait,WideContent,PortraitContent;
  internal readonly List<IntPtr> OwnedSources=[]; internal readonly List<string> Files=[];
 }
 /// <summary>
 /// One native output and its optional service. Pending covers connecting and reconnecting, and
 /// Ended is set by the stop signal; these fields are volatile because signal callbacks update them
 /// from native threads while other code reads them.
 /// </summary>
 sealed class Output {
  internal IntPtr Handle,Service;
  internal string Label=""; internal bool Portrait, External;
  internal volatile bool Pending,Ended;
  internal volatile string State="Ready";
  /// <summary>
  /// Every connected signal delegate by signal name, kept so the delegates stay reachable and
  /// ReleaseOutput can disconnect each one.
  /// </summary>
  internal readonly Dictionary<string,ObsNative.SignalCallback> Callbacks=new();
 }
 /// <summary>
 /// Wraps COM initialization of the current thread around device enumeration and audio source
 /// creation.
 /// </summary>
 sealed class NativeComScope : IDisposable {
  readonly bool ownsReference;
  internal NativeComScope(){
   int result=ObsNative.CoInitializeEx(IntPtr.Zero,0);
   // Any non-negative result counts as owning a reference that Dispose must balance with
   // CoUninitialize.
   ownsReference=result>=0;
   // One specific failure code is tolerated: the thread keeps working without an owned reference,
   // so Dispose skips CoUninitialize. Any other negative result throws.
   if(result<0&&result!=unchecked((int)0x80010106))throw new InvalidOperationException("Windows audio services could not initialize on the current thread.");
  }
  public void Dispose(){if(ownsReference)ObsNative.CoUninitialize();}
 }
 /// <summary>
 /// Overlays an int and a float at the same offset so the raw 32-bit values read from native memory
 /// in CreateMeter can be reinterpreted as floats.
 /// </summary>
 [StructLayout(LayoutKind.Explicit)]
 struct FloatBits {
  [FieldOffset(0)] internal int Bits;
  [FieldOffset(0)] internal float Value;
 }

 /// <summary>
 /// Canvas size fixed by Initialize; installation is the full OBS folder path used to locate
 /// modules.
 /// </summary>
 int width, height; string installation="";
 /// <summary>
 /// visual is the current content source (a capture or the colour slate); scene and visualItem
 /// mirror the committed Composition.
 /// </summary>
 IntPtr scene,visual,visualItem,desktopSource,micSource,videoEncoder,audioEncoder;
 /// <summary>
 /// portraitView is a second native view whose 720x1280 video output is portraitVideo;
 /// portraitBitrate is kept so a different later request can be rejected.
 /// </summary>
 IntPtr portraitScene,portraitView,portraitVideo,portraitVisualItem,portraitEncoder;int portraitBitrate=0;
 CaptureOption? selectedCapture; bool captureCursor=false;
 IntPtr cameraSource;bool cameraLoaded,cameraVisible;
 /// <summary>
 /// While paused the live sources are not on the outputs, so readiness comes from these snapshots
 /// taken at pause time or recomputed by CommitComposition.
 /// </summary>
 bool paused;bool pauseWideReady,pausePortraitReady;
 Rectangle wideCameraBounds,portraitCameraBounds;
 Composition? composition,pauseComposition;
 ObsNative.TickCallback? captureGuard;
 /// <summary>
 /// AudioMeter keeps its callback delegate alive, the latest clamped peak in dB, and a Stopwatch
 /// timestamp of the last callback, written atomically.
 /// </summary>
 Rectangle landscapeBounds,portraitBounds; sealed class AudioMeter { internal IntPtr Handle; internal ObsNative.VolmeterCallback? Callback; internal float Db=float.NegativeInfinity; internal long LastFrame; }
 AudioMeter? desktopMeter,micMeter;
 string? desktopDeviceId,micDeviceId;
 bool desktopMuted,micMuted,microphoneLimiterEnabled;
 bool initialized,disposed,filtersLoaded;
 string activeEncoder="";int activeBitrate;

 /// <summary>
 /// Copies the event into a local before invoking it and swallows handler exceptions, so status
 /// reports from native signal threads cannot throw back into native code.
 /// </summary>
 void Report(string text){Action<string>? a=Status;if(a!=null)try{a(text);}catch{}}
 Output? virtualCamera,recording;
 /// <summary>
 /// Pending counts as busy even before the native side reports activity, and Ended overrides the
 /// native flag once the stop signal arrived. Example: after "stop", Ended is true, so Busy is
 /// false even if obs_output_active still returns true.
 /// </summary>
 static bool Busy(Output? o)=>o!=null&&o.Handle!=IntPtr.Zero&&(o.Pending||(!o.Ended&&ObsNative.obs_output_active(o.Handle)));
 /// <summary>
 /// Guard used by the public operations: disposed comes first, then initialization.
 /// </summary>
 void RequireReady(){ if(disposed)throw new ObjectDisposedException(nameof(Engine)); if(!initialized)throw new InvalidOperationException("Initialize the engine first."); }
 public bool IsPaused=>paused;
 public bool CameraEnabled=>cameraSource!=IntPtr.Zero;
 /// <summary>
 /// Ready only when the camera source reports a nonzero size, meaning it has delivered frames.
 /// </summary>
 public bool CameraReady=>initialized&&!disposed&&cameraSource!=IntPtr.Zero&&
  ObsNative.obs_source_get_width(cameraSource)>0&&ObsNative.obs_source_get_height(cameraSource)!=0;
 public bool MicrophoneLimiterEnabled=>microphoneLimiterEnabled;
 /// <summary>
 /// Returns a copy so callers cannot reorder or change the engine's encoder list.
 /// </summary>
 public string[] EncoderIds=>(string[])encoderIds.Clone();
 public bool VirtualCameraActive=>Busy(virtualCamera);
 public bool RecordingActive=>Busy(recording);
 public bool OutputsActive=>outputs.Any(Busy);

 /// <summary>
 /// The UTF-8 copy of the value, which may hold a stream key or server URL, is zeroed after the
 /// native call, including when the call throws.
 /// </summary>
 static void Str(IntPtr data,string name,string value){ byte[] bytes=ObsNative.U(value); try{ObsNative.obs_data_set_string(data,ObsNative.U(name),bytes);}finally{ if(bytes!=null)Array.Clear(bytes,0,bytes.Length);} }
 static void Num(IntPtr data,string name,long value){ObsNative.obs_data_set_int(data,ObsNative.U(name),value);}
 static void Flag(IntPtr data,string name,bool value){ObsNative.obs_data_set_bool(data,ObsNative.U(name),value);}
 /// <summary>
 /// Initialization is single-shot: all checks that need no native state run before the process-wide
 /// claim, and any failure after obs_startup runs Dispose before rethrowing.
 /// </summary>
 public void Initialize(string obsPath,int canvasWidth,int canvasHeight,int fps) {
  if(disposed)throw new ObjectDisposedException(nameof(Engine));
  if(initialized)throw new InvalidOperationException("Engine is already initialized. Restart to change canvas settings.");
  if(!CanInitialize)throw new InvalidOperationException("The native engine is still active or shutting down. Wait for cleanup, or restart BrinoZo.");
  if(IntPtr.Size!=8)throw new InvalidOperationException("BrinoZo requires the 64-bit executable and 64-bit OBS.");
  // Example: 1920x1080 at 60 FPS passes; 1921x1080 fails as odd, and 3840x4000 fails as taller
  // than 3840.
  if(canvasWidth<320||canvasHeight<180||canvasWidth>3840||canvasHeight>3840||canvasWidth%2!=0||canvasHeight%2!=0||fps<10||fps>60)throw new ArgumentException("Use even canvas dimensions between 320x180 and 3840x3840 and 10-60 FPS.");
  installation=Path.GetFullPath(obsPath);
  string bin=Path.Combine(installation,"bin","64bit"), exe=Path.Combine(bin,"obs64.exe"), dll=Path.Combine(bin,"obs.dll");
  if(!File.Exists(exe)||!File.Exists(dll))throw new FileNotFoundException("The selected folder must contain bin/64bit/obs64.exe and obs.dll. Select the OBS Studio installation folder, not its bin folder. This build supports 64-bit OBS 30.x; tested with 30.1.2.");
  var version=FileVersionInfo.GetVersionInfo(exe); if(version.FileMajorPart!=30)throw new NotSupportedException("This build supports OBS 30.x (tested with 30.1.2). The selected OBS executable reports "+version.FileVersion+". Unsupported native libraries were not loaded.");
  if(!Directory.Exists(Path.Combine(installation,"data","libobs"))||!Directory.Exists(Path.Combine(installation,"obs-plugins","64bit")))throw new DirectoryNotFoundException("The selected OBS installation is incomplete: data/libobs and obs-plugins/64bit are required alongside bin/64bit.");
  // Puts the OBS binary folder first on PATH, unless it already is, so dependent native DLLs
  // resolve from the installation.
  string path=Environment.GetEnvironmentVariable("PATH")??""; if(!path.StartsWith(bin+";",StringComparison.OrdinalIgnoreCase))Environment.SetEnvironmentVariable("PATH",bin+";"+path);
  // The Win32 error is read right after the failed call, so the message reports the loader's own
  // error.
  if(!ObsNative.SetDllDirectory(bin)||ObsNative.LoadLibraryEx(dll,IntPtr.Zero,0x00000008)==IntPtr.Zero)throw new InvalidOperationException("Cannot load installed OBS native libraries. Windows loader error "+Marshal.GetLastWin32Error()+".");
  ObsNative.base_set_log_handler(DropNativeLog,IntPtr.Zero); // native log output is discarded
  // A second version check, this time on the loaded runtime's own string, in addition to the
  // executable's file version.
  string obsVersion=ObsNative.S(ObsNative.obs_get_version_string()); if(!obsVersion.StartsWith("30.",StringComparison.Ordinal))throw new NotSupportedException("This build targets OBS 30.x (tested with 30.1.2). Installed version is "+obsVersion+".");
  string cache=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"runtime-cache");Directory.CreateDirectory(cache);
  // Claimed only after every pre-check passed; if another engine claimed the runtime meanwhile,
  // this throws before obs_startup is called.
  if(Interlocked.CompareExchange(ref processState,1,0)!=0)throw new InvalidOperationException("Another engine owns the native OBS runtime.");
  ObsNative.obs_add_data_path(ObsNative.U(Path.Combine(installation,"data","libobs").Replace('\\','/')+"/"));
  // A failed startup gives the claim back so a later Initialize can try again.
  if(!ObsNative.obs_startup(ObsNative.U("en-US"),ObsNative.U(cache.Replace('\\','/')),IntPtr.Zero)){Interlocked.Exchange(ref processState,0);throw new InvalidOperationException("OBS engine initialization failed.");}
  // initialized is set before the rest of setup because Dispose returns early when it is false;
  // the catch below relies on Dispose doing a full native shutdown.
  initialized=true; width=canvasWidth; height=canvasHeight;
  try{
  var audio=new ObsNative.AudioInfo{samples_per_sec=48000,speakers=2}; if(!ObsNative.obs_reset_audio(ref audio))throw new InvalidOperationException("Cannot initialize the silent audio mixer.");
  // VideoInfo carries a pointer to the graphics module path, so the bytes are copied into
  // unmanaged memory and freed in the finally only after obs_reset_video has returned.
  byte[] graphicsPath=ObsNative.U(Path.Combine(bin,"libobs-d3d11.dll").Replace('\\','/')); IntPtr graphicsName=Marshal.AllocHGlobal(graphicsPath.Length); Marshal.Copy(graphicsPath,0,graphicsName,graphicsPath.Length);
  try{
  var video=new ObsNative.VideoInfo{graphics_module=graphicsName,fps_num=(uint)fps,fps_den=1,base_width=(uint)width,base_height=(uint)height,output_width=(uint)width,output_height=(uint)height,output_format=2,adapter=0,gpu_conversion=true,colorspace=2,range=1,scale_type=3};
  int videoCode=ObsNative.obs_reset_video(ref video);
  if(videoCode!=0)throw new InvalidOperationException("Direct3D video initialization failed (code "+videoCode+"). Close other GPU-heavy software or check the graphics driver.");
  }finally{Marshal.FreeHGlobal(graphicsName);}
  // These modules are optional: a failure is reported through Status and startup continues;
  // capture or encoder features that need them surface their own errors later.
  foreach(string name in new[]{"win-capture","win-wasapi","obs-ffmpeg","obs-outputs","rtmp-services","obs-qsv11","image-source"})LoadModule(name,false);
  // Encoders are enumerated only after obs_post_load_modules, so every loaded plugin's encoders
  // are included.
  ObsNative.av_log_set_level(-8);ObsNative.obs_post_load_modules();RefreshEncoders();
  landscapeBounds=new Rectangle(0,0,width,height);
  // Portrait defaults in the 720x1280 view: a full-width 720x405 strip whose top edge 438 is
  // (1280-405)/2 = 437.5 rounded up, so the strip sits in the vertical middle.
  portraitBounds=new Rectangle(0,438,720,405);
  // The wide camera is 320x180, 16 px from the right and bottom edges; on 1920x1080 that is
  // (1584,884). The portrait camera ends at x 696 and y 1150, 24 and 130 px from the edges.
  wideCameraBounds=new Rectangle(width-336,height-196,320,180);portraitCameraBounds=new Rectangle(432,952,264,198);
  // Builds and commits the first composition through ReplaceVisual, so outputs have a scene before
  // anything is selected.
  SetTestPattern(); // start with no screen capture selected
  // The delegate is kept in a field while registered, so native code never calls a collected
  // delegate; Dispose removes it.
  captureGuard=GuardCapture;ObsNative.obs_add_tick_callback(captureGuard,IntPtr.Zero);
  Report("Native engine ready: OBS "+obsVersion+", "+width+"x"+height+" @ "+fps+" FPS. No screen or audio device is captured until selected.");
  }catch{Dispose();throw;}
 }

 /// <summary>
 /// Succeeds only when the module opens with code 0 and its init returns true; required modules
 /// throw, and optional ones only report.
 /// </summary>
 void LoadModule(string name,bool required) {
  IntPtr module; int code=ObsNative.obs_open_module(out module,ObsNative.U(Path.Combine(installation,"obs-plugins","64bit",name+".dll").Replace('\\','/')),ObsNative.U(Path.Combine(installation,"data","obs-plugins",name).Replace('\\','/'))); bool ok=code==0&&ObsNative.obs_init_module(module);
  if(!ok&&required)throw new InvalidOperationException("Required native module could not load: "+name+".");if(!ok)Report("Optional native module unavailable: "+name+".");
 }

 /// <summary>
 /// Enumerates encoder types until the native enumerator returns false, keeps those whose codec is
 /// "h264", and orders them by EncoderRank.
 /// </summary>
 void RefreshEncoders(){
  var found=new List<string>();
  for(uint index=0; ObsNative.obs_enum_encoder_types(new UIntPtr(index),out IntPtr pointer); index++){string id=ObsNative.S(pointer);if(ObsNative.S(ObsNative.obs_get_encoder_codec(ObsNative.U(id)))=="h264")found.Add(id);}
  // obs_x264 is always offered because EnsureEncoders loads its module on demand when chosen.
  found.Sort((a,b)=>EncoderRank(a).CompareTo(EncoderRank(b))); if(!found.Contains("obs_x264"))found.Add("obs_x264"); encoderIds=found.ToArray();
 }
 /// <summary>
 /// Lower rank sorts first. Example: "jim_nvenc" ranks 0, any other id containing "nvenc" ranks 1,
 /// "amf" ids 2, "qsv" ids 3, and everything else 4.
 /// </summary>
 static int EncoderRank(string id)=>id switch{"jim_nvenc"or"obs_nvenc_h264_tex"=>0,_ when id.IndexOf("nvenc",StringComparison.OrdinalIgnoreCase)>=0=>1,_ when id.IndexOf("amf",StringComparison.OrdinalIgnoreCase)>=0=>2,_ when id.IndexOf("qsv",StringComparison.OrdinalIgnoreCase)>=0=>3,_=>4};
 /// <summary>
 /// Returns the newest registered version of an input type id, or the given id itself when the
 /// runtime returns an empty string.
 /// </summary>
 string Latest(string id)=>ObsNative.S(ObsNative.obs_get_latest_input_type_id(ObsNative.U(id)))is {Length:>0}latest?latest:id;

 /// <summary>
 /// Takes ownership of source: if the composition cannot be built, the source is released and the
 /// error rethrown; the old visual is released only after the new composition is live, and not when
 /// it is the same source.
 /// </summary>
 void ReplaceVisual(IntPtr source){
  if(source==IntPtr.Zero)throw new InvalidOperationException("The selected video source could not be created.");
  Composition? next=null;
  try{next=BuildComposition(source,cameraSource,wideBackground,landscapeBounds,wideCameraBounds,portraitBackground,portraitBounds,portraitCameraBounds,cameraVisible,false);}
  catch{ObsNative.obs_source_release(source);throw;}
  var old=visual;visual=source;CommitComposition(next!);if(old!=IntPtr.Zero&&old!=source)ReleaseCapture(old);
 }
 /// <summary>
 /// monitorIndex counts display entries only, in the order GetCaptureSources lists them; the chosen
 /// entry is then resolved again by its Id.
 /// </summary>
 public void SetDisplay(int monitorIndex,bool captureCursor){
  var displays=new List<CaptureOption>();
  foreach(CaptureOption option in GetCaptureSources()) if(option.Kind=="Display")displays.Add(option);
  if(monitorIndex<0||monitorIndex>=displays.Count)throw new ArgumentOutOfRangeException(nameof(monitorIndex),"The selected display is unavailable.");
  SetCaptureSource(displays[monitorIndex].Id,captureCursor);
 }
 /// <summary>
 /// Replaces the content with a canvas-sized colour source and clears selectedCapture, so the guard
 /// and readiness checks treat the scene as having no capture.
 /// </summary>
 public void SetTestPattern() {
  RequireReady(); IntPtr data=ObsNative.obs_data_create();
  try { Num(data,"color",0xFF503010); Num(data,"width",width); Num(data,"height",height); ReplaceVisual(ObsNative.obs_source_create_private(ObsNative.U(Latest("color_source")),ObsNative.U("BrinoZo synthetic slate"),data)); } finally { ObsNative.obs_data_release(data); }
  selectedCapture=null;Report("Synthetic color slate selected (no screen capture)."); 
 }
 /// <summary>
 /// A zero width or height hides the item instead of removing it; otherwise it is scaled into the
 /// rectangle and placed at its top-left corner.
 /// </summary>
 static void FitItem(IntPtr item,Rectangle rectangle){
  if(item==IntPtr.Zero)throw new InvalidOperationException("Cannot add a video source to its canvas.");
  if(rectangle.Width<=0||rectangle.Height<=0){ObsNative.obs_sceneitem_set_visible(item,false);return;}
  ObsNative.obs_sceneitem_set_bounds_type(item,2);ObsNative.Vec2 size=new(rectangle.Width,rectangle.Height),position=new(rectangle.X,rectangle.Y);ObsNative.obs_sceneitem_set_bounds(item,ref size);ObsNative.obs_sceneitem_set_pos(item,ref position);ObsNative.obs_sceneitem_set_alignment(item,5);ObsNative.obs_sceneitem_set_visible(item,true);
 }

 /// <summary>
 /// Returns only the file name of the process image, or "" when the process cannot be opened or
 /// queried; GetCaptureSources skips windows with "".
 /// </summary>
 static string ProcessExecutable(uint pid){
  IntPtr process=ObsNative.OpenProcess(ObsNative.PROCESS_QUERY_LIMITED_INFORMATION,false,pid);
  if(process==IntPtr.Zero)return "";
  try{uint size=32768;var executable=new StringBuilder((int)size);return ObsNative.QueryFullProcessImageName(process,0,executable,ref size)?Path.GetFileName(executable.ToString()):"";}
  finally{ObsNative.CloseHandle(process);}
 }
 /// <summary>
 /// Replaces "#" before ":", so the "#" added for colons is not escaped again. Example: "a:b#c"
 /// becomes "a:b#22c", then "a#3Ab#22c".
 /// </summary>
 static string WindowToken(string text)=>text.Replace("#","#22").Replace(":","#3A");
 /// <summary>
 /// Produces title:class:executable, the string given to the window capture's "window" setting and
 /// encoded into the option's Id.
 /// </summary>
 static string WindowSelection(CaptureOption item)=>WindowToken(item.Title)+":"+WindowToken(item.WindowClass)+":"+WindowToken(item.Executable);
 /// <summary>
 /// Lists visible top-level windows of other processes, then displays. Windows without title, class
 /// or a known executable are skipped, and so is the desktop shell window. Minimized windows or
 /// windows with an empty client area are listed but marked unavailable.
 /// </summary>
 public CaptureOption[] GetCaptureSources(){
  var result=new List<CaptureOption>();uint own=(uint)Process.GetCurrentProcess().Id;
  ObsNative.EnumWindowsCallback enumerateWindows=(handle,unused)=>{
   if(!ObsNative.IsWindowVisible(handle))return true;uint process;ObsNative.GetWindowThreadProcessId(handle,out process);
   if(process==own)return true;
   var title=new StringBuilder(2048);var type=new StringBuilder(512);ObsNative.GetWindowText(handle,title,title.Capacity);ObsNative.GetClassName(handle,type,type.Capacity);
   if(title.Length==0||type.Length==0)return true;string executable=ProcessExecutable(process);
   if(executable.Length==0||(executable.Equals("explorer.exe",StringComparison.OrdinalIgnoreCase)&&type.ToString()=="Progman"))return true;
   bool available=!ObsNative.IsIconic(handle);ObsNative.Rect rect;if(!ObsNative.GetClientRect(handle,out rect)||rect.Right<=rect.Left||rect.Bottom<=rect.Top)available=false;
   var option=new CaptureOption{Kind="Window",Name=title+" ["+executable+"]",Title=title.ToString(),WindowClass=type.ToString(),Executable=executable,Handle=handle,ProcessId=process,Available=available,Status=available?"Window available.":"Restore the selected window before capture."};
   // The Id is built only from title, class and executable, so two such windows share an Id;
   // ResolveCapture rejects that case.
   option.Id="window:"+Convert.ToBase64String(Encoding.UTF8.GetBytes(WindowSelection(option)));
   result.Add(option);
   return true;
  };ObsNative.EnumWindows(enumerateWindows,IntPtr.Zero);GC.KeepAlive(enumerateWindows);
  // Only windows are sorted by name; displays are appended afterwards in enumeration order.
  result.Sort((a,b)=>string.Compare(a.Name,b.Name,StringComparison.OrdinalIgnoreCase));
  ObsNative.EnumMonitorsCallback enumerateMonitors=(IntPtr monitor,IntPtr dc,ref ObsNative.Rect rectangle,IntPtr unused)=>{
   ObsNative.MonitorInfo info=new();info.Size=Marshal.SizeOf(typeof(ObsNative.MonitorInfo));
   // A display's Id and Monitor come from its device name; the shown size is the monitor
   // rectangle's width and height.
   if(ObsNative.GetMonitorInfo(monitor,ref info))result.Add(new CaptureOption{Id="display:"+info.Device,Name="Display "+info.Device+" ("+(info.Monitor.Right-info.Monitor.Left)+"x"+(info.Monitor.Bottom-info.Monitor.Top)+")",Kind="Display",Monitor=info.Device,Handle=monitor,Available=true,Status="Captures the entire explicitly selected display."});
   return true;
  };ObsNative.EnumDisplayMonitors(IntPtr.Zero,IntPtr.Zero,enumerateMonitors,IntPtr.Zero);GC.KeepAlive(enumerateMonitors);
  return result.ToArray();
 }
 /// <summary>
 /// Null or empty means "no capture" and returns null. Otherwise exactly one current option must
 /// have the Id, it must be available, and no other window may share its title case-insensitively,
 /// because window capture matches by title.
 /// </summary>
 CaptureOption? ResolveCapture(string? id){
  if(string.IsNullOrEmpty(id))return null;CaptureOption? match=null;var options=GetCaptureSources();int found=0;
  foreach(CaptureOption option in options)if(option.Id==id){match=option;found++;}
  if(found!=1)throw new InvalidOperationException(found==0?"The selected capture source is unavailable. Refresh sources and select it again. No different source was substituted.":"Several windows match the saved selection. Give the desired window a distinct title and select it again.");
  if(!match!.Available)throw new InvalidOperationException(match.Status);
  if(match.Kind=="Window")foreach(CaptureOption option in options)if(option.Kind=="Window"&&option.Handle!=match.Handle&&string.Equals(option.Title,match.Title,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Another window has the same title. Choose a window with a distinct title so capture cannot select the wrong window.");
  return match;
 }
 /// <summary>
 /// True only when the window capture properties list the WGC method as an item that is not
 /// disabled; the property set is destroyed in every case.
 /// </summary>
 bool WgcAvailable(){
  IntPtr properties=ObsNative.obs_get_source_properties(ObsNative.U("window_capture"));if(properties==IntPtr.Zero)return false;
  try{IntPtr method=ObsNative.obs_properties_get(properties,ObsNative.U("method"));if(method==IntPtr.Zero)return false;ulong count=ObsNative.obs_property_list_item_count(method).ToUInt64();for(ulong i=0;i<count;i++)if(ObsNative.obs_property_list_item_int(method,new UIntPtr(i))==ObsNative.CAPTURE_METHOD_WGC&&!ObsNative.obs_property_list_item_disabled(method,new UIntPtr(i)))return true;return false;}
  finally{ObsNative.obs_properties_destroy(properties);}
 }
 /// <summary>
 /// Returns IntPtr.Zero for no selection. A window source uses WGC with title priority, client area
 /// only and no audio, with no fallback to another method.
 /// </summary>
 IntPtr CreateCapture(CaptureOption? selection,bool cursor)
  {if(selection==null)return IntPtr.Zero;if(selection.Kind=="Window"&&!WgcAvailable())throw new NotSupportedException("Windows Graphics Capture is unavailable. Select a supported window or explicitly choose a display; there is no automatic display fallback.");IntPtr data=ObsNative.obs_data_create();
  try{
   if(selection.Kind=="Window"){Str(data,"window",WindowSelection(selection));Num(data,"method",ObsNative.CAPTURE_METHOD_WGC);Num(data,"priority",ObsNative.CAPTURE_PRIORITY_WINDOW_TITLE);Flag(data,"cursor",cursor);Flag(data,"client_area",true);Flag(data,"capture_audio",false);}
   else{Str(data,"monitor_id",selection.Monitor);Num(data,"method",1);Flag(data,"capture_cursor",cursor);}
   Flag(data,"force_sdr",true);
   IntPtr source= ObsNative.obs_source_create_private(ObsNative.U(selection.Kind=="Window"?"window_capture":"monitor_capture"),ObsNative.U("BrinoZo explicitly selected "+selection.Kind),data);
   if(source==IntPtr.Zero)throw new InvalidOperationException("The selected capture source could not be initialized. The previous scene remains active.");
   // No audio mixer is assigned, so the capture adds no sound to the program mix.
   ObsNative.obs_source_set_audio_mixers(source,0);
   if(selection.Kind=="Window"){
    // A window source starts disabled. Its "hooked" signal enables it only when the hooked
    // window's title, class and executable match the selection, the selection still passes
    // NativeCaptureAvailable, and its title is unique; otherwise the signal disables it.
    ObsNative.obs_source_set_enabled(source,false);
    captureCallbacks[source]=(unused,callData)=>{
     IntPtr titlePointer=IntPtr.Zero,classPointer=IntPtr.Zero,executablePointer=IntPtr.Zero;
     bool copied=ObsNative.calldata_get_string(callData,ObsNative.U("title"),out titlePointer)&&ObsNative.calldata_get_string(callData,ObsNative.U("class"),out classPointer)&&ObsNative.calldata_get_string(callData,ObsNative.U("executable"),out executablePointer);
     bool exact=copied&&NativeCaptureAvailable(selection)&&UniqueWindowTitle(selection.Title)&&
      string.Equals(ObsNative.S(titlePointer),selection.Title,StringComparison.OrdinalIgnoreCase)&&
      string.Equals(ObsNative.S(classPointer),selection.WindowClass,StringComparison.OrdinalIgnoreCase)&&
      string.Equals(ObsNative.S(executablePointer),selection.Executable,StringComparison.OrdinalIgnoreCase);
     ObsNative.obs_source_set_enabled(source,exact);
    };
    // The stored delegate, not a temporary, is connected, so ReleaseCapture can disconnect the
    // same instance.
    ObsNative.signal_handler_connect(ObsNative.obs_source_get_signal_handler(source),ObsNative.U("hooked"),captureCallbacks[source],IntPtr.Zero);
   }
   return source;}
  finally{ObsNative.obs_data_release(data);}}
 /// <summary>
 /// Disconnects the "hooked" delegate before releasing the source and drops its dictionary entry;
 /// sources without an entry are only released.
 /// </summary>
 void ReleaseCapture(IntPtr source){
  if(captureCallbacks.TryGetValue(source,out ObsNative.SignalCallback? callback)){ObsNative.signal_handler_disconnect(ObsNative.obs_source_get_signal_handler(source),ObsNative.U("hooked"),callback,IntPtr.Zero);captureCallbacks.Remove(source);}
  ObsNative.obs_source_release(source);
 }
 /// <summary>
 /// Changes only the capture: camera, layout, backgrounds and camera visibility are passed through
 /// unchanged to SwitchScene.
 /// </summary>
 public void SetCaptureSource(string id,bool cursor){RequireReady();SwitchScene(id,cursor,cameraSource!=IntPtr.Zero,cameraDeviceId,layoutTitle,wideBackground,landscapeBounds,wideCameraBounds,portraitBackground,portraitBounds,portraitCameraBounds,cameraVisible);}
 [Obsolete("Select a source with GetCaptureSources and SetCaptureSource.")]
 public FortniteWindowInfo GetFortniteWindow(){return new FortniteWindowInfo{Available=selectedCapture!=null&&NativeCaptureAvailable(selectedCapture),Title=selectedCapture?.Name??"",Status=GetCaptureStatus(),Handle=selectedCapture?.Handle??IntPtr.Zero,ProcessId=selectedCapture?.ProcessId??0};}
 [Obsolete("Use SetCaptureSource with an explicitly selected window or display.")]
 public void SetFortniteCapture(){if(selectedCapture==null)throw new InvalidOperationException("Select a window or display first.");SetCaptureSource(selectedCapture.Id,captureCursor);}

 /// <summary>
 /// Checks a stored selection against the live system. A display counts only while its handle still
 /// maps to the same device name. A window must still exist, be visible and not minimized, belong
 /// to the same process id, and keep its title and class (case-insensitive).
 /// </summary>
 static bool NativeCaptureAvailable(CaptureOption? item){
  if(item==null)return false;
  if(item.Kind=="Display"){ObsNative.MonitorInfo monitor=new();monitor.Size=Marshal.SizeOf(typeof(ObsNative.MonitorInfo));return ObsNative.GetMonitorInfo(item.Handle,ref monitor)&&monitor.Device==item.Monitor;}
  if(!ObsNative.IsWindow(item.Handle)||!ObsNative.IsWindowVisible(item.Handle)||ObsNative.IsIconic(item.Handle)||ObsNative.GetWindowThreadProcessId(item.Handle,out uint process)==0||process!=item.ProcessId)return false;
  var title=new StringBuilder(1024);var type=new StringBuilder(256);ObsNative.GetWindowText(item.Handle,title,title.Capacity);ObsNative.GetClassName(item.Handle,type,type.Capacity);
  return string.Equals(title.ToString(),item.Title,StringComparison.OrdinalIgnoreCase)&&string.Equals(type.ToString(),item.WindowClass,StringComparison.OrdinalIgnoreCase);
 }
 /// <summary>
 /// Counts visible windows with the title; the callback returns false at the second match to stop
 /// enumeration early, so the result is true only for exactly one.
 /// </summary>
 static bool UniqueWindowTitle(string expected){
  int count=0;ObsNative.EnumWindowsCallback enumerate=(handle,unused)=>{if(!ObsNative.IsWindowVisible(handle))return true;var title=new StringBuilder(1024);ObsNative.GetWindowText(handle,title,title.Capacity);if(string.Equals(title.ToString(),expected,StringComparison.OrdinalIgnoreCase))count++;return count<2;};
  ObsNative.EnumWindows(enumerate,IntPtr.Zero);return count==1;
 }

 /// <summary>
 /// Runs on every render tick. TryEnter skips the tick rather than blocking rendering while a
 /// composition is committed.
 /// </summary>
 void GuardCapture(IntPtr unused,float seconds){
  if(!Monitor.TryEnter(compositionGate))return;
  try{
   if(disposed||selectedCapture==null||composition==null)return;bool available=NativeCaptureAvailable(selectedCapture);
   // Acts only on changes, so visibility is not rewritten on every frame.
   if(available==captureWasAvailable)return;captureWasAvailable=available;
   // A restored source is shown again only if its placement has nonzero size, so a layer hidden by
   // layout stays hidden.
   if(composition.WideContent!=IntPtr.Zero)ObsNative.obs_sceneitem_set_visible(composition.WideContent,available&&landscapeBounds.Width>0&&landscapeBounds.Height>0);
   if(composition.PortraitContent!=IntPtr.Zero)ObsNative.obs_sceneitem_set_visible(composition.PortraitContent,available&&portraitBounds.Width>0&&portraitBounds.Height>0);
  }catch{}finally{Monitor.Exit(compositionGate);}
 }
 /// <summary>
 /// True when either canvas has content that could be published.
 /// </summary>
 public bool CaptureReady=>IsCanvasReady(false)||IsCanvasReady(true);
 public bool IsCanvasReady(bool portrait){
  if(!initialized||disposed||(portrait&&portraitView==IntPtr.Zero))return false;
  // While paused the slate is live, so the snapshot of the real scene's readiness is returned.
  if(paused)return portrait?pausePortraitReady:pauseWideReady;
  return InputsReady(portrait,visual,selectedCapture,cameraSource,cameraVisible,wideBackground,landscapeBounds,wideCameraBounds,portraitBackground,portraitBounds,portraitCameraBounds,true);
 }
 /// <summary>
 /// A canvas is ready when at least one layer shows something. A selected capture with nonzero
 /// bounds must be available and enabled, and with requireFrames also sized; a shown camera must be
 /// sized too. A non-empty background image also counts, but the default colour fill does not.
 /// Example: no capture, no camera, empty wide image gives false.
 /// </summary>
 bool InputsReady(bool portrait,IntPtr contentSource,CaptureOption? capture,IntPtr cameraInput,bool showCamera,string wideImage,Rectangle wideContent,Rectangle wideCamera,string portraitImage,Rectangle portraitContent,Rectangle portraitCamera,bool requireFrames){
  if(portrait&&portraitView==IntPtr.Zero)return false;
  Rectangle content=portrait?portraitContent:wideContent,camera=portrait?portraitCamera:wideCamera;
  bool captureVisible=capture!=null&&content.Width>0&&content.Height>0;
  if(captureVisible&&(contentSource==IntPtr.Zero||!NativeCaptureAvailable(capture)||!ObsNative.obs_source_enabled(contentSource)||requireFrames&&(ObsNative.obs_source_get_width(contentSource)==0||ObsNative.obs_source_get_height(contentSource)==0)))return false;
  bool cameraVisible=showCamera&&cameraInput!=IntPtr.Zero&&camera.Width>0&&camera.Height>0;
  if(cameraVisible&&requireFrames&&(ObsNative.obs_source_get_width(cameraInput)==0||ObsNative.obs_source_get_height(cameraInput)==0))return false;
  return captureVisible||cameraVisible||(portrait?portraitImage:wideImage).Length>0;
 }
 /// <summary>
 /// Checks are ordered: engine state, overall readiness, lost capture, camera without frames,
 /// capture without frames, and finally a scene with nothing ready.
 /// </summary>
 public string GetCaptureStatus(){if(!initialized||disposed)return"Choose a window, display, camera, or image background for your scene.";if(CaptureReady)return paused?"Paused: break slate and silent program audio. Outputs stay connected.":"Selected scene is ready. Wide and portrait views share their sources.";if(selectedCapture!=null&&!NativeCaptureAvailable(selectedCapture))return"The selected source is unavailable, minimized, or its title changed. Its layer is hidden; select the source again to continue.";if(cameraSource!=IntPtr.Zero&&!CameraReady)return"Waiting for camera frames. Check device access, Windows camera privacy permissions, and the local preview.";if(selectedCapture!=null)return"Waiting for frames from the selected source. Keep its window restored.";return"Scene has no ready content. Select a source, enable a chosen camera, or add an image background.";}
 public AudioDeviceOption[] GetCameraDevices(){
  // The camera module is loaded the first time only, as a required module.
  RequireReady();if(!cameraLoaded){LoadModule("win-dshow",true);cameraLoaded=true;ObsNative.av_log_set_level(-8);}
  using(new NativeComScope()){
   IntPtr properties=ObsNative.obs_get_source_properties(ObsNative.U("dshow_input"));if(properties==IntPtr.Zero)throw new InvalidOperationException("Camera device support is unavailable.");
   // Only enabled list items with non-empty ids are returned; a missing device property yields an
   // empty array.
   try{IntPtr property=ObsNative.obs_properties_get(properties,ObsNative.U("video_device_id"));var options=new List<AudioDeviceOption>();if(property!=IntPtr.Zero)for(ulong index=0;index<ObsNative.obs_property_list_item_count(property).ToUInt64();index++){UIntPtr item=new(index);string id=ObsNative.S(ObsNative.obs_property_list_item_string(property,item));if(id.Length>0&&!ObsNative.obs_property_list_item_disabled(property,item))options.Add(new AudioDeviceOption{Id=id,Name=ObsNative.S(ObsNative.obs_property_list_item_name(property,item))});}return options.ToArray();}
   finally{ObsNative.obs_properties_destroy(properties);}
  }
 }
 /// <summary>
 /// Does nothing when disabling. When enabling, the id must appear in a fresh device list, so a
 /// camera is never opened by default or by substitution.
 /// </summary>
 void ValidateCamera(bool enabled,string? id){
  if(!enabled)return;
  if(string.IsNullOrEmpty(id))throw new InvalidOperationException("Choose a camera before enabling it. No default camera is opened automatically.");
  foreach(AudioDeviceOption option in GetCameraDevices())if(option.Id==id)return;
  throw new InvalidOperationException("The selected camera is unavailable. Refresh camera devices and choose one explicitly.");
 }
 IntPtr CreateCamera(string id){
  IntPtr data=ObsNative.obs_data_create();
  try{
   // The source is deactivated when not showing, which is why StageVideo raises its showing count
   // before waiting for frames.
   Str(data,"video_device_id",id);Num(data,"res_type",0);Flag(data,"active",true);Flag(data,"deactivate_when_not_showing",true);
   // An empty custom audio device together with the mute, zero volume and no mixer below keeps
   // camera audio out of the program.
   Flag(data,"use_custom_audio_device",true);Str(data,"audio_device_id","");
   IntPtr source=ObsNative.obs_source_create_private(ObsNative.U("dshow_input"),ObsNative.U("BrinoZo explicitly selected camera"),data);
   if(source==IntPtr.Zero)throw new InvalidOperationException("Camera initialization failed. The previous scene remains active.");
   ObsNative.obs_source_set_audio_mixers(source,0);ObsNative.obs_source_set_muted(source,true);ObsNative.obs_source_set_volume(source,0);return source;
  }finally{ObsNative.obs_data_release(data);ObsNative.av_log_set_level(-8);}
 }
 /// <summary>
 /// Raises the showing count so the source starts producing frames, then polls every 25 ms for up
 /// to five seconds. On timeout it undoes the increment and throws; on success the caller must call
 /// obs_source_dec_showing once the new composition is committed.
 /// </summary>
 static void StageVideo(IntPtr source,string label){
  ObsNative.obs_source_inc_showing(source);Stopwatch clock=Stopwatch.StartNew();
  while(ObsNative.obs_source_get_width(source)==0||ObsNative.obs_source_get_height(source)==0){if(clock.ElapsedMilliseconds>=5000){ObsNative.obs_source_dec_showing(source);throw new InvalidOperationException(label+" did not provide frames within five seconds. The previous scene remains active. Check access, device availability, and privacy permissions.");}Thread.Sleep(25);}
 }
 /// <summary>
 /// Reuses the live camera source when the device id is unchanged; only a newly created camera is
 /// staged and released on failure.
 /// </summary>
 public void SetCamera(bool enabled,string deviceId){
  RequireReady();ValidateCamera(enabled,deviceId);
  IntPtr source= enabled? (cameraSource!=IntPtr.Zero&&cameraDeviceId==deviceId? cameraSource:CreateCamera(deviceId)):IntPtr.Zero;
  Composition? next=null;bool stagedCamera=false;
  try{next=BuildComposition(visual,source,wideBackground,landscapeBounds,wideCameraBounds,portraitBackground,portraitBounds,portraitCameraBounds,enabled,false);
   if(source!=IntPtr.Zero&&source!=cameraSource){StageVideo(source,"The selected camera");stagedCamera=true;}}
  catch{ReleaseComposition(next);if(source!=IntPtr.Zero&&source!=cameraSource)ObsNative.obs_source_release(source);throw;}
  // Fields change only after build and staging succeeded; the staging count is dropped after
  // commit, so the camera stays active through the swap.
  IntPtr oldCamera=cameraSource;cameraSource=source;cameraDeviceId=enabled?deviceId:"";cameraVisible=enabled;CommitComposition(next!);
  if(stagedCamera)ObsNative.obs_source_dec_showing(source);
  if(oldCamera!=IntPtr.Zero&&oldCamera!=source)ObsNative.obs_source_release(oldCamera);
 }
 /// <summary>
 /// Sums use long so huge values cannot overflow. Example: on a 1920-wide canvas, X 1600 with width
 /// 320 ends at 1920 and passes, while width 321 fails.
 /// </summary>
 static void ValidatePlacement(Rectangle value,int canvasWidth,int canvasHeight){if(value.X<0||value.Y<0||value.Width<0||value.Height<0||(long)value.X+value.Width>canvasWidth||(long)value.Y+value.Height>canvasHeight)throw new ArgumentException("Source rectangles must fit inside their canvas. Zero width or height hides a layer.");}
 /// <summary>
 /// Returns "" for blank input, meaning no image. Otherwise accepts only drive-rooted local paths
 /// (root such as "C:\") with a PNG or JPEG extension and size limit, then decodes the file to
 /// check format and dimensions.
 /// </summary>
 static string ValidateBackground(string? path){
  if(string.IsNullOrWhiteSpace(path))return"";if(path!.StartsWith(@"\\",StringComparison.Ordinal)||path.IndexOf("://",StringComparison.Ordinal)>=0)throw new ArgumentException("Choose a local PNG or JPEG image.");
  if(!Path.IsPathRooted(path)||Path.GetPathRoot(path)!.Length!=3)throw new ArgumentException("Choose an absolute local image path on a drive.");string file=Path.GetFullPath(path);
  string extension=Path.GetExtension(file).ToLowerInvariant();if(extension!=".png"&&extension!=".jpg"&&extension!=".jpeg")throw new ArgumentException("Background images must be PNG or JPEG.");
  var info=new FileInfo(file);if(!info.Exists||info.Length>BackgroundAsset.MaximumBytes)throw new ArgumentException("Background image is missing or larger than 20 MiB.");
  using(var image=Image.FromFile(file)){if(image.RawFormat.Guid!=ImageFormat.Png.Guid&&image.RawFormat.Guid!=ImageFormat.Jpeg.Guid)throw new ArgumentException("The selected file must contain a PNG or JPEG image.");if(image.Width>BackgroundAsset.MaximumSide||image.Height>BackgroundAsset.MaximumSide||(long)image.Width*image.Height>BackgroundAsset.MaximumPixels)throw new ArgumentException("Background image must be at most 8192 pixels per side and 24 megapixels.");}
  return file;
 }
 /// <summary>
 /// The title may be null. Wide rectangles are checked against the engine canvas and portrait ones
 /// against 720x1280; the normalized image paths are returned for the caller.
 /// </summary>
 void ValidateLayout(string? title,string? wideImage,Rectangle wideVideo,Rectangle wideCamera,string? portraitImage,Rectangle portraitVideo,Rectangle portraitCamera,out string checkedWide,out string checkedPortrait){
  if(title!=null&&(title.Length>80||title.IndexOfAny(new[]{'\r','\n','\0'})>=0))throw new ArgumentException("Use a one-line layout name of at most 80 characters.");
  ValidatePlacement(wideVideo,width,height);ValidatePlacement(wideCamera,width,height);ValidatePlacement(portraitVideo,720,1280);ValidatePlacement(portraitCamera,720,1280);
  checkedWide=ValidateBackground(wideImage);checkedPortrait=ValidateBackground(portraitImage);
 }
 /// <summary>
 /// All validation runs before native objects are created. New sources are created, built and
 /// staged, and live outputs rechecked; fields and the composition change together under the gate.
 /// Only then are staging counts dropped and replaced sources released.
 /// </summary>
 public void SwitchScene(string? captureId,bool cursor,bool enableCamera,string? cameraId,string? title,string? wideImage,Rectangle wideVideo,Rectangle wideCamera,string? portraitImage,Rectangle portraitVideo,Rectangle portraitCamera,bool showCamera=true){
  RequireReady();ValidateLayout(title,wideImage,wideVideo,wideCamera,portraitImage,portraitVideo,portraitCamera,out string checkedWide,out string checkedPortrait);
  CaptureOption? requested=ResolveCapture(captureId);
  ValidateCamera(enableCamera,cameraId);
  // The capture is reused only for the same Id and window handle with the same cursor setting, and
  // only while enabled; otherwise a fresh source is built.
  bool reuseCapture= requested!=null&&selectedCapture!=null&&visual!=IntPtr.Zero&&ObsNative.obs_source_enabled(visual)&&requested.Id==selectedCapture.Id&&requested.Handle==selectedCapture.Handle&&captureCursor==cursor;
  IntPtr newCapture=reuseCapture?visual:IntPtr.Zero;IntPtr newCamera= enableCamera&&cameraSource!=IntPtr.Zero&&cameraDeviceId==cameraId? cameraSource:IntPtr.Zero;Composition? built=null;
  bool stagedCapture=false;bool stagedCamera=false;
  try{
   if(requested!=null&&!reuseCapture)newCapture=CreateCapture(requested,cursor);
   if(enableCamera&&newCamera==IntPtr.Zero)newCamera=CreateCamera(cameraId!);
   built=BuildComposition(newCapture,newCamera,checkedWide,wideVideo,wideCamera,checkedPortrait,portraitVideo,portraitCamera,enableCamera&&showCamera,false);
   // After frames arrive, the window is checked again, and the hooked callback must have enabled
   // the source, confirming the right window was hooked.
   if(newCapture!=IntPtr.Zero&&newCapture!=visual){StageVideo(newCapture,"The selected capture source");stagedCapture=true;if(!NativeCaptureAvailable(requested)||!ObsNative.obs_source_enabled(newCapture))throw new InvalidOperationException("The selected window changed or did not match the captured window. The previous scene remains active; refresh and select the intended source again.");}
   if(newCamera!=IntPtr.Zero&&newCamera!=cameraSource){StageVideo(newCamera,"The selected camera");stagedCamera=true;}
   // Refuses a scene that would leave an active external output without ready content.
   ValidateLiveCanvases(newCapture,requested,newCamera,enableCamera&&showCamera,checkedWide,wideVideo,wideCamera,checkedPortrait,portraitVideo,portraitCamera);}
  catch{
   // Staging counts are dropped before the new sources are released; sources shared with the live
   // scene are never released here.
   if(stagedCapture)ObsNative.obs_source_dec_showing(newCapture);if(stagedCamera)ObsNative.obs_source_dec_showing(newCamera);
   ReleaseComposition(built);if(newCapture!=IntPtr.Zero&&newCapture!=visual)ReleaseCapture(newCapture);if(newCamera!=IntPtr.Zero&&newCamera!=cameraSource)ObsNative.obs_source_release(newCamera);throw;
  }
  IntPtr oldCapture=visual,oldCamera=cameraSource;
  // Held so GuardCapture never sees a half-updated selection and composition.
  lock(compositionGate){
   visual=newCapture;cameraSource=newCamera;selectedCapture=requested;captureCursor=cursor;cameraDeviceId=enableCamera?cameraId!:"";cameraVisible=enableCamera&&showCamera;
   StoreLayout(title,checkedWide,wideVideo,wideCamera,checkedPortrait,portraitVideo,portraitCamera);
   CommitComposition(built!);
  }
  if(stagedCapture)ObsNative.obs_source_dec_showing(newCapture);if(stagedCamera)ObsNative.obs_source_dec_showing(newCamera);
  if(oldCapture!=IntPtr.Zero&&oldCapture!=newCapture)ReleaseCapture(oldCapture);
  if(oldCamera!=IntPtr.Zero&&oldCamera!=newCamera)ObsNative.obs_source_release(oldCamera);
  // Applies pause and mute flags to the new capture source, and keeps the camera muted.
  ApplyEffectiveMutes();Report("Scene switched. Existing output connections and encoders were kept.");
 }
 /// <summary>
 /// Rearranges the current sources without creating new ones; live outputs are checked before
 /// anything is built.
 /// </summary>
 public void ApplyLayout(string? title,string? wideImage,Rectangle wideVideo,Rectangle wideCamera,string? portraitImage,Rectangle portraitVideo,Rectangle portraitCamera,bool showCamera){
  RequireReady();ValidateLayout(title,wideImage,wideVideo,wideCamera,portraitImage,portraitVideo,portraitCamera,out string checkedWide,out string checkedPortrait);ValidateLiveCanvases(visual,selectedCapture,cameraSource,showCamera,checkedWide,wideVideo,wideCamera,checkedPortrait,portraitVideo,portraitCamera);
  Composition next=BuildComposition(visual,cameraSource,checkedWide,wideVideo,wideCamera,checkedPortrait,portraitVideo,portraitCamera,showCamera,false);
  lock(compositionGate){StoreLayout(title,checkedWide,wideVideo,wideCamera,checkedPortrait,portraitVideo,portraitCamera);cameraVisible=showCamera;CommitComposition(next);}
 }
 /// <summary>
 /// Stores already validated values; a null title is kept as "".
 /// </summary>
 void StoreLayout(string? title,string wideImage,Rectangle wideVideo,Rectangle wideCamera,string portraitImage,Rectangle portraitVideo,Rectangle portraitCamera){layoutTitle=title??"";wideBackground=wideImage;portraitBackground=portraitImage;landscapeBounds=wideVideo;portraitBounds=portraitVideo;wideCameraBounds=wideCamera;portraitCameraBounds=portraitCamera;}
 /// <summary>
 /// Only busy external outputs are checked; frames are required unless paused, when the slate is
 /// what actually goes out.
 /// </summary>
 void ValidateLiveCanvases(IntPtr content,CaptureOption? capture,IntPtr cameraInput,bool showCamera,string wideImage,Rectangle wideContent,Rectangle wideCamera,string portraitImage,Rectangle portraitContent,Rectangle portraitCamera){
  foreach(Output output in outputs)if(output.External&&Busy(output)&&!InputsReady(output.Portrait,content,capture,cameraInput,showCamera,wideImage,wideContent,wideCamera,portraitImage,portraitContent,portraitCamera,!paused))throw new InvalidOperationException("The scene has no ready content for an active "+(output.Portrait?"portrait":"wide")+" destination. The previous scene remains active.");
 }
 public void SetGamingLayout(string? title){SetGamingLayout(title,false);}
 /// <summary>
 /// Only a change to the portrait pipeline is refused while paused; the layout itself still
 /// reapplies.
 /// </summary>
 public void SetGamingLayout(string? title,bool portraitEnabled){
  RequireReady();
  if(paused && portraitEnabled!=(portraitView!=IntPtr.Zero))throw new InvalidOperationException("Resume before changing the portrait pipeline. Layouts can still switch while paused.");
  // The portrait pipeline is created or removed before the layout is applied
  if(portraitEnabled&&portraitView==IntPtr.Zero){portraitView=ObsNative.obs_view_create();if(portraitView==IntPtr.Zero)throw new InvalidOperationException("Cannot create portrait view.");ObsNative.VideoInfo video=new();if(!ObsNative.obs_get_video_info(ref video))throw new InvalidOperationException("Cannot read video settings.");video.base_width=video.output_width=720;video.base_height=video.output_height=1280;portraitVideo=ObsNative.obs_view_add2(portraitView,ref video);if(portraitVideo==IntPtr.Zero){ObsNative.obs_view_destroy(portraitView);portraitView=IntPtr.Zero;throw new InvalidOperationException("Cannot create portrait video pipeline.");}}
  else if(!portraitEnabled&&portraitView!=IntPtr.Zero){if(OutputsActive||RecordingActive)throw new InvalidOperationException("Stop outputs before disabling the portrait pipeline.");ReleaseEncoders();DestroyPortraitView();}
  // Rebuilds with the stored layout so the new composition gains or drops the portrait scene.
  ApplyLayout(title,wideBackground,landscapeBounds,wideCameraBounds,portraitBackground,portraitBounds,portraitCameraBounds,cameraVisible);
 }
 /// <summary>
 /// With breakSlate only backgrounds are added. The same content source is added to both scenes, so
 /// wide and portrait share one capture; the portrait scene exists only while a portrait view does.
 /// Any failure releases what was built so far.
 /// </summary>
 Composition BuildComposition(IntPtr content,IntPtr cameraInput,string wideImage,Rectangle wideVideo,Rectangle wideCamera,string portraitImage,Rectangle portraitVideo,Rectangle portraitCamera,bool showCamera,bool breakSlate){
  var next=new Composition();
  try{
   next.Wide=ObsNative.obs_scene_create_private(ObsNative.U(breakSlate?"BrinoZo break canvas":"BrinoZo wide canvas"));if(next.Wide==IntPtr.Zero)throw new InvalidOperationException("Cannot create scene.");
   AddBackground(next,next.Wide,width,height,wideImage,breakSlate);
   if(!breakSlate&&content!=IntPtr.Zero){next.WideContent=ObsNative.obs_scene_add(next.Wide,content);FitItem(next.WideContent,wideVideo);}
   if(!breakSlate&&showCamera&&cameraInput!=IntPtr.Zero)FitItem(ObsNative.obs_scene_add(next.Wide,cameraInput),wideCamera);
   if(portraitView!=IntPtr.Zero){next.Portrait=ObsNative.obs_scene_create_private(ObsNative.U(breakSlate?"BrinoZo portrait break canvas":"BrinoZo portrait canvas"));if(next.Portrait==IntPtr.Zero)throw new InvalidOperationException("Cannot create portrait scene.");AddBackground(next,next.Portrait,720,1280,portraitImage,breakSlate);if(!breakSlate&&content!=IntPtr.Zero){next.PortraitContent=ObsNative.obs_scene_add(next.Portrait,content);FitItem(next.PortraitContent,portraitVideo);}if(!breakSlate&&showCamera&&cameraInput!=IntPtr.Zero)FitItem(ObsNative.obs_scene_add(next.Portrait,cameraInput),portraitCamera);}
   return next;
  }catch{ReleaseComposition(next);throw;}
 }
 /// <summary>
 /// Without a file and outside break mode, a colour source fills the canvas. Otherwise a
 /// canvas-sized PNG is rendered into runtime-cache/layouts and loaded as an image source.
 /// </summary>
 void AddBackground(Composition owner,IntPtr target,int canvasWidth,int canvasHeight,string file,bool breakSlate){
  IntPtr source=IntPtr.Zero,data=ObsNative.obs_data_create();
  try{
   if(string.IsNullOrEmpty(file)&&!breakSlate){Num(data,"color",0xFF1E140E);Num(data,"width",canvasWidth);Num(data,"height",canvasHeight);source=ObsNative.obs_source_create_private(ObsNative.U(Latest("color_source")),ObsNative.U("BrinoZo background color"),data);}
   else{
    string staging=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"runtime-cache","layouts");Directory.CreateDirectory(staging);
    // The file is recorded with its owner before it is written, so ReleaseComposition deletes it
    // even if a later step fails.
    string resized=Path.Combine(staging,"background-"+Guid.NewGuid().ToString("N")+".png");owner.Files.Add(resized);
    using(var bitmap=new Bitmap(canvasWidth,canvasHeight,PixelFormat.Format32bppArgb))using(var graphics=Graphics.FromImage(bitmap)){
     graphics.Clear(Color.FromArgb(14,20,30));graphics.InterpolationMode=InterpolationMode.HighQualityBicubic;
     // Cover scaling. Example: a 4000x3000 photo on 1920x1080 uses max(0.48,0.36) = 0.48, giving
     // 1920x1440 drawn at y -180, so 180 px are cropped from the top and bottom.
     if(!breakSlate){using(var photo=Image.FromFile(file)){float scale=Math.Max((float)canvasWidth/photo.Width,(float)canvasHeight/photo.Height),width=photo.Width*scale,height=photo.Height*scale;graphics.DrawImage(photo,(canvasWidth-width)/2f,(canvasHeight-height)/2f,width,height);}}
     else{using(var brush=new LinearGradientBrush(new Rectangle(0,0,canvasWidth,canvasHeight),Color.FromArgb(14,27,43),Color.FromArgb(24,13,42),40f))graphics.FillRectangle(brush,0,0,canvasWidth,canvasHeight);
      // The heading is 64 px on canvases narrower than 900, such as the 720-wide portrait view,
      // and 76 px otherwise.
      using(var font=new Font("Segoe UI",canvasWidth<900?64:76,FontStyle.Bold,GraphicsUnit.Pixel))using(var detail=new Font("Segoe UI",24,FontStyle.Regular,GraphicsUnit.Pixel))using(var white=new SolidBrush(Color.White))using(var accent=new SolidBrush(Color.FromArgb(92,228,200))){
       string heading="Be right back",body="Stream paused / audio muted";var size=graphics.MeasureString(heading,font);graphics.DrawString(heading,font,white,(canvasWidth-size.Width)/2f,canvasHeight/2-60);size=graphics.MeasureString(body,detail);graphics.DrawString(body,detail,accent,(canvasWidth-size.Width)/2f,canvasHeight/2+45);}}
     bitmap.Save(resized,ImageFormat.Png);}
    Str(data,"file",resized.Replace('\\','/'));source=ObsNative.obs_source_create_private(ObsNative.U("image_source"),ObsNative.U(breakSlate?"BrinoZo break slate":"BrinoZo resized photo background"),data);
   }
  }finally{ObsNative.obs_data_release(data);}
  // The source belongs to the composition and is scaled to the whole canvas as the bottom layer.
  if(source==IntPtr.Zero)throw new InvalidOperationException("Cannot load the chosen scene background.");owner.OwnedSources.Add(source);FitItem(ObsNative.obs_scene_add(target,source),new Rectangle(0,0,canvasWidth,canvasHeight));
 }
 /// <summary>
 /// Under the gate, the new composition becomes current. When paused, the outputs stay on the slate
 /// and the pause snapshots are recomputed without requiring frames. Otherwise the new scenes are
 /// routed to output channel 0 and the portrait view. The old composition is released after the
 /// lock.
 /// </summary>
 void CommitComposition(Composition next){
  Composition? old;lock(compositionGate){old=composition;composition=next;scene=next.Wide;portraitScene=next.Portrait;visualItem=next.WideContent;portraitVisualItem=next.PortraitContent;captureWasAvailable=true;
   if(paused){pauseWideReady=InputsReady(false,visual,selectedCapture,cameraSource,cameraVisible,wideBackground,landscapeBounds,wideCameraBounds,portraitBackground,portraitBounds,portraitCameraBounds,false);pausePortraitReady=InputsReady(true,visual,selectedCapture,cameraSource,cameraVisible,wideBackground,landscapeBounds,wideCameraBounds,portraitBackground,portraitBounds,portraitCameraBounds,false);}
   if(!paused){ObsNative.obs_set_output_source(0,ObsNative.obs_scene_get_source(scene));if(portraitView!=IntPtr.Zero)ObsNative.obs_view_set_source(portraitView,0,ObsNative.obs_scene_get_source(portraitScene));}}
  ReleaseComposition(old);
 }
 /// <summary>
 /// Zeroes handles and clears lists as it goes, so releasing the same composition twice does
 /// nothing more; files that cannot be deleted are left behind without an error.
 /// </summary>
 static void ReleaseComposition(Composition? value){
  if(value==null)return;
  if(value.Wide!=IntPtr.Zero){ObsNative.obs_scene_release(value.Wide);value.Wide=IntPtr.Zero;}
  if(value.Portrait!=IntPtr.Zero){ObsNative.obs_scene_release(value.Portrait);value.Portrait=IntPtr.Zero;}
  foreach(IntPtr source in value.OwnedSources)ObsNative.obs_source_release(source);value.OwnedSources.Clear();
  foreach(string file in value.Files)try{File.Delete(file);}catch(IOException){}catch(UnauthorizedAccessException){}
  value.Files.Clear();
 }
 /// <summary>
 /// Pausing mutes desktop, microphone and capture regardless of user settings, and the camera is
 /// always muted.
 /// </summary>
 void ApplyEffectiveMutes(){
  if(desktopSource!=IntPtr.Zero)ObsNative.obs_source_set_muted(desktopSource,paused||desktopMuted);
  if(micSource!=IntPtr.Zero)ObsNative.obs_source_set_muted(micSource,paused||micMuted);
  if(visual!=IntPtr.Zero)ObsNative.obs_source_set_muted(visual,paused);
  if(cameraSource!=IntPtr.Zero)ObsNative.obs_source_set_muted(cameraSource,true);
 }
 /// <summary>
 /// Readiness is snapshotted before pausing because IsCanvasReady reports the snapshots once paused
 /// is set.
 /// </summary>
 public void SetPaused(bool value){
  RequireReady();if(paused==value)return;
  if(value){pauseWideReady=IsCanvasReady(false);pausePortraitReady=IsCanvasReady(true);}
  // The break slate is built on first pause and rebuilt when a portrait view was added after it
  // was built.
  if(value&&(pauseComposition==null||(portraitView!=IntPtr.Zero&&pauseComposition.Portrait==IntPtr.Zero))){
   var next=BuildComposition(IntPtr.Zero,IntPtr.Zero,"",Rectangle.Empty,Rectangle.Empty,"",Rectangle.Empty,Rectangle.Empty,false,true);
   ReleaseComposition(pauseComposition);pauseComposition=next;
  }
  paused=value;ApplyEffectiveMutes();
  // Pausing shows the slate and resuming shows the current composition, both on channel 0 and the
  // portrait view.
  Composition active=paused?pauseComposition!:composition!;
  ObsNative.obs_set_output_source(0,ObsNative.obs_scene_get_source(active.Wide));
  if(portraitView!=IntPtr.Zero)ObsNative.obs_view_set_source(portraitView,0,ObsNative.obs_scene_get_source(active.Portrait));
  Report(paused?"Paused: break slate and silent program audio; outputs remain connected.":"Resumed the selected scene and current audio mute settings.");
 }
 /// <summary>
 /// Removes the view from rendering and clears its source before destroying it; both handles are
 /// zeroed.
 /// </summary>
 void DestroyPortraitView(){if(portraitView!=IntPtr.Zero){ObsNative.obs_view_remove(portraitView);ObsNative.obs_view_set_source(portraitView,0,IntPtr.Zero);ObsNative.obs_view_destroy(portraitView);portraitView=portraitVideo=IntPtr.Zero;}}
 /// <summary>
 /// Device enumeration runs inside a COM scope on the calling thread.
 /// </summary>
 public AudioDeviceOption[] GetAudioDevices(bool input){RequireReady();using(new NativeComScope())return ReadAudioDevices(input);}
 /// <summary>
 /// Skips disabled and id-less items; the "default" id gets a fixed readable name.
 /// </summary>
 AudioDeviceOption[] ReadAudioDevices(bool input){
  IntPtr properties=ObsNative.obs_get_source_properties(ObsNative.U(input?"wasapi_input_capture":"wasapi_output_capture"));
  if(properties==IntPtr.Zero)throw new InvalidOperationException("Windows audio device support is unavailable in the installed OBS runtime.");
  var options=new List<AudioDeviceOption>();
  try{
   IntPtr property=ObsNative.obs_properties_get(properties,ObsNative.U("device_id"));
   if(property==IntPtr.Zero)return options.ToArray();
   ulong count=ObsNative.obs_property_list_item_count(property).ToUInt64();
   for(ulong i=0;i<count;i++){
    UIntPtr index=new(i);
    if(ObsNative.obs_property_list_item_disabled(property,index))continue;
    string id=ObsNative.S(ObsNative.obs_property_list_item_string(property,index));string name=ObsNative.S(ObsNative.obs_property_list_item_name(property,index));
    if(id.Length==0)continue;
    if(id=="default")name=input?"Windows default microphone":"Windows default playback device";
    options.Add(new AudioDeviceOption{Id=id,Name=name});
   }return options.ToArray();
  }finally{ObsNative.obs_properties_destroy(properties);}
 }
 /// <summary>
 /// Ids must match exactly, case-sensitive; an empty device list gets its own message.
 /// </summary>
 void ValidateDevice(bool input,string selectedId){
  AudioDeviceOption[] devices=GetAudioDevices(input);
  foreach(AudioDeviceOption device in devices)if(string.Equals(device.Id,selectedId,StringComparison.Ordinal))return;
  string label=input?"microphone":"playback";
  if(devices.Length==0)throw new InvalidOperationException("No active Windows "+label+" devices were found. Connect or enable the device in Windows Sound settings, then refresh devices.");
  throw new InvalidOperationException("The selected "+label+" device is unavailable. Refresh devices and select it again. No different device was substituted.");
 }
 /// <summary>
 /// The callback reads eight raw peak values from native memory, ignores NaN and infinities, keeps
 /// the highest, and clamps it to -60..0 dB. Example: -12.5 and -70 give -12.5; -70 alone gives
 /// -60; no finite peak stays at negative infinity.
 /// </summary>
 AudioMeter CreateMeter(IntPtr source){
  var meter=new AudioMeter();
  meter.Handle=ObsNative.obs_volmeter_create(2);if(meter.Handle==IntPtr.Zero)throw new InvalidOperationException("Cannot create the audio level meter.");
  meter.Callback=(parameter,magnitude,peak,inputPeak)=>{
   float current=float.NegativeInfinity;
   for(int i=0;i<8;i++){FloatBits value=new(){Bits=Marshal.ReadInt32(peak,i*4)};if(!float.IsNaN(value.Value)&&!float.IsInfinity(value.Value)&&value.Value>current)current=value.Value;}
   if(!float.IsNegativeInfinity(current))current=Math.Max(-60f,Math.Min(0f,current));
   meter.Db=current;Interlocked.Exchange(ref meter.LastFrame,Stopwatch.GetTimestamp());
  };
  // The delegate is held in meter.Callback so it stays reachable and DestroyMeter can remove it.
  ObsNative.obs_volmeter_add_callback(meter.Handle,meter.Callback,IntPtr.Zero);
  if(!ObsNative.obs_volmeter_attach_source(meter.Handle,source)){DestroyMeter(meter);throw new InvalidOperationException("Cannot attach the audio level meter.");}
  return meter;
 }
 /// <summary>
 /// Returns at once for null or already destroyed meters; otherwise it removes the callback and
 /// detaches before destroying, and resets Db and LastFrame so the meter reads as inactive.
 /// </summary>
 static void DestroyMeter(AudioMeter? meter){
  if(meter==null||meter.Handle==IntPtr.Zero)return;
  ObsNative.obs_volmeter_remove_callback(meter.Handle,meter.Callback,IntPtr.Zero);
  ObsNative.obs_volmeter_detach_source(meter.Handle);ObsNative.obs_volmeter_destroy(meter.Handle);
  meter.Handle=IntPtr.Zero;meter.Callback=null;meter.Db=float.NegativeInfinity;Interlocked.Exchange(ref meter.LastFrame,0);
 }
 /// <summary>
 /// Source creation runs inside a COM scope on the calling thread.
 /// </summary>
 IntPtr CreateAudioSource(bool input,string device,float volume,bool muted,out AudioMeter? meter){using(new NativeComScope())return CreateAudioSourceWithCom(input,device,volume,muted,out meter);}
 IntPtr CreateAudioSourceWithCom(bool input,string device,float volume,bool muted,out AudioMeter? meter){
  meter=null;IntPtr source=IntPtr.Zero,data=ObsNative.obs_data_create();
  // Device timing is on for desktop audio only.
  try{Str(data,"device_id",device);Flag(data,"use_device_timing",!input);source=ObsNative.obs_source_create_private(ObsNative.U(input?"wasapi_input_capture":"wasapi_output_capture"),ObsNative.U(input?"BrinoZo microphone":"BrinoZo desktop audio"),data);}finally{ObsNative.obs_data_release(data);}
  if(source==IntPtr.Zero)throw new InvalidOperationException("Cannot create "+(input?"microphone":"desktop audio")+" capture. Check Windows Sound settings and microphone privacy permissions.");
  // Newly created sources follow the current pause state and the limiter setting; on failure the
  // meter and source are both released.
  try{ObsNative.obs_source_set_volume(source,volume);ObsNative.obs_source_set_muted(source,paused||muted);
   if(input&&microphoneLimiterEnabled)AddMicrophoneLimiter(source);
   meter=CreateMeter(source);
   return source;}
  catch{DestroyMeter(meter);ObsNative.obs_source_release(source);throw;}
 }
 /// <summary>
 /// Channel 1 is desktop and 2 microphone. The old meter goes first, then the channel is switched,
 /// then the old source is released; IntPtr.Zero clears the channel.
 /// </summary>
 static void ReplaceAudioSource(ref IntPtr current,ref AudioMeter? currentMeter,IntPtr replacement,AudioMeter? replacementMeter,uint channel){
  DestroyMeter(currentMeter);ObsNative.obs_set_output_source(channel,replacement);if(current!=IntPtr.Zero)ObsNative.obs_source_release(current);current=replacement;currentMeter=replacementMeter;
 }
 public void SetAudio(bool desktop,bool mic){SetAudio(desktop,mic,"default","default");}
 /// <summary>
 /// Empty ids mean "default". Both devices are validated before anything is created, and a channel
 /// is rebuilt only when turned on or off or pointed at another device. Example: desktop on with
 /// the same id leaves its source untouched. If creation fails, only the new sources are released
 /// and the old ones stay live.
 /// </summary>
 public void SetAudio(bool desktop,bool mic,string desktopId,string micId){
  RequireReady();desktopId=string.IsNullOrEmpty(desktopId)?"default":desktopId;micId=string.IsNullOrEmpty(micId)?"default":micId;
  if(desktop)ValidateDevice(false,desktopId);if(mic)ValidateDevice(true,micId);
  bool desktopChanged=desktop?desktopSource==IntPtr.Zero||desktopDeviceId!=desktopId:desktopSource!=IntPtr.Zero;
  bool micChanged=mic?micSource==IntPtr.Zero||micDeviceId!=micId:micSource!=IntPtr.Zero;
  IntPtr nextDesktop=IntPtr.Zero,nextMic=IntPtr.Zero;AudioMeter? nextDesktopMeter=null,nextMicMeter=null;
  try{if(desktopChanged)if(desktop)nextDesktop=CreateAudioSource(false,desktopId,desktopVolume,desktopMuted,out nextDesktopMeter);
   if(micChanged)if(mic)nextMic=CreateAudioSource(true,micId,micVolume,micMuted,out nextMicMeter);}
  catch{DestroyMeter(nextDesktopMeter);DestroyMeter(nextMicMeter);if(nextDesktop!=IntPtr.Zero)ObsNative.obs_source_release(nextDesktop);if(nextMic!=IntPtr.Zero)ObsNative.obs_source_release(nextMic);throw;}
  if(desktopChanged)ReplaceAudioSource(ref desktopSource,ref desktopMeter,nextDesktop,nextDesktopMeter,1);
  if(micChanged)ReplaceAudioSource(ref micSource,ref micMeter,nextMic,nextMicMeter,2);
  // Device ids are cleared for channels that are off, so turning one back on always counts as a
  // change.
  desktopDeviceId=desktop?desktopId:null;micDeviceId=mic?micId:null;
  Report("Audio capture selected: desktop "+(desktop?"on":"off")+", microphone "+(mic?"on":"off")+". Check the meters to confirm incoming audio.");
 }
 public void SetAudioMix(float desktopLevel,float micLevel,bool muteDesktop,bool muteMic){
  // Both levels must be finite and in 0..1 before any field changes.
  RequireReady();if(float.IsNaN(desktopLevel)||float.IsInfinity(desktopLevel)||desktopLevel<0||desktopLevel>1||float.IsNaN(micLevel)||float.IsInfinity(micLevel)||micLevel<0||micLevel>1)throw new ArgumentOutOfRangeException("volume","Audio volume must be between 0 and 1.");
  desktopVolume=desktopLevel;micVolume=micLevel;desktopMuted=muteDesktop;micMuted=muteMic;
  if(desktopSource!=IntPtr.Zero)ObsNative.obs_source_set_volume(desktopSource,desktopVolume);
  if(micSource!=IntPtr.Zero)ObsNative.obs_source_set_volume(micSource,micVolume);
  ApplyEffectiveMutes();
 }
 /// <summary>
 /// Keeps the current volumes and changes only the mute flags.
 /// </summary>
 public void SetMuted(bool desktop,bool mic)=>SetAudioMix(desktopVolume,micVolume,desktop,mic);

 /// <summary>
 /// Adds a limiter named MicLimiterName at -1 dB threshold with 60 ms release; if one is already
 /// attached, it only drops the lookup reference. The attached filter is looked up again to confirm
 /// it, and the local filter reference is released in every case.
 /// </summary>
 static void AddMicrophoneLimiter(IntPtr source){
  IntPtr existing=ObsNative.obs_source_get_filter_by_name(source,ObsNative.U(MicLimiterName));
  if(existing!=IntPtr.Zero){ObsNative.obs_source_release(existing);return;}
  IntPtr data=ObsNative.obs_data_create(),filter=IntPtr.Zero;
  try{
   ObsNative.obs_data_set_double(data,ObsNative.U("threshold"),-1);Num(data,"release_time",60);
   filter=ObsNative.obs_source_create_private(ObsNative.U("limiter_filter"),ObsNative.U(MicLimiterName),data);
   if(filter==IntPtr.Zero)throw new InvalidOperationException("The optional microphone limiter is unavailable.");
   ObsNative.obs_source_filter_add(source,filter);
   IntPtr attached=ObsNative.obs_source_get_filter_by_name(source,ObsNative.U(MicLimiterName));
   if(attached==IntPtr.Zero)throw new InvalidOperationException("The optional microphone limiter could not attach.");
   ObsNative.obs_source_release(attached);
  }finally{
   if(filter!=IntPtr.Zero)ObsNative.obs_source_release(filter);
   ObsNative.obs_data_release(data);
  }
 }
 /// <summary>
 /// The filters module is loaded only when first enabled. The flag also applies to microphone
 /// sources created later; disabling removes the named filter from the current microphone only.
 /// </summary>
 public void SetMicrophoneLimiter(bool enabled){
  RequireReady();if(enabled==microphoneLimiterEnabled)return;
  if(enabled){if(!filtersLoaded){LoadModule("obs-filters",true);filtersLoaded=true;}if(micSource!=IntPtr.Zero)AddMicrophoneLimiter(micSource);}
  else if(micSource!=IntPtr.Zero){IntPtr filter=ObsNative.obs_source_get_filter_by_name(micSource,ObsNative.U(MicLimiterName));if(filter!=IntPtr.Zero){ObsNative.obs_source_filter_remove(micSource,filter);ObsNative.obs_source_release(filter);}}
  microphoneLimiterEnabled=enabled;Report("Microphone limiter "+(enabled?"enabled at -1 dB":"disabled")+".");
 }
 /// <summary>
 /// A meter is fresh when its last callback is under two seconds old. Example: with a 10 MHz
 /// Stopwatch, a timestamp 15,000,000 ticks old (1.5 s) counts, and 25,000,000 does not.
 /// </summary>
 static bool MeterFresh(AudioMeter? meter,long now)=>meter!=null&&meter.Handle!=IntPtr.Zero&&Interlocked.Read(ref meter.LastFrame) is{} last&&last!=0&&now>=last&&now-last<Stopwatch.Frequency*2;
 /// <summary>
 /// Db values are filled only for channels that are active and not muted, counting pause as muted.
 /// </summary>
 public AudioLevels GetAudioLevels(){
  var levels=new AudioLevels();
  if(!initialized||disposed)return levels;
  levels.DesktopEnabled=desktopSource!=IntPtr.Zero;levels.MicEnabled=micSource!=IntPtr.Zero;
  levels.DesktopMuted=paused||desktopMuted;levels.MicMuted=paused||micMuted;
  long now=Stopwatch.GetTimestamp();
  levels.DesktopActive=levels.DesktopEnabled&&MeterFresh(desktopMeter,now);
  levels.MicActive=levels.MicEnabled&&MeterFresh(micMeter,now);
  if(levels.DesktopActive&&!levels.DesktopMuted)levels.DesktopDb=desktopMeter!.Db;
  if(levels.MicActive&&!levels.MicMuted)levels.MicDb=micMeter!.Db;
  return levels;
 }
 public string GetAudioStatus()
  {AudioLevels levels=GetAudioLevels();return AudioChannelStatus("Desktop",levels.DesktopEnabled,levels.DesktopActive,levels.DesktopMuted,desktopVolume,levels.DesktopDb)+"\r\n"+AudioChannelStatus("Microphone",levels.MicEnabled,levels.MicActive,levels.MicMuted,micVolume,levels.MicDb);}
 /// <summary>
 /// Checks run in order: off, muted, zero volume, no recent frames, then silence. Because
 /// CreateMeter clamps at -60, a value of -60 or below means the meter is at its floor.
 /// </summary>
 static string AudioChannelStatus(string name,bool enabled,bool active,bool muted,float volume,float db){
  if(!enabled)return name+": off.";
  if(muted)return name+": muted.";
  if(volume==0)return name+": volume is zero.";
  if(!active)return name+": no recent audio frames. Play sound or speak; check device connection, Windows Sound and microphone privacy permissions if the meter stays flat.";
  if(float.IsNegativeInfinity(db)|| db<= -60)return name+": receiving audio frames, currently silent or very quiet.";
  return name+": audio detected.";
 }

 /// <summary>
 /// Exceptions from the action are swallowed inside the native callback. The delegate is stored on
 /// the output before connecting, so it stays reachable.
 /// </summary>
 void AttachSignal(Output output,string signal,Action<IntPtr> action){
  var callback=new ObsNative.SignalCallback((parameter,data)=>{try{action(data);}catch{}});
  output.Callbacks[signal]=callback;
  ObsNative.signal_handler_connect(ObsNative.obs_output_get_signal_handler(output.Handle),ObsNative.U(signal),callback,IntPtr.Zero);
 }
 void AttachStatus(Output output){
  // The start signal clears Pending and Ended; reconnects set Pending again so Busy stays true
  // while retrying.
  AttachSignal(output,"start",_=>{output.Pending=false;output.Ended=false;output.State="Sending";Report(output.Label+": sending media.");});
  AttachSignal(output,"reconnect",_=>{output.State="Reconnecting";output.Pending=true;Report(output.Label+": reconnecting.");});
  AttachSignal(output,"reconnect_success",_=>{output.State="Sending";output.Pending=false;Report(output.Label+": connection restored.");});
  // Reads the native stop code into a long, marks the output ended and maps the code to a readable
  // state.
  AttachSignal(output,"stop",data=>{ObsNative.calldata_get_data(data,ObsNative.U("code"),out long code,new UIntPtr(8));output.Pending=false;output.Ended=true;output.State=StopReason(code);Report(output.Label+": "+output.State+".");});
 }
 /// <summary>
 /// Unknown codes keep their number, such as "Output error -4".
 /// </summary>
 static string StopReason(long code)=>code switch{0=>"Stopped",-1=>"Invalid output path",-2=>"Connection failed",-3=>"Stream rejected (check key and account access)",-5=>"Disconnected",-6=>"Unsupported output",-7=>"Disk full",-8=>"Encoder failed",_=>"Output error "+code};
 public void StartVirtualCamera()=>throw new NotSupportedException("Virtual camera output is not supported. Direct publishing to TikTok requires its authorized server and stream key.");
 /// <summary>
 /// Stops and releases the virtual camera output only if one exists.
 /// </summary>
 public void StopVirtualCamera(){if(virtualCamera!=null){StopOutput(virtualCamera);ReleaseOutput(virtualCamera);virtualCamera=null;}}

 /// <summary>
 /// The wide video and AAC encoders are shared by every stream and the recording. Once created,
 /// another id or bitrate is refused until all users stop. The x264 module is loaded when that
 /// encoder is chosen, and AAC failure releases the video encoder too.
 /// </summary>
 void EnsureEncoders(string encoderId,int bitrate){
  if(bitrate<500||bitrate>20000)throw new ArgumentException("Choose a video bitrate between 500 and 20000 Kbps.");
  if(videoEncoder!=IntPtr.Zero){if(activeEncoder!=encoderId||activeBitrate!=bitrate)throw new InvalidOperationException("Stop recording and all streams before changing encoder or bitrate.");return;}
  if(encoderId=="obs_x264")LoadModule("obs-x264",true);if(Array.IndexOf(encoderIds,encoderId)<0)throw new InvalidOperationException("Selected H.264 encoder is unavailable on this PC.");
  videoEncoder=CreateVideoEncoder(encoderId,bitrate,ObsNative.obs_get_video(),"BrinoZo shared wide H264");
  IntPtr data=ObsNative.obs_data_create();
  try{Num(data,"bitrate",160);audioEncoder=ObsNative.obs_audio_encoder_create(ObsNative.U("ffmpeg_aac"),ObsNative.U("BrinoZo shared AAC"),data,UIntPtr.Zero,IntPtr.Zero);}
  finally{ObsNative.obs_data_release(data);}
  if(audioEncoder==IntPtr.Zero){ReleaseEncoders();throw new InvalidOperationException("AAC audio encoder is unavailable in the installed OBS build.");}
  ObsNative.obs_encoder_set_audio(audioEncoder,ObsNative.obs_get_audio());activeEncoder=encoderId;activeBitrate=bitrate;
 }
 /// <summary>
 /// Starts from the encoder's defaults when available, then sets CBR, a two-second keyframe
 /// interval, two B-frames and high profile, plus NVENC- or x264-specific options.
 /// </summary>
 IntPtr CreateVideoEncoder(string encoderId,int bitrate,IntPtr video,string name){
  if(bitrate<500||bitrate>20000)throw new ArgumentException("Choose a video bitrate between 500 and 20000 Kbps.");
  IntPtr encoder=IntPtr.Zero,data=ObsNative.obs_encoder_defaults(ObsNative.U(encoderId));
  if(data==IntPtr.Zero)data=ObsNative.obs_data_create();
  try{Str(data,"rate_control","CBR");Num(data,"bitrate",bitrate);Num(data,"keyint_sec",2);Num(data,"bf",2);Str(data,"profile","high");if(encoderId.IndexOf("nvenc",StringComparison.OrdinalIgnoreCase)>=0){Str(data,"preset2","p3");Str(data,"multipass","disabled");Str(data,"tune","hq");Flag(data,"lookahead",false);Flag(data,"psycho_aq",false);}if(encoderId=="obs_x264")Str(data,"preset","veryfast");encoder=ObsNative.obs_video_encoder_create(ObsNative.U(encoderId),ObsNative.U(name),data,IntPtr.Zero);}
  finally{ObsNative.obs_data_release(data);}
  if(encoder==IntPtr.Zero)throw new InvalidOperationException("Cannot create the selected encoder. No software fallback was started.");ObsNative.obs_encoder_set_video(encoder,video);return encoder;
 }
 /// <summary>
 /// Requires the portrait pipeline; an existing portrait encoder is reused only with the same
 /// bitrate and the same encoder id as the wide one.
 /// </summary>
 void EnsurePortraitEncoder(string encoderId,int bitrate){
  if(portraitVideo==IntPtr.Zero)throw new InvalidOperationException("Prepare the portrait canvas before starting a portrait output.");
  if(portraitEncoder!=IntPtr.Zero){if(portraitBitrate!=bitrate||activeEncoder!=encoderId)throw new InvalidOperationException("Stop outputs before changing the portrait encoder bitrate.");return;}
  portraitEncoder=CreateVideoEncoder(encoderId,bitrate,portraitVideo,"BrinoZo portrait H264");portraitBitrate=bitrate;
 }
 /// <summary>
 /// Portrait outputs take the portrait video encoder, and all outputs share the audio encoder on
 /// track 0.
 /// </summary>
 void ConnectEncoders(Output output){ObsNative.obs_output_set_video_encoder(output.Handle,output.Portrait?portraitEncoder:videoEncoder);ObsNative.obs_output_set_audio_encoder(output.Handle,audioEncoder,UIntPtr.Zero);}
 public void StartOutputs(IList<Destination> destinations,string encoderId,int bitrateKbps){StartOutputs(destinations,encoderId,bitrateKbps,bitrateKbps);}
 /// <summary>
 /// Validates every enabled destination before any native work. Each output is added to outputs
 /// before its native objects exist, so the catch can stop and release partial ones. Any start
 /// failure stops all of them.
 /// </summary>
 public void StartOutputs(IList<Destination> destinations,string encoderId,int bitrateKbps,int portraitBitrateKbps){
  RequireReady();
  if(OutputsActive)throw new InvalidOperationException("Stop current streams before starting again.");
  var enabled=new List<Destination>();bool needsPortrait=false;bool needsExternalCanvas=false;
  foreach(var item in destinations)if(item.Enabled){
   // Needs a non-empty key and an absolute rtmp or rtmps URL with a host.
   if(string.IsNullOrWhiteSpace(item.Key)||!Uri.TryCreate(item.Server,UriKind.Absolute,out Uri? server)||(server.Scheme!="rtmp"&&server.Scheme!="rtmps")||string.IsNullOrEmpty(server.Host))throw new ArgumentException("Every enabled destination needs an RTMP/RTMPS server URL and stream key.");
   enabled.Add(item);needsPortrait|=item.Portrait;needsExternalCanvas|=!server.IsLoopback;
  }
  if(enabled.Count==0)throw new ArgumentException("Enable at least one streaming destination.");if(enabled.Count>4)throw new ArgumentException("This lightweight build supports at most four destinations.");
  // Once any destination is not loopback, every enabled destination's canvas must be ready, not
  // just the external ones.
  if(needsExternalCanvas)foreach(var item in enabled)if(!IsCanvasReady(item.Portrait))throw new InvalidOperationException("Publishing is blocked until the "+(item.Portrait?"portrait":"wide")+" canvas has ready content. "+GetCaptureStatus());
  if(needsPortrait&&portraitVideo==IntPtr.Zero)throw new InvalidOperationException("Prepare the portrait canvas before starting a portrait destination.");
  // Clears idle outputs left from a previous run before the shared encoders are checked or
  // created.
  StopOutputs();EnsureEncoders(encoderId,bitrateKbps);
  try{if(needsPortrait)EnsurePortraitEncoder(encoderId,portraitBitrateKbps);
  int no=0;
  foreach(var item in enabled){
   // Names from a short fixed list are kept as labels; any other name becomes "Destination N" with
   // its 1-based position.
   no++;var output=new Output{Label=item.Name=="YouTube"||item.Name=="Kick"||item.Name=="TikTok"||item.Name=="Twitch"?item.Name:"Destination "+no,Portrait=item.Portrait,External=!new Uri(item.Server).IsLoopback};outputs.Add(output);
   IntPtr data=ObsNative.obs_data_create();
   try{Str(data,"server",item.Server);Str(data,"key",item.Key);Flag(data,"use_auth",false);output.Service=ObsNative.obs_service_create_private(ObsNative.U("rtmp_custom"),ObsNative.U("BrinoZo destination "+no),data);}
   finally{ObsNative.obs_data_release(data);}
   if(output.Service==IntPtr.Zero)throw new InvalidOperationException("Cannot create RTMP service.");
   output.Handle=ObsNative.obs_output_create(ObsNative.U("rtmp_output"),ObsNative.U("BrinoZo output "+no),IntPtr.Zero,IntPtr.Zero);
   if(output.Handle==IntPtr.Zero)throw new InvalidOperationException("RTMP output module is unavailable.");
   // Reconnect settings allow three retries two seconds apart.
   AttachStatus(output);ConnectEncoders(output);ObsNative.obs_output_set_service(output.Handle,output.Service);ObsNative.obs_output_set_reconnect_settings(output.Handle,3,2);
  }
  foreach(var output in outputs){output.Pending=true;output.Ended=false;output.State="Connecting";if(!ObsNative.obs_output_start(output.Handle)){output.Pending=false;output.Ended=true;output.State="Start failed";throw new InvalidOperationException(output.Label+" could not start. Check the selected hardware encoder, GPU resources, server, and stream key. No encoder fallback was started.");}}
  Report("Connecting "+outputs.Count+" destinations with "+(needsPortrait?"two video encoders (shared wide + portrait)":"one shared wide video encoder")+" and shared AAC. Platform delivery still requires each platform dashboard.");
  }catch{StopOutputs();throw;}
 }
 /// <summary>
 /// All outputs are told to stop before any is released; encoders stay alive while a recording
 /// still uses them.
 /// </summary>
 public void StopOutputs(){foreach(var output in outputs)StopOutput(output);foreach(var output in outputs)ReleaseOutput(output);outputs.Clear();if(recording==null)ReleaseEncoders();}

 public void StartTestRecording(string path,string encoderId,int bitrateKbps){StartTestRecording(path,encoderId,bitrateKbps,false);}
 /// <summary>
 /// Accepts only a new .flv file in an existing folder. The recording shares the wide encoders, and
 /// in portrait mode its own bitrate must match any existing portrait encoder.
 /// </summary>
 public void StartTestRecording(string path,string encoderId,int bitrateKbps,bool portrait){
  RequireReady();
  if(RecordingActive)throw new InvalidOperationException("Recording is already active.");
  if(!string.Equals(Path.GetExtension(path),".flv",StringComparison.OrdinalIgnoreCase))throw new ArgumentException("Local test recordings use .flv files.");
  string checkedPath=Path.GetFullPath(path);if(File.Exists(checkedPath))throw new IOException("Choose a new recording filename; existing recordings are never overwritten.");
  if(!Directory.Exists(Path.GetDirectoryName(checkedPath)))throw new DirectoryNotFoundException("Recording folder does not exist.");
  StopTestRecording();EnsureEncoders(encoderId,bitrateKbps);if(portrait)EnsurePortraitEncoder(encoderId,bitrateKbps);recording=new Output{Label="Local recording",Portrait=portrait};
  IntPtr data=ObsNative.obs_data_create();
  try{Str(data,"path",checkedPath);recording.Handle=ObsNative.obs_output_create(ObsNative.U("flv_output"),ObsNative.U("BrinoZo local recording"),data,IntPtr.Zero);}
  finally{ObsNative.obs_data_release(data);}
  // On failure the encoders are freed only when no stream still needs them.
  if(recording.Handle==IntPtr.Zero){recording=null;if(outputs.Count==0)ReleaseEncoders();throw new InvalidOperationException("Local FLV output is unavailable.");}
  AttachStatus(recording);ConnectEncoders(recording);recording.Pending=true;recording.State="Starting";
  // The recording starts pending and, if native start fails, is stopped and released at once.
  if(!ObsNative.obs_output_start(recording.Handle)){recording.Pending=false;StopTestRecording();throw new InvalidOperationException("The selected encoder could not start local recording. Check hardware support and available GPU memory. No software fallback was started.");}
 }
 /// <summary>
 /// Encoders are released only when no stream output remains.
 /// </summary>
 public void StopTestRecording(){if(recording!=null){StopOutput(recording);ReleaseOutput(recording);recording=null;}if(outputs.Count==0)ReleaseEncoders();}
 /// <summary>
 /// Asks for a normal stop, polls every 25 ms for up to 2.5 s, then force-stops an output still
 /// busy; Pending is cleared in every case.
 /// </summary>
 void StopOutput(Output output){
  if(output.Handle==IntPtr.Zero)return;
  if(Busy(output)){output.State="Stopping";ObsNative.obs_output_stop(output.Handle);var clock=Stopwatch.StartNew();while(Busy(output)&&clock.ElapsedMilliseconds<2500)Thread.Sleep(25);if(Busy(output))ObsNative.obs_output_force_stop(output.Handle);}
  output.Pending=false;
 }
 /// <summary>
 /// Signals are disconnected before the output is released, then the service is released.
 /// </summary>
 void ReleaseOutput(Output output){
  if(output.Handle!=IntPtr.Zero){IntPtr signals=ObsNative.obs_output_get_signal_handler(output.Handle);foreach(var item in output.Callbacks)ObsNative.signal_handler_disconnect(signals,ObsNative.U(item.Key),item.Value,IntPtr.Zero);ObsNative.obs_output_release(output.Handle);output.Handle=IntPtr.Zero;output.Callbacks.Clear();}
  if(output.Service!=IntPtr.Zero){ObsNative.obs_service_release(output.Service);output.Service=IntPtr.Zero;}
 }
 /// <summary>
 /// Releases all three encoders and resets the stored encoder id and bitrates.
 /// </summary>
 void ReleaseEncoders(){if(videoEncoder!=IntPtr.Zero)ObsNative.obs_encoder_release(videoEncoder);if(portraitEncoder!=IntPtr.Zero)ObsNative.obs_encoder_release(portraitEncoder);if(audioEncoder!=IntPtr.Zero)ObsNative.obs_encoder_release(audioEncoder);videoEncoder=IntPtr.Zero;portraitEncoder=IntPtr.Zero;portraitBitrate=0;audioEncoder=IntPtr.Zero;activeEncoder=null!;activeBitrate=0;}

 public string GetStats(){
  if(!initialized||disposed)return"Engine stopped";
  var text=new StringBuilder();
  // Frame time arrives in nanoseconds and is shown in milliseconds; lag is lagged frames over
  // total frames.
  text.AppendFormat(CultureInfo.InvariantCulture,"{0:F1} FPS | render {1:F2} ms | render lag {2}/{3}",ObsNative.obs_get_active_fps(),ObsNative.obs_get_average_frame_time_ns()/1_000_000.0,ObsNative.obs_get_lagged_frames(),ObsNative.obs_get_total_frames());
  // Bytes are divided by 1,048,576 to show MB; invariant culture keeps "." as the decimal point.
  foreach(var output in outputs)text.AppendFormat(CultureInfo.InvariantCulture,"\r\n{0}: {1} | {2:F1} MB sent | {3} network-dropped frames | {4}x{5}",output.Label,output.State,ObsNative.obs_output_get_total_bytes(output.Handle)/1_048_576.0,ObsNative.obs_output_get_frames_dropped(output.Handle),ObsNative.obs_output_get_width(output.Handle),ObsNative.obs_output_get_height(output.Handle));
  if(virtualCamera!=null)text.Append("\r\nVirtual camera: "+virtualCamera.State+" (video only)");
  if(recording!=null)text.AppendFormat("\r\nLocal recording: {0} | {1} frames",recording.State,ObsNative.obs_output_get_total_frames(recording.Handle));return text.ToString();
 }
 /// <summary>
 /// Marks the engine disposed first, so repeat calls return. State 2 blocks new engines until the
 /// worker finishes. Teardown runs on a background thread and is awaited six seconds; if it runs
 /// longer, a report is raised and the worker continues.
 /// </summary>
 public void Dispose() {
  if(disposed)return;disposed=true;if(!initialized)return;
  Interlocked.Exchange(ref processState,2);
  var worker=new Thread(()=>{try{StopOutputs();StopTestRecording();StopVirtualCamera();
   if(captureGuard!=null){ObsNative.obs_remove_tick_callback(captureGuard,IntPtr.Zero);captureGuard=null;}
   // Clears channel 0 (video) and channels 1 and 2 (desktop and microphone) so nothing is routed
   // to outputs while sources are released.
   for(uint channel=0;channel<3;channel++)ObsNative.obs_set_output_source(channel,IntPtr.Zero);
   DestroyPortraitView();
   ReleaseComposition(composition);composition=null;ReleaseComposition(pauseComposition);pauseComposition=null;scene=portraitScene=visualItem=portraitVisualItem=IntPtr.Zero;
   if(visual!=IntPtr.Zero){ReleaseCapture(visual);visual=IntPtr.Zero;}if(cameraSource!=IntPtr.Zero){ObsNative.obs_source_release(cameraSource);cameraSource=IntPtr.Zero;}
   DestroyMeter(desktopMeter);desktopMeter=null;DestroyMeter(micMeter);micMeter=null;
   if(desktopSource!=IntPtr.Zero){ObsNative.obs_source_release(desktopSource);desktopSource=IntPtr.Zero;}
   if(micSource!=IntPtr.Zero){ObsNative.obs_source_release(micSource);micSource=IntPtr.Zero;}
   // The runtime is shut down last, and only then is the process-wide flag reset so another engine
   // may initialize.
   ObsNative.obs_shutdown();initialized=false;Interlocked.Exchange(ref processState,0);
  }catch{}});worker.IsBackground=true;worker.Name="BrinoZo native cleanup";worker.Start();if(!worker.Join(6000))Report("Native cleanup exceeded six seconds; close BrinoZo to finish releasing process resources.");
 }
}
