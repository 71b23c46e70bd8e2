/*
 * Defines the persisted stream settings and each saved output destination, with constructors that
 * fill in starting values. A new StreamProfile starts with one scene, which serves as both the
 * default and the start scene. It also gets the default hotkey list, with hotkeys turned off, and
 * four preset destinations, of which only the first is enabled.
 */
using System.Collections.Generic;
namespace BrinoZo {
    public sealed class SavedDestination {
        public string Name { get; set; } public string Server { get; set; } public string Key { get; set; }
        /// <summary>
        /// Server and Key start as empty strings rather than null; Name is left null unless set.
        /// </summary>
        public bool Enabled { get; set; } public bool Portrait { get; set; } public SavedDestination() { Enabled = true; Server = Key = ""; }
    }
    public sealed class StreamProfile {
        public int Version { get; set; } public string DisplayName { get; set; } public string ObsPath { get; set; }
        public int Width { get; set; } public int Height { get; set; } public int Fps { get; set; }
        public int Bitrate { get; set; } public int PortraitBitrate { get; set; } public string EncoderId { get; set; }
        public string MicrophoneId { get; set; } public string DesktopId { get; set; }
        public bool MicrophoneEnabled { get; set; } public bool DesktopEnabled { get; set; }
        public bool MicrophoneMuted { get; set; } public bool DesktopMuted { get; set; }
        public bool MicLimiter { get; set; } public float MicrophoneVolume { get; set; } public float DesktopVolume { get; set; }
        public bool YouTubeAutoStartConfirmed { get; set; } public bool KickMetadataConfirmed { get; set; }
        public List<SavedDestination> Destinations { get; set; }
        public List<SceneDefinition> Scenes { get; set; }
        public string DefaultSceneId { get; set; }
        public string StartSceneId { get; set; }
        public bool HotkeysEnabled { get; set; }
        public List<HotkeyBinding> Hotkeys { get; set; }
        public StreamProfile() {
            // A new profile starts at 1280x720 and 30 fps, with separate bitrates for the
            // landscape and portrait outputs.
            Version = 2; DisplayName="YOUR CHANNEL"; ObsPath=Engine.DefaultObsPath; Width=1280; Height=720; Fps=30; Bitrate=4500;
            PortraitBitrate=3500; EncoderId="jim_nvenc"; MicrophoneId=DesktopId="default"; MicrophoneEnabled=DesktopEnabled=MicLimiter=true;
            MicrophoneVolume=1; DesktopVolume=.65f;
            Scenes=new List<SceneDefinition> { new SceneDefinition { Name="Main" } };
            // Both scene references point at the single starting scene's Id, so they are valid
            // from the start.
            DefaultSceneId=StartSceneId=Scenes[0].Id; Hotkeys=HotkeyBinding.Defaults(); HotkeysEnabled=false;
            // Presets without a server address keep the empty default; one preset is marked
            // portrait.
            Destinations=new List<SavedDestination>{
                new SavedDestination{Name="YouTube",Server="rtmps://a.rtmps.youtube.com:443/live2"},
                new SavedDestination{Name="TikTok",Portrait=true,Enabled=false},
                new SavedDestination{Name="Twitch",Server="rtmps://ingest.global-contribute.live-video.net/app",Enabled=false},
                new SavedDestination{Name="Kick",Enabled=false}
            };
        }
    }
}
