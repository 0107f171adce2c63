using System.Drawing;
using System.Windows.Forms;
using AutoIngest.Core;

namespace AutoIngest.App;

/// <summary>
/// First-launch setup: says what AutoIngest does and where photos go, and asks whether devices
/// import as soon as they are connected. Finish saves the config; closing the window saves nothing.
/// </summary>
public class WelcomeForm : Form
{
    private readonly AppConfig _config;
    /// <summary>
    /// Assigned in BuildUi, which the constructor calls.
    /// </summary>
    private CheckBox _autoImportCheck = null!;

    public WelcomeForm(AppConfig config)
    {
        _config = config;
        BuildUi();
    }

    private void BuildUi()
    {
        Text = "Welcome to AutoIngest";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(480, 270);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Theme.BG;
        ForeColor = Theme.TEXT;
        Font = new Font("Segoe UI", 9f);

        Controls.Add(new Label
        {
            Text = "Welcome to AutoIngest",
            Font = new Font("Segoe UI", 12f, FontStyle.Bold),
            ForeColor = Theme.ACCENT,
            Location = new Point(16, 14),
            Size = new Size(448, 28)
        });

        // The path shows the literal pattern "yyyy-MM-dd", not today's date.
        var pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        Controls.Add(new Label
        {
            Text = "AutoIngest imports photos from SD cards, USB drives and phones. Each photo is saved " +
                   "as a JPEG in a folder named after the day of the import:\n\n" +
                   $"    {Path.Combine(pictures, "yyyy-MM-dd")}\n\n" +
                   "A card's photos are moved once their copies are safe. A device seen for the first time " +
                   "is asked about before anything is imported. AutoIngest then waits in the tray.",
            Location = new Point(16, 50),
            Size = new Size(448, 130)
        });

        _autoImportCheck = new CheckBox
        {
            Text = "Import automatically when a device is connected",
            Checked = _config.AutoImport,
            Location = new Point(16, 186),
            Size = new Size(448, 24),
            ForeColor = Theme.TEXT,
            BackColor = Theme.BG
        };
        Controls.Add(_autoImportCheck);

        // With DialogResult OK, a modal welcome closes after the Click handler has run and saved.
        var finishBtn = new Button
        {
            Text = "Finish",
            DialogResult = DialogResult.OK,
            FlatStyle = FlatStyle.Flat,
            BackColor = Theme.BG2,
            ForeColor = Theme.TEXT,
            Location = new Point(374, 228),
            Size = new Size(90, 28)
        };
        finishBtn.Click += (_, _) =>
        {
            // Only Finish writes the config. Closing the window by any other way leaves
            // SetupCompleted false and nothing on disk.
            _config.AutoImport = _autoImportCheck.Checked;
            _config.SetupCompleted = true;
            ConfigManager.SaveConfig(_config);
        };
        Controls.Add(finishBtn);
        AcceptButton = finishBtn;
    }
}
