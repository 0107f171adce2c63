using System.Drawing;
using System.Windows.Forms;
using AutoIngest.Core;

namespace AutoIngest.App;

/// <summary>
/// Edits config.Branding in place: store details, text and logo watermarks, EXIF copyright. Save
/// writes the config; Cancel leaves it as it was.
/// </summary>
public class BrandingForm : Form
{
    private readonly AppConfig _config;
    /// <summary>
    /// Top of the next row while the form is laid out.
    /// </summary>
    private int _y = 12;

    public BrandingForm(AppConfig config)
    {
        _config = config;
        BuildUi();
    }

    private void BuildUi()
    {
        // b is the live Branding object the caller holds; fields are written to it only in the
        // Save handler, so Cancel leaves it as loaded.
        var b = _config.Branding;
        Text = "AutoIngest — Branding";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Theme.BG;
        ForeColor = Theme.TEXT;
        Font = new Font("Segoe UI", 9f);

        var enabled = AddCheck("Brand imported photos", b.Enabled);
        AddHeader("Store");
        var storeName = AddText("Store name", b.StoreName);
        var storeUrl = AddText("Store URL", b.StoreUrl);
        var sellerHandle = AddText("Seller handle", b.SellerHandle);

        AddHeader("Text watermark");
        var textOn = AddCheck("Draw the store name, URL and handle", b.TextWatermarkEnabled);
        var textOpacity = AddNumber("Opacity (%)", 10, 100, b.TextOpacity);
        var textPosition = AddPosition("Position", b.TextPosition);

        AddHeader("Logo watermark");
        var logoOn = AddCheck("Draw the logo", b.LogoWatermarkEnabled);
        var logoPath = AddText("Logo PNG", b.LogoPath);
        // The box is 80 narrower so the 6-pixel gap and the 74-wide Browse button end at 446, the
        // same right edge as the other rows (190 + 176 + 6 + 74).
        logoPath.Width -= 80;
        var browseBtn = MakeButton("Browse…", new Point(logoPath.Right + 6, logoPath.Top - 1));
        browseBtn.Width = 74;
        browseBtn.Click += (_, _) =>
        {
            // The dialog starts from the path already typed, so an existing logo opens in its own
            // folder.
            using var dialog = new OpenFileDialog { Filter = "PNG images (*.png)|*.png|All files (*.*)|*.*", FileName = logoPath.Text };
            if (dialog.ShowDialog(this) == DialogResult.OK) logoPath.Text = dialog.FileName;
        };
        var logoOpacity = AddNumber("Opacity (%)", 10, 100, b.LogoOpacity);
        var logoScale = AddNumber("Width (% of short side)", 1, 90, b.LogoScalePercent);
        var logoPosition = AddPosition("Position", b.LogoPosition);

        AddHeader("EXIF copyright");
        var exifOn = AddCheck("Write copyright into each photo", b.ExifCopyrightEnabled);
        var artist = AddText("Artist", b.ExifArtist);
        var copyright = AddText("Copyright", b.ExifCopyright);
        var description = AddText("Description", b.ExifDescription);

        // The buttons use _y after every row is placed. The 28-high buttons at _y + 10 end at _y +
        // 38, and ClientSize leaves 12 pixels below them.
        var saveBtn = MakeButton("Save", new Point(264, _y + 10));
        saveBtn.Click += (_, _) =>
        {
            b.Enabled = enabled.Checked;
            b.StoreName = storeName.Text;
            b.StoreUrl = storeUrl.Text;
            b.SellerHandle = sellerHandle.Text;
            b.TextWatermarkEnabled = textOn.Checked;
            b.TextOpacity = (int)textOpacity.Value;
            // The cast needs an item to be selected. DropDownList allows no free text, so the
            // selection is always one of the enum items or whatever AddPosition set.
            b.TextPosition = (WatermarkPosition)textPosition.SelectedItem!;
            b.LogoWatermarkEnabled = logoOn.Checked;
            b.LogoPath = logoPath.Text;
            b.LogoOpacity = (int)logoOpacity.Value;
            b.LogoScalePercent = (int)logoScale.Value;
            b.LogoPosition = (WatermarkPosition)logoPosition.SelectedItem!;
            b.ExifCopyrightEnabled = exifOn.Checked;
            b.ExifArtist = artist.Text;
            b.ExifCopyright = copyright.Text;
            b.ExifDescription = description.Text;
            // SaveConfig writes the whole AppConfig, not only Branding.
            ConfigManager.SaveConfig(_config);
            // When the form is shown with ShowDialog, setting DialogResult closes it.
            DialogResult = DialogResult.OK;
        };
        var cancelBtn = MakeButton("Cancel", new Point(360, _y + 10));
        // Cancel closes through its DialogResult alone and runs no handler, so nothing is copied
        // into b.
        cancelBtn.DialogResult = DialogResult.Cancel;
        // Enter triggers Save and Esc triggers Cancel.
        AcceptButton = saveBtn;
        CancelButton = cancelBtn;
        ClientSize = new Size(460, _y + 50);
    }

    private void AddHeader(string text)
    {
        // Each header gets 6 pixels above it and 24 below its label.
        _y += 6;
        Controls.Add(new Label { Text = text, ForeColor = Theme.ACCENT, Location = new Point(12, _y), Size = new Size(436, 20) });
        _y += 24;
    }

    private CheckBox AddCheck(string text, bool value)
    {
        var check = new CheckBox { Text = text, Checked = value, ForeColor = Theme.TEXT, BackColor = Theme.BG, Location = new Point(12, _y), Size = new Size(436, 22) };
        Controls.Add(check);
        _y += 28;
        return check;
    }

    private T AddRow<T>(string label, T control) where T : Control
    {
        // The label sits 3 pixels lower to line up with the control's text. At x = 28 it is
        // indented under headers at 12.
        Controls.Add(new Label { Text = label, ForeColor = Theme.TEXT_DIM, Location = new Point(28, _y + 3), Size = new Size(160, 20) });
        // All controls share one column from 190 to 446.
        control.Location = new Point(190, _y);
        control.Width = 256;
        control.BackColor = Theme.BG2;
        control.ForeColor = Theme.TEXT;
        Controls.Add(control);
        _y += 30;
        return control;
    }

    private TextBox AddText(string label, string value) =>
        AddRow(label, new TextBox { Text = value, BorderStyle = BorderStyle.FixedSingle });

    /// <summary>
    /// A value from the config outside the range is pulled into it, as the control can't show it.
    /// </summary>
    private NumericUpDown AddNumber(string label, int min, int max, int value) =>
        AddRow(label, new NumericUpDown { Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, value)) });

    private ComboBox AddPosition(string label, WatermarkPosition value)
    {
        // DropDownList stops the user typing a value that is not a WatermarkPosition.
        var combo = AddRow(label, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat });
        // Items are boxed enum values, so setting SelectedItem to the config value matches by
        // value equality.
        foreach (WatermarkPosition position in Enum.GetValues(typeof(WatermarkPosition))) combo.Items.Add(position);
        combo.SelectedItem = value;
        return combo;
    }

    private Button MakeButton(string text, Point location)
    {
        var button = new Button { Text = text, FlatStyle = FlatStyle.Flat, BackColor = Theme.BG2, ForeColor = Theme.TEXT, Location = location, Size = new Size(90, 28) };
        Controls.Add(button);
        return button;
    }
}
