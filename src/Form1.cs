/*
 * Builds a fixed-layout window with a title, one row of six job buttons, a read-only log box and a
 * button that opens a modal driver-links dialog. Every job button comes from JobButton, which
 * wires its click to RunJobAsync and records it in jobButtons. RunJobAsync clears logBox, disables
 * every recorded button, runs the job on a pool thread and hands it a callback that posts each
 * line back to the UI thread. logBox and jobButtons are the only state the handlers share, and the
 * constructor fills both before the window can be clicked.
 */
namespace SMBScanSetup;

/// <summary>
/// The main window opened after the password dialog. Each job button clears the log and runs one
/// SetupEngine call off the UI thread; the lines it reports appear in the log as they come.
/// </summary>
internal sealed class Form1 : Form
{
    private readonly TextBox logBox;
    /// <summary>
    /// RunJobAsync enables and disables exactly these buttons, so a button added to the form
    /// without going through JobButton would stay clickable while a job runs.
    /// </summary>
    private readonly List<Button> jobButtons = [];

    public Form1()
    {
        Text = "SOLMEVIA PRINT & SCAN";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(800, 600);
        MinimumSize = new Size(816, 520);
        Font = new Font("Segoe UI", 10F);
        BackColor = Color.FromArgb(244, 247, 251);
        // Takes the icon associated with the running executable, so the window shows the same icon
        // as the program file.
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        var titleLabel = new Label
        {
            Text = "ตั้งค่า Scan to SMB",
            Font = new Font("Segoe UI", 17F, FontStyle.Bold),
            ForeColor = Color.FromArgb(22, 51, 87),
            AutoSize = true,
            Location = new Point(22, 18)
        };
        var hintLabel = new Label
        {
            Text = "เริ่มจาก Pre-check แล้วกด [ติดตั้ง] และ [ติดตั้งต่อ] ตามลำดับ",
            AutoSize = true,
            ForeColor = Color.FromArgb(78, 94, 112),
            Location = new Point(24, 60)
        };
        Controls.Add(titleLabel);
        Controls.Add(hintLabel);

        // Anchoring left and right widens the row with the window, and WrapContents false keeps
        // all buttons on one line: six buttons of 118 px plus an 8 px right margin each take 6 ×
        // 126 = 756 px, the row's full width.
        var buttonRow = new FlowLayoutPanel
        {
            Location = new Point(22, 100),
            Size = new Size(756, 46),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            WrapContents = false,
            Padding = new Padding(0),
            Margin = new Padding(0)
        };
        // RunPreCheck has no progress callback, so its returned log is reported as one block.
        buttonRow.Controls.Add(JobButton("Pre-check", progress => progress(SetupEngine.RunPreCheck())));
        // The remaining jobs receive the callback directly, so each line reaches the log as soon
        // as the engine reports it rather than when the job ends.
        buttonRow.Controls.Add(JobButton("ติดตั้ง", progress => SetupEngine.RunSetup(progress)));
        buttonRow.Controls.Add(JobButton("ติดตั้งต่อ", progress => SetupEngine.ContinueSetup(progress)));
        buttonRow.Controls.Add(JobButton("ซ่อม", progress => SetupEngine.RunRepair(progress)));
        buttonRow.Controls.Add(JobButton("ตรวจสอบ", progress => SetupEngine.RunTest(progress)));
        buttonRow.Controls.Add(JobButton("ถอนการติดตั้ง", progress => SetupEngine.RunRemove(progress)));
        Controls.Add(buttonRow);

        // Anchored on all four sides, so the log box absorbs any resize. Its bottom edge at 156 +
        // 380 = 536 leaves a gap above the driver button at 548. With WordWrap off and both scroll
        // bars, long lines stay on one row.
        logBox = new TextBox
        {
            Location = new Point(22, 156),
            Size = new Size(756, 380),
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.White,
            ForeColor = Color.FromArgb(26, 55, 89),
            Font = new Font("Consolas", 9.5F)
        };
        Controls.Add(logBox);

        // Anchored bottom-left, so it follows the bottom edge as the log box grows or shrinks.
        var driverButton = new Button
        {
            Text = "ดาวน์โหลด Printer Driver     ↗",
            Location = new Point(22, 548),
            Size = new Size(260, 36),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(23, 128, 91),
            ForeColor = Color.White,
            Cursor = Cursors.Hand
        };
        driverButton.Click += (_, _) =>
        {
            // A form shown with ShowDialog is not disposed when it closes, so the using statement
            // disposes it after the dialog returns.
            using var driverForm = new PrinterDriverLinksForm();
            // Passing this as owner makes the dialog modal to the main window; the DialogResult is
            // not needed.
            _ = driverForm.ShowDialog(this);
        };
        Controls.Add(driverButton);
    }

    /// <summary>
    /// The job receives a line-reporting callback; JobButton does not call it, it only stores the
    /// job in the click handler.
    /// </summary>
    private Button JobButton(string text, Action<Action<string>> job)
    {
        var button = new Button
        {
            Text = text,
            Size = new Size(118, 40),
            Margin = new Padding(0, 0, 8, 0),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.White,
            ForeColor = Color.FromArgb(22, 51, 87),
            Cursor = Cursors.Hand
        };
        button.FlatAppearance.BorderColor = Color.FromArgb(207, 217, 228);
        // Because the handler awaits, the click returns to the message loop at the first await and
        // the window keeps repainting while the job runs.
        button.Click += async (_, _) => await RunJobAsync(job);
        jobButtons.Add(button);
        return button;
    }

    /// <summary>
    /// The job buttons stay disabled until the call returns, so two jobs never run at once. Lines
    /// are posted to the UI thread in order, ahead of the buttons coming back.
    /// </summary>
    private async Task RunJobAsync(Action<Action<string>> job)
    {
        // Clearing is safe here because lines from the previous job were all appended before its
        // buttons came back.
        logBox.Clear();
        jobButtons.ForEach(b => b.Enabled = false);
        try
        {
            // BeginInvoke rather than Invoke means the worker never waits for the UI thread.
            // AppendText keeps the caret at the end, so the box scrolls to the newest line.
            await Task.Run(() => job(line =>
                BeginInvoke(new Action(() => logBox.AppendText(line + Environment.NewLine)))));
        }
        finally
        {
            // Runs even when the job throws; the exception then rethrows from the await into the
            // click handler after the buttons are usable again.
            jobButtons.ForEach(b => b.Enabled = true);
        }
    }
}
