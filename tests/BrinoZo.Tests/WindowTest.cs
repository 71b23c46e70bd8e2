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

        public void Dispose()
        {
            if (form != null && !form.IsDisposed)
            {
                StandIn.WaitFor(() => !StandIn.Field<bool>(form, "operationBusy"));
                // Closing asks first while outputs still run after a failed test.
                StandIn.Answer(form.Close, DialogResult.Yes);
                StandIn.WaitFor(() => form.IsDisposed || !form.Visible, 15000);
                form.Dispose();
            }
        }
    }
}
