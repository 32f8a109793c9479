/*
 * Shows a dialog with one button per entry in a fixed name/URL table, and hands the chosen driver
 * download page to the default browser. The constructor builds a title, a hint, a one-column table
 * with one row per entry, and a closing notice. Each button's click passes its entry's URL to
 * OpenManufacturerPage, which accepts only an absolute HTTPS address before launching it and
 * reports any failure in a warning box.
 */
using System.Diagnostics;

namespace SMBScanSetup;

internal sealed class PrinterDriverLinksForm : Form
{
    /// <summary>
    /// The order of these entries is the top-to-bottom order of the buttons.
    /// </summary>
    private static readonly (string Name, string Url)[] Sites =
    [
        ("Kyocera", "https://www.kyoceradocumentsolutions.com/support_product/index_th.html?r=111&s=undefined"),
        ("Brother", "https://www.brother.co.th/th-th/support"),
        ("Fujifilm", "https://support-fb.fujifilm.com/setupSupport.do?cid=11&ctry_code=TH&lang_code=en"),
        ("HP", "https://support.hp.com/th-en/drivers/printers"),
        ("Toshiba", "https://business.toshiba.com/support-drivers"),
        ("Pantum", "https://global.pantum.com/support/download/driver/"),
        ("Epson", "https://download-center.epson.com/search/?language=en/&region=TH")
    ];

    public PrinterDriverLinksForm()
    {
        Text = "SOLMEVIA PRINT & SCAN - Printer Driver";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(565, 530);
        MinimumSize = new Size(510, 510);
        Font = new Font("Segoe UI", 10F);
        BackColor = Color.FromArgb(244, 247, 251);
        Icon = Owner?.Icon ?? Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        var titleLabel = new Label
        {
            Text = "ดาวน์โหลด Printer Driver",
            Font = new Font("Segoe UI", 17F, FontStyle.Bold),
            ForeColor = Color.FromArgb(22, 51, 87),
            AutoSize = true,
            Location = new Point(22, 18)
        };
        var hintLabel = new Label
        {
            Text = "เลือกยี่ห้อเพื่อเปิดเว็บไซต์ในเบราว์เซอร์",
            AutoSize = true,
            ForeColor = Color.FromArgb(78, 94, 112),
            Location = new Point(24, 60)
        };
        Controls.Add(titleLabel);
        Controls.Add(hintLabel);

        // RowCount follows the table length, so seven entries take 7 × 50 = 350 pixels of the
        // 360-pixel panel, which ends at y 460, above the notice label at y 476.
        var layout = new TableLayoutPanel
        {
            Location = new Point(22, 100),
            Size = new Size(520, 360),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            ColumnCount = 1,
            RowCount = Sites.Length,
            Padding = new Padding(0),
            Margin = new Padding(0)
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        foreach (var site in Sites)
        {
            // Each button gets a fixed 50-pixel row style, so rows keep their height instead of
            // stretching to fill the panel.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50F));
            var button = new Button
            {
                Text = $"{site.Name}     ↗",
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 2, 0, 5),
                FlatStyle = FlatStyle.Flat,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(16, 0, 0, 0),
                BackColor = Color.White,
                ForeColor = Color.FromArgb(22, 51, 87),
                Cursor = Cursors.Hand
            };
            button.FlatAppearance.BorderColor = Color.FromArgb(207, 217, 228);
            // Each loop iteration has its own site variable, so every lambda opens its own entry's
            // URL rather than the last entry's.
            button.Click += (_, _) => OpenManufacturerPage(site.Url);
            layout.Controls.Add(button);
        }
        Controls.Add(layout);

        var noticeLabel = new Label
        {
            Text = "โปรแกรมเปิดเว็บไซต์เท่านั้น • ช่างเลือกรุ่นและ Windows ก่อนติดตั้ง",
            AutoSize = true,
            ForeColor = Color.FromArgb(90, 105, 120),
            Location = new Point(24, 476)
        };
        Controls.Add(noticeLabel);
    }

    private void OpenManufacturerPage(string url)
    {
        // Anything that does not parse as an absolute URI, or whose scheme is not https, gets a
        // warning owned by this form, and no process is started.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps)
        {
            MessageBox.Show(this, "ลิงก์เว็บไซต์ไม่ถูกต้อง",
                "SOLMEVIA PRINT & SCAN", MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }
        try
        {
            // UseShellExecute hands the URL to the shell, so the default browser opens it; the
            // returned process is discarded because nothing tracks it.
            _ = Process.Start(new ProcessStartInfo
            {
                FileName = uri.AbsoluteUri,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            // Any failure to launch ends here, and the exception message is added after a newline
            // to the warning text.
            MessageBox.Show(this,
                "ไม่สามารถเปิดเว็บไซต์ได้ กรุณาตรวจสอบอินเทอร์เน็ตหรือเบราว์เซอร์\n" +
                ex.Message, "SOLMEVIA PRINT & SCAN", MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }
}
