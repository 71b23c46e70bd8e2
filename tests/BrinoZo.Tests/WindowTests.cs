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
                form.Close();
                StandIn.WaitFor(() => form.IsDisposed || !form.Visible, 15000);
                form.Dispose();
            }
        }
    }

    public class WindowTests : WindowTest
    {
        [Fact]
        public void MainWindowOpensWithTheWelcomeText()
        {
            Open();
            Assert.StartsWith("Welcome", StandIn.Field<Label>(form, "status").Text);
        }
    
        [Fact]
        public void CaptureSelectedWindowBecomesActive()
        {
            Open();
            StandIn.Find<Button>(form, "Refresh sources").PerformClick();
            ComboBox capture = StandIn.Field<ComboBox>(form, "captureChoice");
            foreach (object item in capture.Items) if (item.ToString().StartsWith("Pixel Racer")) capture.SelectedItem = item;
            Button button = StandIn.Field<Button>(form, "captureButton");
            Assert.Null(StandIn.Answer(button.PerformClick));
            Assert.True(StandIn.WaitFor(() => StandIn.Field<Label>(form, "captureState").Text == "Active: Main"), StandIn.Field<Label>(form, "status").Text);
        }
    }
}
