using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The native runtime is one per process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrinoZo.Tests
{
    /// <summary>
    /// The stand-in of stubs/ as the tests use it: the stand-in OBS folder as the default engine
    /// folder, a machine file of the test's own, and a profile folder of the test's own.
    /// </summary>
    static class StandIn
    {
        internal static readonly string Stubs = Path.Combine(FindRoot(), "stubs");
        internal static readonly string DefaultMachine = File.ReadAllText(Path.Combine(Stubs, "machine.txt"));

        static string FindRoot()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "BrinoZo.csproj"))) folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
            return folder;
        }

        /// <summary>
        /// Starts a test from the default machine with an empty profile folder, and returns a new
        /// folder of its own.
        /// </summary>
        internal static string Reset()
        {
            Engine.DefaultObsPath = Path.Combine(Stubs, "obs-studio");
            string folder = Path.Combine(Path.GetTempPath(), "brinozo-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(folder, "data"));
            UseMachine(DefaultMachine, folder);
            WaitFor(() => Engine.CanInitialize);
            return folder;
        }

        /// <summary>
        /// Replaces the stand-in machine; the stand-in re-reads it when it changes.
        /// </summary>
        internal static void UseMachine(string text, string folder)
        {
            string path = Path.Combine(folder, "machine.txt"), temporary = path + ".new";
            File.WriteAllText(temporary, text);
            if (File.Exists(path)) File.Delete(path);
            File.Move(temporary, path);
            Environment.SetEnvironmentVariable("BRINOZO_STANDIN_MACHINE", path);
            Thread.Sleep(150);
        }

        /// <summary>
        /// Pumps window messages until the condition holds or the time runs out.
        /// </summary>
        internal static bool WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>
        /// Runs a window action and returns the text of the message box it showed, closing the
        /// box, or null when it showed none.
        /// </summary>
        internal static string Answer(Action action, DialogResult answer = DialogResult.OK)
        {
            string shown = null;
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += delegate
                {
                    foreach (Form form in Application.OpenForms)
                    {
                        if (form is MainForm || form.GetType().Name == "LayoutEditorForm") continue;
                        shown = string.Join("\n", Texts(form));
                        // Mono's message box paints its text itself instead of holding it in a label.
                        if (shown.Length == 0) shown = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(form) as string ?? "";
                        form.DialogResult = answer;
                        form.Close();
                        return;
                    }
                };
                timer.Start();
                action();
                WaitFor(() => false, 100);
            }
            return shown;
        }

        static System.Collections.Generic.IEnumerable<string> Texts(Control control)
        {
            foreach (Control child in control.Controls)
            {
                if (child.Text.Length > 0 && !(child is Button)) yield return child.Text;
                foreach (string text in Texts(child)) yield return text;
            }
        }

        internal static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);
        }

        /// <summary>
        /// The first control under root of type T whose text is text.
        /// </summary>
        internal static T Find<T>(Control root, string text) where T : Control
        {
            foreach (Control child in root.Controls)
            {
                if (child is T match && child.Text == text) return match;
                T found = Find<T>(child, text);
                if (found != null) return found;
            }
            return null;
        }
    }
}
