using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace BrinoZo
{
internal sealed class EncoderOption
{
  internal string Id; internal bool Available = true;
  public override string ToString()
  {
    // Unknown ids are shown as the raw id.
    string n=Id=="obs_x264"?"x264 (CPU, higher load)":Id=="jim_nvenc"?"NVIDIA NVENC (GPU)":Id=="ffmpeg_nvenc"?"NVIDIA NVENC via FFmpeg (GPU)":Id;
    return n+(Available?"":" (unavailable)");
  }
}

internal sealed class LevelMeter:Control
{
  private bool running;private float level=float.NegativeInfinity;
  internal LevelMeter(){Height=12;DoubleBuffered=true;SetStyle(ControlStyles.ResizeRedraw,true);}
  internal void UpdateLevel(float db,bool active){level=db;running=active;Invalidate();}
  protected override void OnPaint(PaintEventArgs e)
  {
    // Maps -60 dB to 0 dB onto 0 to 1, so -15 dB gives 0.75 and lights 30 of 40 segments. A
    // stopped meter, NaN or infinity shows empty.
    base.OnPaint(e);float frac=running&&!float.IsNaN(level)&&!float.IsInfinity(level)?Math.Max(0f,Math.Min(1f,(level+60f)/60f)):0f;
    for(int i=0;i<40;i++)
    {
      // Fixed bands: segments 0-31 green, 32-37 amber, 38-39 red.
      Color c=i<32?Color.FromArgb(96,216,162):i<38?Color.FromArgb(244,195,88):Color.FromArgb(246,113,112);
      // A segment lights only when its upper edge is within the level, so segment 0 needs at least
      // 0.025.
      if((i+1)/40f>frac)c=Color.FromArgb(48,57,71);
      // Leaves a 2-pixel gap between segments but never draws narrower than 1 pixel.
      using(var b=new SolidBrush(c))e.Graphics.FillRectangle(b,i*Width/40f,0,Math.Max(1f,Width/40f-2f),Height);
    }
  }
}

internal sealed class MixerStrip
{
  internal CheckBox Enabled,Muted;internal ComboBox Device;internal TrackBar Volume;internal Label Level,Percent;
  internal LevelMeter Meter;
}

internal sealed class PlatformFields
{
  internal string Name;
  internal CheckBox Enabled;internal TextBox Server,Key;internal Label Hint;internal CheckBox ReadyAck;
}

internal sealed class AudioSelection
{
  internal string DesktopId,MicId;
  internal bool DesktopEnabled,MicEnabled,DesktopMuted,MicMuted,Limiter;
  internal float DesktopVolume,MicVolume;
}

/// <summary>Persisted hotkey configuration item.</summary>
public sealed class HotkeyBinding
{
  public string Action{get;set;}
  public string Chord{get;set;}
  /// <summary>Creates the blank operator-configured hotkey set.</summary>
  public static List<HotkeyBinding> Defaults()
  {
    var bindings=new List<HotkeyBinding>();
    // A blank chord means the action is unbound; Parse returns key 0 and Apply skips it.
    foreach(string action in HotkeyManager.Actions)bindings.Add(new HotkeyBinding{Action=action,Chord=""});
    return bindings;
  }
}

/// <summary>Owns Windows hotkey registrations and maps WM_HOTKEY ids back to actions.</summary>
public sealed class HotkeyManager:IDisposable
{
  /// <summary>Canonical Win32 callback shape for RegisterHotKey.</summary>
  public delegate bool RegisterCallback(IntPtr window,int id,uint modifiers,uint key);
  /// <summary>Canonical Win32 callback shape for UnregisterHotKey.</summary>
  public delegate bool UnregisterCallback(IntPtr window,int id);
  [DllImport("user32.dll",SetLastError=true)] private static extern bool RegisterHotKey(IntPtr window,int id,uint modifiers,uint key);
  [DllImport("user32.dll",SetLastError=true)] private static extern bool UnregisterHotKey(IntPtr window,int id);
  /// <summary>Closed set of supported BrinoZo actions.</summary>
  public static readonly string[] Actions={"MicMute","DesktopMute","PauseResume","NextScene","PreviousScene"};
  private readonly Dictionary<int,string> registered=new Dictionary<int,string>();private readonly RegisterCallback register;private readonly UnregisterCallback unregister;private IntPtr window;
  /// <summary>Number of currently registered global hotkeys.</summary>
  public int RegisteredCount{get{return registered.Count;}}
  /// <summary>Creates a disposed-safe manager backed by canonical Win32 hotkey APIs.</summary>
  public HotkeyManager():this(RegisterHotKey,UnregisterHotKey){}
  internal HotkeyManager(RegisterCallback register,UnregisterCallback unregister){this.register=register;this.unregister=unregister;}
  /// <summary>Parses and validates one chord. Modifiers are Ctrl, Alt, Shift and/or Win; Ctrl, Alt or Win is required.</summary>
  public static void Parse(string chord,out uint modifiers,out uint key)
  {
    // Null or blank yields key 0, meaning unbound, not an error.
    modifiers=0;key=0;if(string.IsNullOrWhiteSpace(chord))return;
    foreach(string raw in chord.Split('+'))
    {
      string part=raw.Trim();uint modifier=0;
      if(part.Equals("Ctrl",StringComparison.OrdinalIgnoreCase)||part.Equals("Control",StringComparison.OrdinalIgnoreCase))modifier=0x0002;
      else if(part.Equals("Alt",StringComparison.OrdinalIgnoreCase))modifier=0x0001;
      else if(part.Equals("Shift",StringComparison.OrdinalIgnoreCase))modifier=0x0004;
      else if(part.Equals("Win",StringComparison.OrdinalIgnoreCase))modifier=0x0008;
      if(modifier!=0){if((modifiers&modifier)!=0)throw new InvalidDataException("Repeated hotkey modifier.");modifiers|=modifier;continue;}
      // Bare digits are handled here because Enum.TryParse accepts numeric strings, so "5" would
      // become Keys value 5 rather than the 5 key. '0'-'9' map to 48-57, the same as D0-D9.
      if(key==0&&part.Length==1&&part[0]>='0'&&part[0]<='9'){key=part[0];continue;}
      Keys parsed;
      // Rejects a second key and empty parts such as "Ctrl++M".
      if(key!=0||part.Length==0||!Enum.TryParse(part,true,out parsed))throw new InvalidDataException("Use a chord such as Ctrl+Alt+M or leave it blank.");
      if(!((parsed>=Keys.A&&parsed<=Keys.Z)||(parsed>=Keys.D0&&parsed<=Keys.D9)||(parsed>=Keys.F1&&parsed<=Keys.F23)))throw new InvalidDataException("Hotkey keys must be A-Z, 0-9 or F1-F23 (D0-D9 aliases also work).");
      key=(uint)parsed;
    }
    // Shift alone is not enough.
    if(key==0||(modifiers&(0x0002|0x0001|0x0008))==0)throw new InvalidDataException("Hotkeys need Ctrl, Alt or Win plus a letter, digit or function key.");
  }
  /// <summary>Validates one configuration slot per known action and rejects duplicate chords.</summary>
  public static void Validate(IList<HotkeyBinding> bindings)
  {
    // With the uniqueness check below, this forces each action to appear exactly once.
    if(bindings==null||bindings.Count!=Actions.Length)throw new InvalidDataException("The hotkey action list is incomplete.");
    // Chord key packs modifiers above the key: Ctrl+M is (2<<32)|77.
    var actions=new HashSet<string>(StringComparer.Ordinal);var chords=new HashSet<ulong>();uint modifiers,key;
    foreach(HotkeyBinding binding in bindings)
    {
      // A null chord counts as blank.
      if(binding==null||Array.IndexOf(Actions,binding.Action)<0||!actions.Add(binding.Action)||(binding.Chord??"").Length>64)throw new InvalidDataException("Invalid or duplicate hotkey action.");
      Parse(binding.Chord,out modifiers,out key);
      // RegisterHotKey permits one process registration per chord, even for
      // different actions.
      if(key!=0&&!chords.Add((((ulong)modifiers)<<32)|key))throw new InvalidDataException("Two actions use the same hotkey.");
    }
  }
  /// <summary>Registers the supplied complete config, rolling back on conflicts.</summary>
  public string Apply(IntPtr handle,IList<HotkeyBinding> bindings,bool enabled,bool allowRegistration)
  {
    // Validation runs before Dispose, so a rejected config leaves the current registrations in
    // place.
    Validate(bindings);Dispose();if(!enabled)return "Global hotkeys off.";
    // Diagnostic/replay contexts represent a valid operator choice but must not
    // execute global mute/transition actions just because a chord was saved.
    if(!allowRegistration)return "Hotkeys disabled in diagnostics.";
    // Everything was already unregistered, so nothing stays active until a later Apply with a real
    // handle.
    if(handle==IntPtr.Zero)return "Hotkeys pending window creation.";
    window=handle;
    foreach(HotkeyBinding binding in bindings)
    {
      uint modifiers,key;Parse(binding.Chord,out modifiers,out key);if(key==0)continue;
      // Ids are 0x4C00 plus the action's index, so NextScene is 0x4C03. Resolve maps ids back
      // through the registered dictionary.
      int id=0x4C00+Array.IndexOf(Actions,binding.Action);
      // 0x4000 is MOD_NOREPEAT, which stops a held chord from firing repeatedly.
      if(!register(window,id,modifiers|0x4000,key))
      {
        // Rolls back the chords registered so far, so a conflict leaves no hotkeys active.
        Dispose();return "Hotkey unavailable: "+binding.Chord+". All hotkeys remain off; choose another combination.";
      }
      registered.Add(id,binding.Action);
    }
    return registered.Count==0?"No hotkeys configured. Enter chords, then Apply hotkeys.":registered.Count+" global hotkeys enabled.";
  }
  /// <summary>Returns the action bound to a WM_HOTKEY id, if any.</summary>
  public string Resolve(int id){string action;return registered.TryGetValue(id,out action)?action:null;}
  /// <summary>Unregisters the active hotkeys; safe to call more than once.</summary>
  public void Dispose()
  {
    // Uses the stored window, which must stay set while any id is registered.
    foreach(int id in registered.Keys)unregister(window,id);
    registered.Clear();window=IntPtr.Zero;
  }
}

/// <summary>Public wrapper around the optional visual scene designer.</summary>
public static class LayoutEditor
{
  /// <summary>Shows the visual scene designer and returns the edited clone or null on cancel.</summary>
  public static SceneDefinition ShowDialog(IWin32Window owner,SceneDefinition scene)
  {
    if(scene==null)throw new ArgumentNullException("scene");
    using(var form=new LayoutEditorForm(scene))return form.ShowDialog(owner)==DialogResult.OK?form.EditedScene:null;
  }
}
}
