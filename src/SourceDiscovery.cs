/*
 * Plain field holders for capture sources, a window lookup, audio devices and audio meter
 * readings. Their only logic is ToString, which returns Name so the objects can be listed directly
 * in controls; the handles and process IDs are internal.
 */
using System;

namespace BrinoZo
{
    public sealed class CaptureOption
    {
        public bool Available;
        internal IntPtr Handle;
        internal uint ProcessId;

        public override string ToString() { return Name; }
        public string Id = "";
        public string Name = "";
        public string Kind = "";
        public string Status = "";
        internal string Title = "", WindowClass = "", Executable = "", Monitor = "";
    }

    public sealed class FortniteWindowInfo
    {
        public bool Available;
        internal IntPtr Handle;
        internal uint ProcessId;
        public string Title = "";
        public string Status = "";
        internal string WindowClass = "";
    }

    public sealed class AudioDeviceOption
    {
        public string Id;
        public string Name;
        public override string ToString() { return Name ?? ""; }
    }

    public sealed class AudioLevels
    {
        public bool DesktopEnabled, MicEnabled, DesktopMuted, MicMuted, DesktopActive, MicActive;
        /// <summary>
        /// Both readings start at negative infinity until they are set.
        /// </summary>
        public float DesktopDb = float.NegativeInfinity;
        public float MicDb = float.NegativeInfinity;
    }
}
