/*
 * Keeps the streaming profile on disk as a fixed ASCII header followed by a DPAPI blob, protected
 * for the current Windows user with extra entropy, whose plaintext is the JSON form of
 * StreamProfile. Loading checks the size and the header, decrypts, deserializes, upgrades a
 * version 1 profile with Migrate, then runs Validate; any failure becomes one
 * InvalidOperationException. Saving validates first, writes a uniquely named temporary file beside
 * the target, and only then replaces or moves it onto the target. Byte buffers holding plaintext
 * or ciphertext are zeroed in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace BrinoZo
{
    public static class ProfileStore
    {
        public static string FilePath
        {
            // Keep publishing credentials outside the roaming profile so
            // they are not synchronised to other hosts.
            get
            {
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(local, "BrinoZo", "profile.dat");
            }
        }

        // Additional local entropy binds DPAPI to this application format.
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BrinoZo.StreamProfile.v1");
        /// <summary>
        /// A 9-byte header is written before the ciphertext and stripped before decryption; a file
        /// without it is rejected before DPAPI is called.
        /// </summary>
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("BRINOZO1\n");
        /// <summary>
        /// This only tests that the file is present; a file that exists but cannot be read still
        /// makes Load throw.
        /// </summary>
        public static bool Exists { get { return File.Exists(FilePath); } }
        public static StreamProfile Load() { return LoadFrom(FilePath); }
        public static void Save(StreamProfile profile) { SaveTo(profile, FilePath); }

        internal static StreamProfile LoadFrom(string path)
        {
            // A missing file yields a fresh StreamProfile that is neither migrated nor validated,
            // rather than an error.
            if (!File.Exists(path)) return new StreamProfile();
            byte[] encrypted = null, protectedData = null, plain = null;
            try
            {
                FileInfo info = new FileInfo(path);
                // Files over 1 MiB are rejected before their contents are read into memory.
                if (info.Length > 1024 * 1024) throw new InvalidDataException();
                encrypted = File.ReadAllBytes(path);
                // Using <= means a file that holds only the header, with no ciphertext, is also
                // rejected.
                if (encrypted.Length <= Magic.Length) throw new InvalidDataException();
                for (int i = 0; i < Magic.Length; i++) if (encrypted[i] != Magic[i]) throw new InvalidDataException();
                protectedData = new byte[encrypted.Length - Magic.Length];
                Buffer.BlockCopy(encrypted, Magic.Length, protectedData, 0, protectedData.Length);
                // CurrentUser scope means only the same Windows account, with the same entropy,
                // can decrypt the data; any other account throws and ends up at the generic
                // message below.
                plain = ProtectedData.Unprotect(protectedData, Entropy, DataProtectionScope.CurrentUser);
                // This limit matches the 1 MiB file cap, so any profile SaveTo accepts can be
                // deserialized here.
                JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 };
                StreamProfile loaded = serializer.Deserialize<StreamProfile>(Encoding.UTF8.GetString(plain));
                // Migrate must run first, because Validate rejects every version other than 2.
                Migrate(loaded); Validate(loaded);
                return loaded;
            }
            catch
            {
                // Every failure, including a corrupt header, a decryption error, bad JSON or a
                // validation error, collapses into this one message, and the cause is not kept.
                throw new InvalidOperationException("The saved streaming profile could not be read for this Windows account. Open setup and save the settings again; automatic streaming is blocked.");
            }
            finally { Clear(encrypted); Clear(protectedData); Clear(plain); }
        }

        internal static void SaveTo(StreamProfile profile, string path)
        {
            // This runs outside the try, so an invalid profile surfaces as Validate's own
            // InvalidDataException rather than the wrapped save error.
            Validate(profile);
            byte[] plain = null, encrypted = null;
            // A GUID suffix gives each save its own temporary name beside the target, so the final
            // move stays on the same volume.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                plain = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(profile));
                // Both the plaintext and the ciphertext, together with the 9-byte header, must fit
                // within the same 1 MiB that LoadFrom allows.
                if (plain.Length > 1024 * 1024 - Magic.Length)
                    throw new InvalidDataException("The profile is too large.");
                encrypted = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
                if (encrypted.Length + Magic.Length > 1024 * 1024)
                    throw new InvalidDataException("The encrypted profile is too large.");
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                // CreateNew fails if the temporary name already exists, and FileShare.None keeps
                // other handles out while it is written.
                using (FileStream output = new FileStream(temporary, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None))
                {
                    output.Write(Magic, 0, Magic.Length);
                    output.Write(encrypted, 0, encrypted.Length);
                    // Flush(true) pushes the data to disk before the file is swapped onto the
                    // target.
                    output.Flush(true);
                }
                // File.Replace needs an existing target and is given no backup file, so the first
                // save uses Move instead.
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            }
            catch
            {
                throw new InvalidOperationException("The encrypted streaming profile could not be saved. No plaintext credential file was written.");
            }
            finally
            {
                Clear(plain); Clear(encrypted);
                // After a successful Replace or Move the temporary file no longer exists; it is
                // deleted only after a failure, and errors during that cleanup are ignored.
                if (File.Exists(temporary))
                {
                    try { File.Delete(temporary); } catch { }
                }
            }
        }

        /// <summary>
        /// Throws InvalidDataException with the first rule broken. Example: 1280x720 at 60 fps
        /// passes, while 1281x720 fails the even-dimension check and 25 fps fails the rate check.
        /// </summary>
        public static void Validate(StreamProfile profile)
        {
            if (profile == null || profile.Version != 2) throw new InvalidDataException("Unsupported profile version.");
            if (profile.Width < 320 || profile.Width > 3840 || profile.Height < 180 || profile.Height > 3840
                || profile.Width % 2 != 0 || profile.Height % 2 != 0 || (profile.Fps != 30 && profile.Fps != 60))
                throw new InvalidDataException("Invalid video settings.");
            // Both bitrates must lie in 500 to 20000 inclusive.
            if (profile.Bitrate < 500 || profile.Bitrate > 20000 || profile.PortraitBitrate < 500 || profile.PortraitBitrate > 20000)
                throw new InvalidDataException("Invalid video bitrate.");
            if (!ValidLevel(profile.MicrophoneVolume) || !ValidLevel(profile.DesktopVolume))
                throw new InvalidDataException("Invalid audio levels.");
            // Exactly four entries are required, and the name check below allows only four
            // distinct names with no repeats, so each platform appears exactly once.
            if (profile.Destinations == null || profile.Destinations.Count != 4) throw new InvalidDataException("The profile must contain the four platform settings.");
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var d in profile.Destinations)
            {
                if (d == null || (d.Name != "YouTube" && d.Name != "TikTok" && d.Name != "Twitch" && d.Name != "Kick") || !names.Add(d.Name))
                    throw new InvalidDataException("Invalid platform list.");
                if ((d.Key ?? "").Length > 8192 || (d.Server ?? "").Length > 8192) throw new InvalidDataException("Publishing details are too long.");
                // Portrait must be true for the TikTok entry and false for the other three.
                if (d.Portrait != (d.Name == "TikTok")) throw new InvalidDataException("TikTok uses portrait; the other platforms use widescreen.");
            }
            // A whitespace-only name counts as empty. The name may have at most 32 characters and
            // must not contain CR, LF or NUL.
            if (string.IsNullOrWhiteSpace(profile.ObsPath) || string.IsNullOrWhiteSpace(profile.DisplayName)
                || profile.DisplayName.Length > 32 || profile.DisplayName.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0)
                throw new InvalidDataException("Choose a display name of 1 to 32 characters on one line and the installed OBS engine path.");
            if (profile.Scenes == null || profile.Scenes.Count < 1 || profile.Scenes.Count > 32)
                throw new InvalidDataException("Save between one and 32 scenes.");
            var sceneIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var scene in profile.Scenes)
            {
                // A scene ID must be non-empty and unique, compared ordinally.
                if (scene == null || string.IsNullOrEmpty(scene.Id) || !sceneIds.Add(scene.Id))
                    throw new InvalidDataException("Scene IDs must be unique.");
                // Passing false skips opening background files, and only the first error collected
                // for a scene is reported.
                var errors = scene.Validate(false);
                if (errors.Count > 0) throw new InvalidDataException(errors[0]);
            }
            // A null ID is treated as "", which can never match because the scene IDs checked
            // above are non-empty.
            if (!sceneIds.Contains(profile.DefaultSceneId ?? "") || !sceneIds.Contains(profile.StartSceneId ?? ""))
                throw new InvalidDataException("Choose a saved default and startup scene.");
            // Hotkeys are checked last, after all scene rules have passed.
            HotkeyManager.Validate(profile.Hotkeys);
        }
        /// <summary>
        /// Only version 1 is changed. It gets a single "Main" scene whose landscape canvas takes
        /// the profile's width and height, uses that scene for both default and startup, gets
        /// default hotkeys with hotkeys turned off, and becomes version 2. Any other version is
        /// left as it is for Validate to accept or reject.
        /// </summary>
        internal static void Migrate(StreamProfile profile)
        {
            if (profile == null || profile.Version != 1) return;
            var scene = new SceneDefinition {
                Name = "Main", CaptureId = "", CaptureName = "", CameraEnabled = false, CameraId = "", CameraName = ""
            };
            scene.Wide.Width = profile.Width;
            scene.Wide.Height = profile.Height;
            profile.Scenes = new List<SceneDefinition> { scene };
            profile.DefaultSceneId = profile.StartSceneId = scene.Id;
            profile.Hotkeys = HotkeyBinding.Defaults();
            profile.HotkeysEnabled = false;
            profile.Version = 2;
        }
        private static bool ValidLevel(float value)
        {
            // Accepts finite values from 0 to 1 inclusive.
            return !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0f && value <= 1f;
        }
        private static void Clear(byte[] bytes)
        {
            if (bytes != null) Array.Clear(bytes, 0, bytes.Length);
        }
    }
}
