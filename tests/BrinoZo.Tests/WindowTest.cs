using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace BrinoZo.Tests
{
    /// <summary>
    /// A window test: MainForm built as Program.Main builds it, on the default stand-in machine,
    /// with a profile folder of its own.
    /// </summary>
    public abstract class WindowTest : IDisposable
    {
        protected readonly string folder = StandIn.Reset();
        protected MainForm form;

        protected MainForm Open(bool autoGoLive = false)
        {
            form = new MainForm(true, autoGoLive);
            form.Show();
            StandIn.WaitFor(() => form.Visible);
            return form;
        }

        protected string Status { get { return StandIn.Field<Label>(form, "status").Text; } }

        /// <summary>Whether no engine operation is pending.</summary>
        protected bool Idle() { return !StandIn.Field<bool>(form, "operationBusy"); }

        /// <summary>
        /// Chooses the first listed item whose text starts with prefix.
        /// </summary>
        protected static void Choose(ComboBox choice, string prefix)
        {
            foreach (object item in choice.Items) if (item.ToString().StartsWith(prefix)) { choice.SelectedItem = item; return; }
            throw new InvalidOperationException(prefix + " is not listed");
        }

        public void Dispose()
        {
            if (form != null && !form.IsDisposed)
            {
                StandIn.WaitFor(Idle);
                // Closing asks first while outputs still run after a failed test.
                StandIn.Answer(form.Close, DialogResult.Yes);
                StandIn.WaitFor(() => form.IsDisposed || !form.Visible, 15000);
                form.Dispose();
            }
        }
    }
}
