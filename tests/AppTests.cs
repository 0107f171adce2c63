using AutoIngest.App;
using AutoIngest.Core;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace AutoIngest.Tests;

public class AppTests
{
    /// <summary>
    /// This is the per-user config file, and the first test deletes it to start from no config.
    /// </summary>
    private static string ConfigFile =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".autoingest_config.json");

    /// <summary>
    /// This walks nested controls depth-first, parent before children. Non-T controls become null
    /// through "as" and are dropped by OfType.
    /// </summary>
    private static IEnumerable<T> All<T>(Control parent) where T : class =>
        parent.Controls.Cast<Control>().SelectMany(c => All<T>(c).Prepend(c as T)).OfType<T>();

    [Fact]
    public void Finishing_the_welcome_saves_the_setup_and_closing_it_saves_nothing()
    {
        File.Delete(ConfigFile);
        var config = new AppConfig();
        // Building and disposing the form without Finish must not write a config.
        using (var welcome = new WelcomeForm(config)) { }
        Assert.False(ConfigManager.ConfigExists);

        using (var welcome = new WelcomeForm(config))
        {
            // PerformClick does nothing unless the button can be selected, which needs a visible
            // form.
            welcome.Show();
            All<CheckBox>(welcome).Single().Checked = false;
            All<Button>(welcome).Single(b => b.Text == "Finish").PerformClick();
        }
        var saved = ConfigManager.LoadConfig();
        Assert.False(saved.AutoImport);
        Assert.True(saved.SetupCompleted);
    }

    [Fact]
    public void Branding_dialog_saves_its_fields_and_cancel_leaves_them()
    {
        var config = new AppConfig();
        using (var form = new BrandingForm(config))
        {
            form.Show();
            // These picks depend on the order of BuildUi. The first TextBox is Store name, the
            // last ComboBox is the logo position, and the last NumericUpDown is the logo width.
            All<TextBox>(form).First().Text = "Demo Shop";
            All<ComboBox>(form).Last().SelectedItem = WatermarkPosition.TopLeft;
            All<NumericUpDown>(form).Last().Value = 20;
            All<Button>(form).Single(b => b.Text == "Save").PerformClick();
        }
        // The same config object is reused, so the second assertion below checks that Cancel left
        // the in-memory copy alone, not only the file.
        using (var form = new BrandingForm(config))
        {
            form.Show();
            All<TextBox>(form).First().Text = "Changed";
            All<Button>(form).Single(b => b.Text == "Cancel").PerformClick();
        }
        var saved = ConfigManager.LoadConfig().Branding;
        Assert.Equal(("Demo Shop", WatermarkPosition.TopLeft, 20), (saved.StoreName, saved.LogoPosition, saved.LogoScalePercent));
        Assert.Equal("Demo Shop", config.Branding.StoreName);
    }

    [Fact]
    public void Settings_opens_from_the_tray_before_monitoring_starts_with_each_header_above_its_list()
    {
        using var main = new MainForm();
        // trayMenu is private and read by reflection, so renaming the field breaks this test.
        var menu = (ContextMenuStrip)typeof(MainForm)
            .GetField("trayMenu", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(main)!;
        var order = new List<string>();
        // The timer, not code after PerformClick, reads and closes the settings window. This still
        // works if the window runs its own modal loop.
        using var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (_, _) =>
        {
            var settings = Application.OpenForms.OfType<SettingsForm>().FirstOrDefault();
            if (settings == null) return;
            timer.Stop();
            // Labels and buttons are ordered by Top to compare their vertical layout.
            order.AddRange(settings.Controls.Cast<Control>().Where(c => c is Label || c is Button)
                .OrderBy(c => c.Top).Select(c => c.Text));
            settings.Close();
        };
        timer.Start();
        menu.Items.Cast<ToolStripItem>().Single(i => i.Text == "Settings…").PerformClick();

        Assert.Equal(new[] { "Registered devices (import automatically)", "Remove selected",
                             "Connected but not registered", "Register selected" }, order);
    }

    [Fact]
    public void Start_with_Windows_installs_a_copy_registers_it_and_unregisters_it()
    {
        // This expects autostart to be off beforehand and turns it off again at the end.
        Assert.False(AutostartManager.IsEnabled);
        Assert.True(AutostartManager.Enable());
        Assert.True(AutostartManager.IsEnabled);
        var exe = Path.Combine(AutostartManager.StableHome, "AutoIngest.exe");
        Assert.True(File.Exists(exe));
        using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            Assert.Contains(exe, (string)run!.GetValue("AutoIngest")!);

        AutostartManager.Disable();
        Assert.False(AutostartManager.IsEnabled);
    }
}
