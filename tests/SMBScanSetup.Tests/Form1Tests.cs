/*
 * Drives the real window on its own STA thread. The test clicks Pre-check, pumps messages until
 * the button is enabled again or a minute passes, then reads the log text. Exceptions are caught
 * on that thread and asserted after Join, because a throw on a bare thread would not fail the
 * test.
 */
using Xunit;

namespace SMBScanSetup.Tests;

public sealed class Form1Tests : HostTest
{
    /// <summary>
    /// Recurses into child controls because the job buttons sit inside the FlowLayoutPanel rather
    /// than directly on the form.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));

    [Fact]
    public void PreCheckButton_FillsLogBoxWithPreCheckLog()
    {
        string log = string.Empty;
        Exception? failure = null;
        var ui = new Thread(() =>
        {
            try
            {
                using var form = new Form1();
                form.Show();
                var preCheck = Descendants(form).OfType<Button>().Single(b => b.Text == "Pre-check");
                var logBox = Descendants(form).OfType<TextBox>().Single();

                // RunJobAsync disables the buttons before its first await, so preCheck is already
                // disabled when the loop starts.
                preCheck.PerformClick();
                var deadline = DateTime.Now.AddMinutes(1);
                do
                {
                    // The posted log lines and the continuation that re-enables the buttons run
                    // only when this thread pumps messages. Without DoEvents the loop would always
                    // run to the deadline.
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
                while (!preCheck.Enabled && DateTime.Now < deadline);
                log = logBox.Text;
            }
            catch (Exception ex)
            {
                failure = ex;
            }
        });
        // WinForms controls need a single-threaded apartment.
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        ui.Join();

        Assert.Null(failure);
        Assert.Contains("[1/8] ตรวจสอบ Managed Installation...", log);
        Assert.Contains("PRE-CHECK PASSED", log);
    }
}
