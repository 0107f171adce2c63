/*
 * A settings window that edits a shared AppConfig and DeviceRegistry passed in by its caller. It
 * also takes three callbacks: one snapshots connected devices, one reports whether access tracking
 * is on, and one runs a retention sweep. The constructor builds every control, then fills the
 * registered list from the registry and the connected list from the snapshot, leaving out devices
 * already registered. The prompt and retention check boxes and the retention combo write straight
 * into the config and save it on each change, so there is no Apply step. Registering or removing a
 * device saves the registry at once and rebuilds the affected lists.
 */
using System.Drawing;
using System.Windows.Forms;
using AutoIngest.Core;
using AutoIngest.Engine;

namespace AutoIngest.App;

/// <summary>
/// Settings window: manage the registered-device list (devices AutoIngest will import
/// from automatically), adopt a connected-but-unregistered device, and toggle the
/// prompt-on-unknown-cards behaviour.
/// </summary>
public class SettingsForm : Form
{
    private readonly DeviceRegistry _registry;
    private readonly AppConfig _config;
    /// <summary>
    /// Called again on each PopulateConnected, so the connected list shows a fresh snapshot rather
    /// than one captured at construction.
    /// </summary>
    private readonly Func<List<DeviceIdentity>> _getConnected;

    // A curated set of sensible options rather than arbitrary numeric entry.
    private static readonly (string Label, int Days)[] RETENTION_PRESETS =
    {
        ("1 week", 7), ("1 month", 30), ("3 months", 90), ("6 months", 180),
        ("12 months", 365), ("2 years", 730), ("7 years", 2555),
    };

    /// <summary>
    /// Read once, while the retention section is built. After that, the status label and button
    /// change only through EnableAccessTracking.
    /// </summary>
    private readonly Func<bool> _isAccessTrackingEnabled;
    /// <summary>
    /// Returns the count of folders deleted and the bytes freed. It is invoked synchronously from
    /// the sweep button's click handler.
    /// </summary>
    private readonly Func<(int, long)> _runSweepNow;

    /// <summary>
    /// BuildUi and its helper BuildRetentionSection assign every one of these before the
    /// constructor returns, so the null! initializers only quiet nullable warnings.
    /// </summary>
    private ListView _devicesList = null!;
    private ListView _connectedList = null!;
    private CheckBox _promptCheck = null!;
    private Button _removeBtn = null!;
    private Button _registerBtn = null!;
    private Button _closeBtn = null!;
    private CheckBox _retentionCheck = null!;
    private ComboBox _retentionCombo = null!;
    private Label _accessStatus = null!;
    private Button _enableAccessBtn = null!;
    private Button _sweepNowBtn = null!;

    public SettingsForm(DeviceRegistry registry, AppConfig config,
        Func<List<DeviceIdentity>> getConnected,
        Func<bool> isAccessTrackingEnabled, Func<(int Deleted, long Freed)> runSweepNow)
    {
        _registry = registry;
        _config = config;
        _getConnected = getConnected;
        _isAccessTrackingEnabled = isAccessTrackingEnabled;
        _runSweepNow = runSweepNow;
        // The UI must exist before the Populate calls, because they fill the two ListViews that
        // BuildUi creates.
        BuildUi();
        PopulateDevices();
        PopulateConnected();
    }

    private void BuildUi()
    {
        Text = "AutoIngest — Settings";
        StartPosition = FormStartPosition.CenterParent;
        // The top-docked sections stack to 24+160+28+24+130+28+150+40 = 584 pixels, which fits
        // inside this fixed 660-pixel-high client area.
        ClientSize = new Size(560, 660);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Theme.BG;
        ForeColor = Theme.TEXT;
        Font = new Font("Segoe UI", 9f);

        // ---- Registered devices section ----
        var regLabel = new Label
        {
            Text = "Registered devices (import automatically)",
            Dock = DockStyle.Top,
            Height = 24,
            Padding = new Padding(12, 8, 12, 4),
            ForeColor = Theme.ACCENT,
            BackColor = Theme.BG
        };
        Controls.Add(regLabel);

        _devicesList = new ListView
        {
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = false,
            BackColor = Theme.BG_DARK,
            ForeColor = Theme.TEXT,
            HeaderStyle = ColumnHeaderStyle.Nonclickable,
            Font = new Font("Consolas", 8.5f),
            Height = 160,
            Dock = DockStyle.Top
        };
        _devicesList.Columns.Add("Name", 180);
        _devicesList.Columns.Add("Kind", 80);
        _devicesList.Columns.Add("Added", 130);
        _devicesList.Columns.Add("Serial (last 6)", 120);
        Controls.Add(_devicesList);
        // Top-docked controls are laid out from the back of the z-order to the front, so each
        // BringToFront places a control below those already docked. This builds the column from
        // top to bottom: label, registered list, remove button, connected label, connected list,
        // register button, retention panel, footer.
        _devicesList.BringToFront();
        // Keeping the header at the very back docks it first, above the registered list.
        regLabel.SendToBack();

        _removeBtn = new Button { Text = "Remove selected", Dock = DockStyle.Top, Height = 28, FlatStyle = FlatStyle.Flat, BackColor = Theme.BG2, ForeColor = Theme.TEXT, Enabled = false };
        _removeBtn.Click += (_, _) => RemoveSelected();
        Controls.Add(_removeBtn);
        _removeBtn.BringToFront();

        // ---- Connected-but-unregistered section ----
        var connLabel = new Label
        {
            Text = "Connected but not registered",
            Dock = DockStyle.Top,
            Height = 24,
            Padding = new Padding(12, 8, 12, 4),
            ForeColor = Theme.ACCENT,
            BackColor = Theme.BG
        };
        Controls.Add(connLabel);
        // Brought to front after the remove button, so it docks directly below that button.
        connLabel.BringToFront();

        _connectedList = new ListView
        {
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = false,
            BackColor = Theme.BG_DARK,
            ForeColor = Theme.TEXT,
            HeaderStyle = ColumnHeaderStyle.Nonclickable,
            Font = new Font("Consolas", 8.5f),
            Height = 130,
            Dock = DockStyle.Top
        };
        _connectedList.Columns.Add("Name", 220);
        _connectedList.Columns.Add("Kind", 80);
        _connectedList.Columns.Add("Id", 240);
        Controls.Add(_connectedList);
        // The header was brought to front before the list, so it already docks right above it.
        _connectedList.BringToFront();

        _registerBtn = new Button { Text = "Register selected", Dock = DockStyle.Top, Height = 28, FlatStyle = FlatStyle.Flat, BackColor = Theme.BG2, ForeColor = Theme.TEXT, Enabled = false };
        _registerBtn.Click += (_, _) => RegisterSelected();
        Controls.Add(_registerBtn);
        _registerBtn.BringToFront();

        // ---- Photo retention (storage cleanup) ----
        BuildRetentionSection();

        // ---- Footer: prompt-on-unknown + close ----
        var footer = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = Theme.BG };
        Controls.Add(footer);
        footer.BringToFront();

        _promptCheck = new CheckBox
        {
            Text = "Ask before importing from unknown devices",
            Checked = _config.PromptOnUnknown,
            ForeColor = Theme.TEXT,
            BackColor = Theme.BG,
            AutoSize = false,
            Location = new Point(12, 10),
            Size = new Size(320, 22)
        };
        _promptCheck.CheckedChanged += (_, _) =>
        {
            _config.PromptOnUnknown = _promptCheck.Checked;
            // The config is saved on every toggle, not when the window closes.
            ConfigManager.SaveConfig(_config);
        };
        footer.Controls.Add(_promptCheck);

        _closeBtn = new Button
        {
            Text = "Close",
            FlatStyle = FlatStyle.Flat,
            BackColor = Theme.BG2,
            ForeColor = Theme.TEXT,
            Location = new Point(450, 8),
            Size = new Size(90, 26)
        };
        _closeBtn.Click += (_, _) => Close();
        footer.Controls.Add(_closeBtn);

        // Enable/disable remove and register buttons based on selection
        _devicesList.SelectedIndexChanged += (_, _) =>
            _removeBtn.Enabled = _devicesList.SelectedItems.Count > 0;
        _connectedList.SelectedIndexChanged += (_, _) =>
            _registerBtn.Enabled = _connectedList.SelectedItems.Count > 0;

        // Pressing Enter anywhere in the dialog acts as clicking Close.
        AcceptButton = _closeBtn;
    }

    private void BuildRetentionSection()
    {
        // The panel is added here but only brought to front at the end of this method. That places
        // it below the register button and above the footer, which is brought to front afterwards.
        var panel = new Panel { Dock = DockStyle.Top, Height = 150, BackColor = Theme.BG };
        Controls.Add(panel);

        var label = new Label
        {
            Text = "Photo retention (reclaim disk space)",
            Location = new Point(12, 8),
            Size = new Size(540, 22),
            ForeColor = Theme.ACCENT,
            BackColor = Theme.BG
        };
        panel.Controls.Add(label);

        _retentionCheck = new CheckBox
        {
            Text = "Auto-delete dated folders older than the selected age",
            Checked = _config.RetentionEnabled,
            Location = new Point(12, 32),
            Size = new Size(420, 22),
            ForeColor = Theme.TEXT,
            BackColor = Theme.BG
        };

        // DropDownList blocks typed input, so RetentionDays can only be set to one of the preset
        // day counts.
        _retentionCombo = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Location = new Point(440, 30),
            Size = new Size(105, 22),
            FlatStyle = FlatStyle.Flat,
            BackColor = Theme.BG2,
            ForeColor = Theme.TEXT,
            Enabled = _config.RetentionEnabled
        };
        // Items go in array order, so a combo index is also an index into RETENTION_PRESETS. The
        // change handler and RunSweepNow both rely on this.
        foreach (var (presetLabel, _) in RETENTION_PRESETS) _retentionCombo.Items.Add(presetLabel);
        // A saved day count that matches no preset falls back to index 3, "6 months" (180).
        // Because the change handler is attached below, this initial selection does not write to
        // the config. For example, a stored 45 stays 45 until the user picks a preset.
        var idx = Array.FindIndex(RETENTION_PRESETS, p => p.Days == _config.RetentionDays);
        _retentionCombo.SelectedIndex = idx >= 0 ? idx : 3; // default 6 months

        _retentionCheck.CheckedChanged += (_, _) =>
        {
            _config.RetentionEnabled = _retentionCheck.Checked;
            // Keeps the combo usable only while retention is on, the same rule as its initial
            // Enabled value.
            _retentionCombo.Enabled = _retentionCheck.Checked;
            ConfigManager.SaveConfig(_config);
        };
        _retentionCombo.SelectedIndexChanged += (_, _) =>
        {
            var i = _retentionCombo.SelectedIndex;
            // SelectedIndex is -1 when nothing is selected, so the guard keeps the array lookup in
            // range.
            if (i >= 0 && i < RETENTION_PRESETS.Length)
            {
                _config.RetentionDays = RETENTION_PRESETS[i].Days;
                ConfigManager.SaveConfig(_config);
            }
        };
        panel.Controls.Add(_retentionCheck);
        panel.Controls.Add(_retentionCombo);

        // Access-time tracking status.
        var tracking = _isAccessTrackingEnabled();
        _accessStatus = new Label
        {
            Location = new Point(12, 60),
            Size = new Size(420, 36),
            ForeColor = tracking ? Theme.TEXT_DIM : Theme.RED,
            BackColor = Theme.BG,
            Text = tracking
                ? "Access tracking: ON — folders age out by last open."
                : "Access tracking: OFF — folders age out by import date.\n(Enable for true last-access tracking; needs admin + restart.)"
        };
        panel.Controls.Add(_accessStatus);

        // Disabled when tracking is already on, so the enable flow is offered only while it is
        // off.
        _enableAccessBtn = new Button { Text = tracking ? "Access tracking enabled" : "Enable access tracking…", FlatStyle = FlatStyle.Flat, BackColor = Theme.BG2, ForeColor = Theme.TEXT, Location = new Point(440, 58), Size = new Size(105, 28), Enabled = !tracking };
        _enableAccessBtn.Click += (_, _) => EnableAccessTracking();
        panel.Controls.Add(_enableAccessBtn);

        // One-time sweep, run on demand.
        _sweepNowBtn = new Button
        {
            Text = "Run sweep now",
            FlatStyle = FlatStyle.Flat,
            BackColor = Theme.BG2,
            ForeColor = Theme.TEXT,
            Location = new Point(12, 104),
            Size = new Size(140, 30)
        };
        _sweepNowBtn.Click += (_, _) => RunSweepNow();
        panel.Controls.Add(_sweepNowBtn);

        var sweepHint = new Label
        {
            Location = new Point(162, 108),
            Size = new Size(380, 24),
            ForeColor = Theme.TEXT_DIM,
            BackColor = Theme.BG,
            Text = "Eligible folders go to the Recycle Bin (recoverable). Today's folder is always exempt."
        };
        panel.Controls.Add(sweepHint);

        panel.BringToFront();
    }

    private void EnableAccessTracking()
    {
        var confirm = MessageBox.Show(this,
            "Enable Windows access-time tracking?\n\n" +
            "This lets retention consider when folders were last opened, not just imported.\n\n" +
            "Windows will ask for administrator permission, and you'll need to restart your PC\n" +
            "for the change to fully take effect.",
            "Enable access tracking", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
        // Any answer other than OK, including closing the box, cancels before any system change is
        // attempted.
        if (confirm != DialogResult.OK) return;

        if (AccessTimeTracker.TryEnable())
        {
            MessageBox.Show(this, "Access-time tracking has been enabled.\n\nRestart your PC for it to take full effect.",
                "Enabled", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // On success the label and button are updated in place. The tracking flag read at
            // build time is not read again.
            _accessStatus.Text = "Access tracking: ON (after restart) — folders age out by last open.";
            _accessStatus.ForeColor = Theme.TEXT_DIM;
            _enableAccessBtn.Enabled = false;
            _enableAccessBtn.Text = "Enabled (restart)";
        }
        else
        {
            // On failure the controls are left untouched, so the button stays enabled for another
            // attempt.
            MessageBox.Show(this, "Couldn't enable access tracking — the admin prompt was cancelled or failed.\nRetention will keep using import date, which still works fine.",
                "Not enabled", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void RunSweepNow()
    {
        // The prompt names the combo's current preset. It falls back to the raw day count only
        // when no preset is selected.
        var selected = _retentionCombo.SelectedIndex >= 0
            ? RETENTION_PRESETS[_retentionCombo.SelectedIndex].Label
            : $"{_config.RetentionDays} days";

        // The sweep can still run while retention is off; only the wording of the confirmation
        // changes.
        var confirm = MessageBox.Show(this,
            _config.RetentionEnabled
                ? $"Run a retention sweep now?\n\nFolders older than {selected} (by last activity) will be sent to the Recycle Bin."
                : $"Retention is currently off.\n\nRun a one-time sweep now anyway, deleting folders older than {selected}?",
            "Run sweep", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (confirm != DialogResult.Yes) return;

        // The button is disabled and relabeled during the call; the finally block restores it
        // whether the sweep returns or throws.
        _sweepNowBtn.Enabled = false;
        _sweepNowBtn.Text = "Sweeping…";
        try
        {
            var (deleted, freed) = _runSweepNow();
            MessageBox.Show(this,
                deleted > 0
                    ? $"Sweep complete.\n\nRecycled {deleted} folder(s), reclaimed {FileSize.Format(freed)}.\nThey're in the Recycle Bin if you need them back."
                    : "Sweep complete. Nothing was eligible for deletion.",
                "Sweep result", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // A thrown exception is reported in a message box instead of escaping the click
            // handler.
            MessageBox.Show(this, "Sweep failed: " + ex.Message, "Sweep error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            _sweepNowBtn.Enabled = true;
            _sweepNowBtn.Text = "Run sweep now";
        }
    }

    private void PopulateDevices()
    {
        // BeginUpdate and EndUpdate suspend redrawing while the list is cleared and rebuilt.
        _devicesList.BeginUpdate();
        _devicesList.Items.Clear();
        foreach (var d in _registry.All)
        {
            var item = new ListViewItem(d.Name);
            item.SubItems.Add(d.Kind);
            item.SubItems.Add(d.AddedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
            // Only the tail of the id is shown. The full id goes in Tag, which is what
            // RemoveSelected reads back.
            item.SubItems.Add(TruncateTail(d.Id, 6));
            item.Tag = d.Id;
            item.ForeColor = Theme.TEXT;
            _devicesList.Items.Add(item);
        }
        _devicesList.EndUpdate();
    }

    private void PopulateConnected()
    {
        _connectedList.BeginUpdate();
        _connectedList.Items.Clear();
        try
        {
            var connected = _getConnected();
            // The comparison ignores case, so a connected id that differs from a registered one
            // only in letter case is treated as registered and hidden.
            var registered = new HashSet<string>(_registry.All.Select(d => d.Id), StringComparer.OrdinalIgnoreCase);
            foreach (var dev in connected)
            {
                if (registered.Contains(dev.Id)) continue;
                var item = new ListViewItem(dev.DisplayName);
                item.SubItems.Add(dev.Kind);
                item.SubItems.Add(dev.Id);
                // The whole DeviceIdentity is stored so RegisterSelected can pass its id, display
                // name and kind to the registry.
                item.Tag = dev;
                // Kinds containing "weak", in any letter case, are drawn in the dimmer text color.
                item.ForeColor = dev.Kind.Contains("weak", StringComparison.OrdinalIgnoreCase)
                    ? Theme.TEXT_DIM : Theme.TEXT;
                _connectedList.Items.Add(item);
            }
        }
        catch
        {
            // Swallow — a stale snapshot must not crash the Settings window
        }
        // EndUpdate sits outside the try block, so redrawing resumes even after a swallowed
        // exception, which may leave the list empty or partly filled.
        _connectedList.EndUpdate();
    }

    private void RemoveSelected()
    {
        // Each guard returns silently: no selection, a Tag that is not a string, or an id the
        // registry no longer finds.
        if (_devicesList.SelectedItems.Count == 0) return;
        var id = _devicesList.SelectedItems[0].Tag as string;
        if (id == null) return;
        var device = _registry.Find(id);
        if (device == null) return;
        var confirm = MessageBox.Show(this,
            $"Remove '{device.Name}' from registered devices?\n\nIt will no longer import automatically.",
            "Remove device", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (confirm != DialogResult.Yes) return;
        _registry.Remove(id);
        _registry.Save();
        // Only the registered list is rebuilt here; the connected list keeps its current rows.
        PopulateDevices();
    }

    private void RegisterSelected()
    {
        if (_connectedList.SelectedItems.Count == 0) return;
        if (_connectedList.SelectedItems[0].Tag is not DeviceIdentity dev) return;
        _registry.Register(dev.Id, dev.DisplayName, dev.Kind);
        _registry.Save();
        // Both lists are rebuilt, so the device moves from the connected list to the registered
        // one. PopulateConnected takes a fresh snapshot through the callback.
        PopulateDevices();
        PopulateConnected();
    }

    /// <summary>Last <paramref name="n"/> characters of a string, for compact display.</summary>
    private static string TruncateTail(string s, int n)
    {
        // Null, empty or short strings come back unchanged. For example, with n = 6,
        // "ABCDEF123456" (12 characters) gives Substring(6), which is "123456".
        if (string.IsNullOrEmpty(s) || s.Length <= n) return s;
        return s.Substring(s.Length - n);
    }
}
