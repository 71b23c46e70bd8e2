/*
 * Exercises ProfileStore's profile file: SaveTo writes the ASCII header "BRINOZO1\n" ahead of the
 * protected data, and LoadFrom accepts that header followed by a current-user DPAPI blob made with
 * the fixed entropy string WriteEncrypted uses. After decrypting, LoadFrom runs Migrate and then
 * Validate. Each test gets its own temporary folder, and Dispose deletes it afterwards.
 * WriteEncrypted builds files by hand in the same format, so tests can hand LoadFrom content that
 * SaveTo would never write. The tests pin the exception types: failures while loading surface as
 * InvalidOperationException, while Validate and SaveTo throw InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace BrinoZo.Tests
{
    public sealed class ProfileStoreTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so no two test instances share a
        /// folder. The folder is not created here, so a test that writes nothing finds no file.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "BrinoZo.Tests." + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Every test uses the same file name inside its own folder.
        /// </summary>
        private string FilePath { get { return Path.Combine(folder, "profile.dat"); } }

        public void Dispose()
        {
            // xUnit builds and disposes one instance per test, so this runs after every test. The
            // existence check covers tests that never create the folder, and the recursive delete
            // also removes any leftover files.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        /// <summary>
        /// Starts from a default profile, which Validate accepts, and applies exactly one change.
        /// Each rule is therefore tested alone, and the message must match word for word.
        /// </summary>
        private static void Rejects(string message, Action<StreamProfile> change)
        {
            var profile = new StreamProfile();
            change(profile);
            var error = Assert.Throws<InvalidDataException>(() => ProfileStore.Validate(profile));
            Assert.Equal(message, error.Message);
        }

        private void WriteEncrypted(string json)
        {
            // The folder is only created on demand, so WriteEncrypted must create it before
            // writing.
            Directory.CreateDirectory(folder);
            // Uses the same entropy and CurrentUser scope that LoadFrom expects. With any other
            // entropy, decryption would fail before validation could run.
            byte[] blob = ProtectedData.Protect(Encoding.UTF8.GetBytes(json),
                Encoding.UTF8.GetBytes("BrinoZo.StreamProfile.v1"), DataProtectionScope.CurrentUser);
            // The header is 9 ASCII bytes, the same 9 bytes checked after SaveTo.
            File.WriteAllBytes(FilePath, Encoding.ASCII.GetBytes("BRINOZO1\n").Concat(blob).ToArray());
        }

        [Fact]
        public void EncryptedRoundTripKeepsEverythingAndHidesTheKey()
        {
            // Non-default values across the video, audio and hotkey settings, so a field dropped
            // during serialization shows up after loading.
            var profile = new StreamProfile { DisplayName = "Brino", Fps = 60, Bitrate = 6000, DesktopVolume = 0.25f, HotkeysEnabled = true };
            // Index 1 is the TikTok destination, as the lookup by name below confirms. Its key is
            // the text searched for in the raw bytes.
            profile.Destinations[1].Key = "tiktok-secret-key-123";
            profile.Destinations[1].Server = "rtmp://push.example/live";
            profile.Destinations[1].Enabled = true;
            var second = new SceneDefinition { Name = "Second", CameraEnabled = true, CaptureId = "cap" };
            second.Wide.Camera.X = 0.5f;
            profile.Scenes.Add(second);
            // StartSceneId points at the new scene while DefaultSceneId stays on Main, so both
            // references are checked independently.
            profile.StartSceneId = second.Id;
            // Index 2 is the PauseResume action, matching the lookup after loading.
            profile.Hotkeys[2].Chord = "Ctrl+Alt+P";

            ProfileStore.SaveTo(profile, FilePath);
            byte[] raw = File.ReadAllBytes(FilePath);
            // Reads exactly the first 9 bytes as ASCII.
            Assert.Equal("BRINOZO1\n", Encoding.ASCII.GetString(raw, 0, 9));
            // The key is searched for under both UTF-8 and UTF-16 decodings, so it must not appear
            // in plain text in either encoding.
            Assert.DoesNotContain("tiktok-secret-key-123", Encoding.UTF8.GetString(raw));
            Assert.DoesNotContain("tiktok-secret-key-123", Encoding.Unicode.GetString(raw));
            // Only the profile file remains: no temporary or extra file is left behind.
            Assert.Single(Directory.GetFiles(folder));

            var loaded = ProfileStore.LoadFrom(FilePath);
            Assert.Equal("Brino", loaded.DisplayName);
            Assert.Equal(60, loaded.Fps);
            Assert.Equal(6000, loaded.Bitrate);
            Assert.Equal(0.25f, loaded.DesktopVolume);
            Assert.True(loaded.HotkeysEnabled);
            var tiktok = loaded.Destinations.Single(d => d.Name == "TikTok");
            Assert.Equal("tiktok-secret-key-123", tiktok.Key);
            Assert.Equal("rtmp://push.example/live", tiktok.Server);
            // Portrait was never set, so it comes back true from TikTok's default.
            Assert.True(tiktok.Enabled && tiktok.Portrait);
            // A default profile already holds the "Main" scene, so the added scene comes second.
            Assert.Equal(new[] { "Main", "Second" }, loaded.Scenes.Select(s => s.Name));
            Assert.Equal(second.Id, loaded.StartSceneId);
            Assert.Equal(profile.DefaultSceneId, loaded.DefaultSceneId);
            Assert.True(loaded.Scenes[1].CameraEnabled);
            Assert.Equal("cap", loaded.Scenes[1].CaptureId);
            Assert.Equal(0.5f, loaded.Scenes[1].Wide.Camera.X);
            Assert.Equal("Ctrl+Alt+P", loaded.Hotkeys.Single(h => h.Action == "PauseResume").Chord);

            // A second save replaces the first through the temporary file.
            loaded.DisplayName = "Again";
            ProfileStore.SaveTo(loaded, FilePath);
            // The second save must replace the contents of the first file.
            Assert.Equal("Again", ProfileStore.LoadFrom(FilePath).DisplayName);
            Assert.Single(Directory.GetFiles(folder));
        }

        [Fact]
        public void TamperedOrForeignFilesAreRefused()
        {
            ProfileStore.SaveTo(new StreamProfile(), FilePath);
            byte[] raw = File.ReadAllBytes(FilePath);
            // Flips the lowest bit of the middle byte. The header is only 9 bytes, so this byte
            // lies inside the encrypted blob and decryption must fail.
            raw[raw.Length / 2] ^= 0x01;
            File.WriteAllBytes(FilePath, raw);
            Assert.Throws<InvalidOperationException>(() => ProfileStore.LoadFrom(FilePath));

            ProfileStore.SaveTo(new StreamProfile(), FilePath);
            raw = File.ReadAllBytes(FilePath);
            // Changes only the header's first byte; the blob after it is intact.
            raw[0] = (byte)'X';
            File.WriteAllBytes(FilePath, raw);
            Assert.Throws<InvalidOperationException>(() => ProfileStore.LoadFrom(FilePath));

            // Plain JSON of a valid profile is still refused, so a file without the header and
            // encryption never loads.
            File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(new StreamProfile()));
            Assert.Throws<InvalidOperationException>(() => ProfileStore.LoadFrom(FilePath));

            // A correct header with nothing after it.
            File.WriteAllBytes(FilePath, Encoding.ASCII.GetBytes("BRINOZO1\n"));
            Assert.Throws<InvalidOperationException>(() => ProfileStore.LoadFrom(FilePath));
        }

        [Fact]
        public void DecryptableButInvalidProfileIsRefused()
        {
            var profile = new StreamProfile();
            // 25 fps is rejected by Validate. The file decrypts, so refusing it proves LoadFrom
            // validates after decrypting and reports the failure as InvalidOperationException.
            profile.Fps = 25;
            WriteEncrypted(new JavaScriptSerializer().Serialize(profile));
            Assert.Throws<InvalidOperationException>(() => ProfileStore.LoadFrom(FilePath));
        }

        [Fact]
        public void MissingFileGivesDefaultProfile()
        {
            // With no file at all, LoadFrom returns a version 2 default profile that passes
            // Validate.
            var profile = ProfileStore.LoadFrom(FilePath);
            Assert.Equal(2, profile.Version);
            ProfileStore.Validate(profile);
        }

        [Fact]
        public void SaveToRefusesInvalidProfileAndWritesNothing()
        {
            // Bitrate 1 lies below the 499 that Validate already rejects.
            var profile = new StreamProfile { Bitrate = 1 };
            Assert.Throws<InvalidDataException>(() => ProfileStore.SaveTo(profile, FilePath));
            // Passes whether or not the folder exists, as long as it holds no file. This shows
            // SaveTo validates before writing anything.
            Assert.False(Directory.Exists(folder) && Directory.GetFiles(folder).Length > 0);
        }

        [Fact]
        public void ValidateAcceptsDefaultsAndLimits()
        {
            ProfileStore.Validate(new StreamProfile());
            // Accepted boundary values: width 3840, height 180, 60 fps, bitrate 20000, portrait
            // bitrate 500, volumes 0 and 1, and a 32-character name. The rejections below sit just
            // past several of these.
            ProfileStore.Validate(new StreamProfile { Width = 3840, Height = 180, Fps = 60, Bitrate = 20000, PortraitBitrate = 500, MicrophoneVolume = 0, DesktopVolume = 1, DisplayName = new string('a', 32) });
        }

        [Fact]
        public void ValidateRejectsEachBrokenRule()
        {
            Rejects("Unsupported profile version.", p => p.Version = 1);
            Rejects("Invalid video settings.", p => p.Width = 1281);
            Rejects("Invalid video bitrate.", p => p.Bitrate = 499);
            Rejects("Invalid audio levels.", p => p.MicrophoneVolume = float.NaN);
            // Removing one destination leaves three of the required four.
            Rejects("The profile must contain the four platform settings.", p => p.Destinations.RemoveAt(3));
            // Renaming the fourth entry to an unknown platform, or to the name of another entry,
            // gives the same message. The names must form the expected set.
            Rejects("Invalid platform list.", p => p.Destinations[3].Name = "Facebook");
            Rejects("Invalid platform list.", p => p.Destinations[3].Name = "Twitch");
            // 8193 characters, one past 8192.
            Rejects("Publishing details are too long.", p => p.Destinations[0].Key = new string('k', 8193));
            Rejects("TikTok uses portrait; the other platforms use widescreen.", p => p.Destinations[1].Portrait = false);
            // The message also names the engine path, so this rule covers more than the display
            // name.
            Rejects("Choose a display name of 1 to 32 characters on one line and the installed OBS engine path.", p => p.DisplayName = new string('a', 33));
            Rejects("Save between one and 32 scenes.", p => p.Scenes.Clear());
            // Adds default scenes until there are 33.
            Rejects("Save between one and 32 scenes.", p => { while (p.Scenes.Count < 33) p.Scenes.Add(new SceneDefinition()); });
            // Reuses the first scene's Id.
            Rejects("Scene IDs must be unique.", p => p.Scenes.Add(new SceneDefinition { Id = p.Scenes[0].Id }));
            Rejects("Use a scene name of 1 to 64 characters on one line.", p => p.Scenes[0].Name = "");
            Rejects("Choose a saved default and startup scene.", p => p.DefaultSceneId = "missing");
            // The two chords differ only in letter case, so chords are compared without regard to
            // case.
            Rejects("Two actions use the same hotkey.", p => { p.Hotkeys[0].Chord = "Ctrl+M"; p.Hotkeys[1].Chord = "ctrl+m"; });
        }

        [Fact]
        public void MigrateUpgradesVersionOneOnly()
        {
            // A version 1 profile with the collections and scene references null, as older data
            // would carry them.
            var profile = new StreamProfile { Version = 1, Width = 1920, Height = 1080, HotkeysEnabled = true, Scenes = null, Hotkeys = null, DefaultSceneId = null, StartSceneId = null };
            ProfileStore.Migrate(profile);
            Assert.Equal(2, profile.Version);
            var scene = Assert.Single(profile.Scenes);
            Assert.Equal("Main", scene.Name);
            // The profile-wide 1920x1080 becomes the Main scene's widescreen canvas.
            Assert.Equal(1920, scene.Wide.Width);
            Assert.Equal(1080, scene.Wide.Height);
            Assert.Equal(scene.Id, profile.DefaultSceneId);
            Assert.Equal(scene.Id, profile.StartSceneId);
            // Hotkeys are switched off after migration even though the old profile had them on,
            // and every chord comes back empty.
            Assert.False(profile.HotkeysEnabled);
            // One hotkey per entry in HotkeyManager.Actions, in that order.
            Assert.Equal(HotkeyManager.Actions, profile.Hotkeys.Select(h => h.Action));
            Assert.All(profile.Hotkeys, h => Assert.Equal("", h.Chord));
            ProfileStore.Validate(profile);

            // A version 2 profile must serialize the same before and after Migrate, so Migrate
            // leaves current profiles untouched.
            var current = new StreamProfile { HotkeysEnabled = true };
            string before = new JavaScriptSerializer().Serialize(current);
            ProfileStore.Migrate(current);
            Assert.Equal(before, new JavaScriptSerializer().Serialize(current));
        }

        [Fact]
        public void VersionOneFileLoadsMigrated()
        {
            var old = new StreamProfile { Version = 1, Width = 1920, Height = 1080, Scenes = null, Hotkeys = null, DefaultSceneId = null, StartSceneId = null };
            old.Destinations[0].Key = "yt-key";
            // Written directly because Validate rejects version 1, so SaveTo could not produce
            // this file.
            WriteEncrypted(new JavaScriptSerializer().Serialize(old));

            // LoadFrom must migrate before validating; otherwise the version check would refuse
            // the file.
            var loaded = ProfileStore.LoadFrom(FilePath);
            Assert.Equal(2, loaded.Version);
            Assert.Equal("yt-key", loaded.Destinations[0].Key);
            var scene = Assert.Single(loaded.Scenes);
            Assert.Equal(1920, scene.Wide.Width);
            Assert.Equal(scene.Id, loaded.StartSceneId);
            Assert.False(loaded.HotkeysEnabled);
        }
    }
}
