/*
 * Puts a modal password dialog, built in code, in front of the application and starts the main
 * Form1 window only when that dialog closes with an OK result. Login compares the typed text with
 * a fixed literal. A match sets OK and closes the dialog; a mismatch shows a warning, clears the
 * box and puts focus back in it.
 */
namespace SMBScanSetup;

internal static class Program
{
    /// <summary>
    /// Windows Forms requires the UI thread to run in a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();

        // The using declaration disposes the login dialog when Main returns, which is after the
        // main window's message loop has ended.
        using var loginForm = new Form
        {
            Text      = "SOLMEVIA PRINT & SCAN",
            Width     = 360,
            Height    = 190,
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            Font      = new Font("Segoe UI", 10F),
            BackColor = Color.FromArgb(244, 247, 251)
        };
        var passwordLabel = new Label
        {
            Text = "กรุณาใส่รหัสผ่าน",
            AutoSize = true,
            Left = 30,
            Top = 25,
            ForeColor = Color.FromArgb(26, 55, 89)
        };
        var passwordBox = new TextBox
        {
            Left = 30,
            Top = 55,
            Width = 280,
            UseSystemPasswordChar = true,
            BorderStyle = BorderStyle.FixedSingle
        };
        var okButton = new Button
        {
            Text = "เข้าสู่โปรแกรม",
            Left = 175,
            Top = 95,
            Width = 135,
            Height = 32,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(23, 128, 91),
            ForeColor = Color.White,
            Cursor = Cursors.Hand
        };

        void Login()
        {
            if (passwordBox.Text == "solmevia")
            {
                // Setting DialogResult before Close makes ShowDialog return OK, the only result
                // that starts the main window.
                loginForm.DialogResult = DialogResult.OK;
                loginForm.Close();
                return;
            }
            _ = MessageBox.Show("รหัสผ่านไม่ถูกต้อง", "SOLMEVIA PRINT & SCAN",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            passwordBox.Clear();
            passwordBox.Focus();
        }

        okButton.Click += (_, _) => Login();
        passwordBox.KeyDown += (_, e) =>
        {
            // Enter runs the same click path as the button, and suppressing the key press keeps
            // the Enter character out of the text box.
            if (e.KeyCode == Keys.Enter)
            {
                okButton.PerformClick();
                e.SuppressKeyPress = true;
            }
        };
        loginForm.Controls.Add(passwordLabel);
        loginForm.Controls.Add(passwordBox);
        loginForm.Controls.Add(okButton);
        loginForm.AcceptButton = okButton;
        loginForm.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        // Focus is set once the dialog is shown, so typing goes straight into the password box.
        loginForm.Shown += (_, _) => passwordBox.Focus();

        // If the dialog is closed any other way, such as with the title bar's close button, Main
        // returns without running the main window and the process exits.
        if (loginForm.ShowDialog() == DialogResult.OK)
            Application.Run(new Form1());
    }
}
