/*
 * Checks HotkeyManager through delegates that log each register and unregister call as text and
 * refuse any key listed in busyKeys, so every test can compare the exact call sequence. Parse
 * turns a chord into modifier bits and a key code, and Validate checks a whole binding list. Apply
 * registers each non-empty chord under id 0x4C00 plus its list position and returns a status line.
 * It registers either every chord or none, rolling back on a refusal, and Resolve maps an id back
 * to its action only while that id is registered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace BrinoZo.Tests
{
    public class HotkeyManagerTests
    {
        /// <summary>
        /// Every delegate call asserts this handle, so a release issued during an Apply with
        /// IntPtr.Zero must still use the handle the keys were registered with.
        /// </summary>
        private readonly IntPtr window = new IntPtr(0x1234);
        private readonly List<string> calls = new List<string>();
        /// <summary>
        /// Key codes that the register delegate reports as taken; adding 80 makes Ctrl+P fail.
        /// </summary>
        private readonly HashSet<uint> busyKeys = new HashSet<uint>();

        private HotkeyManager CreateManager()
        {
            return new HotkeyManager(
                (w, id, modifiers, key) =>
                {
                    Assert.Equal(window, w);
                    calls.Add(string.Format("reg {0:X} {1:X} {2}", id, modifiers, key));
                    return !busyKeys.Contains(key);
                },
                (w, id) =>
                {
                    Assert.Equal(window, w);
                    calls.Add(string.Format("unreg {0:X}", id));
                    return true;
                });
        }

        /// <summary>
        /// Starts from HotkeyBinding.Defaults, one entry per action in id order, and sets chords
        /// only on the first entries; the rest keep the default chords, which are empty, as the
        /// unconfigured Apply below shows.
        /// </summary>
        private static List<HotkeyBinding> Bindings(params string[] chords)
        {
            var bindings = HotkeyBinding.Defaults();
            for (int i = 0; i < chords.Length; i++) bindings[i].Chord = chords[i];
            return bindings;
        }

        private static void AssertParse(string chord, uint modifiers, uint key)
        {
            uint m, k;
            HotkeyManager.Parse(chord, out m, out k);
            Assert.Equal(modifiers, m);
            Assert.Equal(key, k);
        }

        [Fact]
        public void ParseReadsModifiersAndKeys()
        {
            // Modifier bits combine as Alt 0x01, Ctrl 0x02, Shift 0x04 and Win 0x08, so all four
            // give 0x0F; names ignore case and surrounding spaces, and control is accepted for
            // Ctrl.
            AssertParse("Ctrl+Alt+Shift+Win+M", 0x0F, 77);
            AssertParse(" control + m ", 0x02, 77);
            AssertParse("Alt+5", 0x01, 53);
            AssertParse("Alt+D5", 0x01, 53);
            AssertParse("Win+F23", 0x08, 134);
            // A blank chord is not an error: it parses to zero modifiers and zero key, meaning no
            // binding.
            AssertParse("   ", 0, 0);
        }

        [Fact]
        public void ParseRejectsBadChords()
        {
            uint m, k;
            // Each fails a different rule: a repeated modifier, two keys, an empty segment, Shift
            // as the only modifier, no key, a function key past F23, and an unknown name.
            foreach (string chord in new[] { "Ctrl+Ctrl+M", "Ctrl+M+N", "Ctrl++M", "Shift+M", "Ctrl+Alt", "Ctrl+F24", "Ctrl+Bogus" })
                Assert.Throws<InvalidDataException>(() => HotkeyManager.Parse(chord, out m, out k));
        }

        [Fact]
        public void ValidateRequiresOneSlotPerActionAndUniqueChords()
        {
            // Empty and null chords both count as unset, so only the two real chords are compared.
            HotkeyManager.Validate(Bindings("Ctrl+M", "Ctrl+Shift+M", "", null));
            Assert.Throws<InvalidDataException>(() => HotkeyManager.Validate(null));
            var missing = Bindings();
            // Dropping one default entry leaves an action without its slot, which Validate rejects
            // like an unknown or repeated action.
            missing.RemoveAt(4);
            Assert.Throws<InvalidDataException>(() => HotkeyManager.Validate(missing));

            var unknown = Bindings();
            unknown[4].Action = "Explode";
            Assert.Throws<InvalidDataException>(() => HotkeyManager.Validate(unknown));
            var duplicate = Bindings();
            duplicate[4].Action = "MicMute";
            Assert.Throws<InvalidDataException>(() => HotkeyManager.Validate(duplicate));

            // Chords are compared after parsing, so differences in spacing and case still collide.
            var error = Assert.Throws<InvalidDataException>(() => HotkeyManager.Validate(Bindings("Ctrl+M", "ctrl + m")));
            Assert.Equal("Two actions use the same hotkey.", error.Message);
            // Parses on its own, but longer than 64 characters.
            error = Assert.Throws<InvalidDataException>(() => HotkeyManager.Validate(Bindings("Ctrl" + new string(' ', 60) + "+M")));
            // The over-long chord reports the same message as the action checks, not a parse
            // message.
            Assert.Equal("Invalid or duplicate hotkey action.", error.Message);
            Assert.Throws<InvalidDataException>(() => HotkeyManager.Validate(Bindings("", "Shift+M")));
        }

        [Fact]
        public void ApplyRegistersValidChordsAndResolvesIds()
        {
            var manager = CreateManager();
            // The empty second chord is skipped without any call, so the ids are 0x4C00, 0x4C02
            // and 0x4C03; each modifier value carries 0x4000 on top of the parsed bits, e.g. Ctrl
            // 0x02 becomes 0x4002.
            string message = manager.Apply(window, Bindings("Ctrl+M", "", "Alt+F5", "Win+2"), true, true);
            Assert.Equal("3 global hotkeys enabled.", message);
            Assert.Equal(new[] { "reg 4C00 4002 77", "reg 4C02 4001 116", "reg 4C03 4008 50" }, calls);
            Assert.Equal(3, manager.RegisteredCount);
            Assert.Equal("MicMute", manager.Resolve(0x4C00));
            Assert.Equal("NextScene", manager.Resolve(0x4C03));
            Assert.Null(manager.Resolve(0x4C01));

            Assert.Equal("No hotkeys configured. Enter chords, then Apply hotkeys.", manager.Apply(window, Bindings(), true, true));
            Assert.Equal(0, manager.RegisteredCount);
            // Releases follow the three earlier registrations and come in registration order.
            Assert.Equal(new[] { "unreg 4C00", "unreg 4C02", "unreg 4C03" }, calls.GetRange(3, 3));
        }

        [Fact]
        public void RefusedChordRollsBackEarlierRegistrations()
        {
            var manager = CreateManager();
            busyKeys.Add(80);
            // Ctrl+P uses key 80, which busyKeys refuses, and Ctrl+Q is never tried.
            string message = manager.Apply(window, Bindings("Ctrl+M", "Ctrl+N", "Ctrl+P", "Ctrl+Q"), true, true);
            Assert.Equal("Hotkey unavailable: Ctrl+P. All hotkeys remain off; choose another combination.", message);
            Assert.Equal(0, manager.RegisteredCount);
            Assert.Null(manager.Resolve(0x4C00));
            // The two successful registrations are undone in the order they were made, so nothing
            // resolves afterwards.
            Assert.Equal(new[] { "reg 4C00 4002 77", "reg 4C01 4002 78", "reg 4C02 4002 80", "unreg 4C00", "unreg 4C01" }, calls);
        }

        [Fact]
        public void ApplyWithoutRegistrationReleasesPreviousHotkeys()
        {
            var manager = CreateManager();
            var bindings = Bindings("Ctrl+M");
            manager.Apply(window, bindings, true, true);
            Assert.Equal("Global hotkeys off.", manager.Apply(window, bindings, false, true));
            Assert.Equal(new[] { "reg 4C00 4002 77", "unreg 4C00" }, calls);

            manager.Apply(window, bindings, true, true);
            // A false fourth argument also releases the held keys and returns the diagnostics
            // message.
            Assert.Equal("Hotkeys disabled in diagnostics.", manager.Apply(window, bindings, true, false));
            Assert.Equal(0, manager.RegisteredCount);

            manager.Apply(window, bindings, true, true);
            // With no window handle nothing is registered, but the keys held from the previous
            // Apply are still released.
            Assert.Equal("Hotkeys pending window creation.", manager.Apply(IntPtr.Zero, bindings, true, true));
            Assert.Equal(0, manager.RegisteredCount);
            // Six calls in all: three register and release pairs, the last release coming from the
            // IntPtr.Zero Apply.
            Assert.Equal(6, calls.Count);
            Assert.Equal("unreg 4C00", calls[5]);
        }

        [Fact]
        public void InvalidConfigLeavesCurrentRegistrations()
        {
            var manager = CreateManager();
            manager.Apply(window, Bindings("Ctrl+M"), true, true);
            // Validation throws before any delegate call, so the one earlier registration stays
            // and still resolves.
            Assert.Throws<InvalidDataException>(() => manager.Apply(window, Bindings("Ctrl+M", "Ctrl+M"), true, true));
            Assert.Equal(1, manager.RegisteredCount);
            Assert.Equal("MicMute", manager.Resolve(0x4C00));
            Assert.Single(calls);
        }
    }
}
