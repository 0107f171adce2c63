/*
 * Runs the app as a tray icon with a small borderless, topmost toast window that opens in the
 * bottom-right corner of the screen's working area. The constructor loads the config and builds
 * the tray menu. When the form is first shown, it hides itself, runs the welcome dialog on a first
 * launch, and then calls StartMonitor. StartMonitor builds the device registry, the importer, a
 * filesystem source and an MTP source, and hands them to an ImportCoordinator. The coordinator
 * raises its events off the UI thread, so each handler marshals over before it updates the status
 * label, the toast and the log. A timer hides the toast 4 seconds after it is armed, but not while
 * an import is running.
 */
using System.ComponentModel;
using System.Diagnostics;
using AutoIngest.Core;
using AutoIngest.Engine;

namespace AutoIngest.App;

public class MainForm : Form
{
    /// <summary>
    /// Stays unset until StartMonitor runs from the Shown handler, so code that can run earlier
    /// reaches it through null-conditional calls.
    /// </summary>
    private ImportCoordinator _coordinator = null!;
    private DeviceRegistry _registry = null!;
    private readonly ImageConverter _converter;
    /// <summary>
    /// One instance is shared with the registry, the importer, the coordinator and the dialogs;
    /// tray toggles change it in place and save it straight away.
    /// </summary>
    private AppConfig _config;

    /// <summary>
    /// Set from whether a config existed before LoadConfig ran; the Shown handler uses it to decide
    /// whether to show the welcome dialog.
    /// </summary>
    private bool _firstLaunch;
    private NotifyIcon trayIcon = null!;
    private ContextMenuStrip trayMenu = null!;
    private System.Drawing.Bitmap? _trayBitmap;
    private System.Windows.Forms.Timer _hideTimer = null!;

    /// <summary>
    /// Set and cleared by coordinator event handlers on the thread that raised them, and read by
    /// the hide timer's Tick on the UI thread.
    /// </summary>
    private bool _importing;
    private const int HIDE_DELAY_MS = 4000;

    private const string APP_NAME = "AutoIngest";
    private const int TOAST_MARGIN = 12;

    private static readonly Color CLR_BG      = Theme.BG;
    private static readonly Color CLR_BG2     = Theme.BG2;
    private static readonly Color CLR_TEXT    = Theme.TEXT;
    private static readonly Color CLR_TEXT_DIM = Theme.TEXT_DIM;
    private static readonly Color CLR_ACCENT  = Theme.ACCENT;
    private static readonly Color CLR_GREEN   = Theme.GREEN;
    private static readonly Color CLR_RED     = Theme.RED;

    public MainForm()
    {
        InitializeComponent();

        // In the designer only the layout is built, so no config, tray icon or timer is created
        // there.
        if (LicenseManager.UsageMode == LicenseUsageMode.Designtime) return;

        _converter = new ImageConverter();
        _firstLaunch = !ConfigManager.ConfigExists;
        _config = ConfigManager.LoadConfig();

        _hideTimer = new System.Windows.Forms.Timer { Interval = HIDE_DELAY_MS };
        // Acts as a one-shot timer: it stops itself and hides the toast unless an import is
        // running, in which case the toast stays until ImportDone or ImportError re-arms it.
        _hideTimer.Tick += (_, _) =>
        {
            _hideTimer.Stop();
            if (!_importing) Hide();
        };

        BuildTrayIcon();
        WireMonitorEvents();

        Shown += (_, _) =>
        {
            Hide(); // always start hidden — tray only
            // StartMonitor runs only after the modal welcome dialog returns, so choices made there
            // are already in _config when the coordinator is built.
            if (_firstLaunch)
            {
                try
                {
                    using var welcome = new WelcomeForm(_config);
                    welcome.ShowDialog(this);
                    RefreshTrayIcon();
                }
                catch (Exception ex)
                {
                    Log($"Setup wizard skipped: {ex.Message}", CLR_RED);
                    // If the wizard throws, setup is still marked complete and saved, so the app
                    // carries on with the loaded settings.
                    _config.SetupCompleted = true;
                    ConfigManager.SaveConfig(_config);
                }
            }
            StartMonitor();
        };

        FormClosing += MainForm_FormClosing;
        Visible = false;
        WindowState = FormWindowState.Minimized;
    }

    private void StartMonitor()
    {
        Debug.Assert(_config != null);

        _registry = new DeviceRegistry(_config);
        var importer = new DeviceImporter(_converter, _config);
        var sources  = new List<IDeviceSource>
        {
            new SDCardMonitor(),                  // filesystem volumes (SD cards, USB pens)
            new MtpDeviceSource(() => _config.DeleteFromPhoneAfterImport), // phones/cameras over USB
        };
        _coordinator = new ImportCoordinator(importer, _registry, _config, sources);

        WireRuntimeMonitorEvents();
        _coordinator.ResolveUnknownDevice += ResolveUnknownDevice;

        // With AutoImport off, the coordinator and registry still exist, so Settings and Reset
        // work, but it never receives Start.
        if (_config.AutoImport) _coordinator.Start();

        Log("AutoIngest ready.", CLR_ACCENT);
        if (_registry.All.Count > 0)
            Log($"{_registry.All.Count} device(s) registered. Insert one to begin.", CLR_TEXT_DIM);
        else
            Log("No devices registered yet. Insert a device to approve it.", CLR_TEXT_DIM);
    }

    // Called on a background thread from the monitor — must marshal to UI thread
    private UnknownDeviceResolution ResolveUnknownDevice(DeviceIdentity device)
    {
        // Invoke blocks the monitor thread until the user answers the message box, then returns
        // the boxed resolution, which is cast back here.
        if (InvokeRequired)
            return (UnknownDeviceResolution)Invoke(ResolveUnknownDevice, [device]);

        lblStatus.Text = "●  New device: " + device.DisplayName;
        lblStatus.ForeColor = CLR_ACCENT;
        ShowToast();
        ArmAutoHide();

        // Any device kind containing "weak" in any case gets a warning suffix shown in the Type
        // line of the prompt.
        string weakWarning = device.Kind.Contains("weak", StringComparison.OrdinalIgnoreCase)
            ? $"{device.Kind} — id may be unreliable"
            : device.Kind;

        DialogResult result = MessageBox.Show(this,
            $"A new device was connected:\n\n" +
            $"  {device.DisplayName}\n" +
            $"  Type: {weakWarning}\n\n" +
            "Register it so it imports automatically from now on?\n\n" +
            "  Yes        = Register & import\n" +
            "  No         = Import this once only\n" +
            "  Cancel     = Ignore this session",
            "New device — AutoIngest",
            MessageBoxButtons.YesNoCancel,
            MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button1);

        // Any result other than Yes or No, including Cancel from closing the box, maps to Ignore.
        return result switch
        {
            DialogResult.Yes    => UnknownDeviceResolution.RegisterAndImport,
            DialogResult.No     => UnknownDeviceResolution.ImportOnce,
            _ => UnknownDeviceResolution.Ignore,
        };
    }

    private void ShowToast()
    {
        // A form that has never been laid out can report a zero size, so the preferred size fills
        // in whichever dimension is zero.
        if (Width == 0 || Height == 0)
        {
            PerformLayout();
            var sz = PreferredSize;
            if (Width  == 0) Width  = sz.Width;
            if (Height == 0) Height = sz.Height;
        }

        var screen = Screen.GetWorkingArea(this);
        if (screen.IsEmpty)
            screen = Screen.PrimaryScreen?.WorkingArea ?? SystemInformation.WorkingArea;

        int w = Width, h = Height;
        // For a 340x170 form on a 1920x1040 working area this gives x = 1920 - 340 - 12 = 1568 and
        // y = 1040 - 170 - 12 = 858.
        int x = screen.Right - w - TOAST_MARGIN;
        int y = screen.Bottom - h - TOAST_MARGIN;

        // The later right and bottom checks run after these, so a form wider or taller than the
        // area ends up aligned to the right or bottom margin.
        if (x < screen.Left + TOAST_MARGIN) x = screen.Left + TOAST_MARGIN;
        if (y < screen.Top + TOAST_MARGIN) y = screen.Top + TOAST_MARGIN;
        if (x + w > screen.Right - TOAST_MARGIN) x = screen.Right - w - TOAST_MARGIN;
        if (y + h > screen.Bottom - TOAST_MARGIN) y = screen.Bottom - h - TOAST_MARGIN;

        // Stops any pending hide so the toast just placed is not hidden mid-update; callers that
        // want it to disappear call ArmAutoHide afterwards.
        _hideTimer?.Stop();

        if (!Visible)
        {
            SetBounds(x, y, w, h);
            Show();
            // Restores Normal because the constructor left the form Minimized.
            WindowState = FormWindowState.Normal;
        }
        else
        {
            SetBounds(x, y, w, h);
        }
    }

    /// <summary>
    /// Stopping before starting restarts the countdown from the full HIDE_DELAY_MS rather than from
    /// where it was.
    /// </summary>
    private void ArmAutoHide()
    {
        _hideTimer?.Stop();
        _hideTimer?.Start();
    }

    private void WireMonitorEvents() { }

    private void WireRuntimeMonitorEvents()
    {
        Debug.Assert(_coordinator != null);
        var c = _coordinator;
        c.DriveFound += (_, label) =>
        {
            // Set before marshalling so the hide timer sees the import as running even if its Tick
            // is queued before this UI update.
            _importing = true;
            SafeInvoke(() =>
            {
                lblStatus.Text = "●  Reading " + label;
                lblStatus.ForeColor = CLR_ACCENT;
                ShowToast();
            });
            Log("Drive found: " + label, CLR_ACCENT);
        };
        // The color is left unchanged, so progress keeps the accent color set by DriveFound.
        c.ImportProgress += (current, total, filename) =>
        {
            SafeInvoke(() =>
            {
                lblStatus.Text = $"●  {current}/{total}: {filename}";
                ShowToast();
            });
        };
        c.ImportDone += (moved, converted, sizeStr, destFolder) =>
        {
            _importing = false;
            SafeInvoke(() =>
            {
                lblStatus.Text = $"✓  Done — {moved} moved, {converted} converted ({sizeStr})";
                lblStatus.ForeColor = CLR_GREEN;
                ShowToast();
                ArmAutoHide();
            });
            Log($"Import complete: {moved} moved, {converted} converted, {sizeStr} total -> {destFolder}", CLR_GREEN);
        };
        c.ImportError += msg =>
        {
            _importing = false;
            SafeInvoke(() => { ShowToast(); ArmAutoHide(); });
            Log("Error: " + msg, CLR_RED);
        };
        // The coordinator passes colors as strings; anything ParseHexColor rejects falls back to
        // the normal text color.
        c.LogMessage += (msg, color) =>
        {
            Log(msg, ParseHexColor(color) ?? CLR_TEXT);
        };
    }

    private void SafeInvoke(Action action)
    {
        // Events that arrive before the handle exists or after disposal are dropped, and disposal
        // races during shutdown are swallowed.
        if (IsDisposed || !IsHandleCreated) return;
        try
        {
            if (InvokeRequired) Invoke(action);
            else action();
        }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
    }

    private void Log(string msg, Color color)
    {
        // The on-screen line is timestamped, while FileLogger receives the bare message.
        string line = $"[{DateTime.Now:HH:mm:ss}] {msg}\n";
        FileLogger.Log(msg);
        if (txtLog.InvokeRequired)
            txtLog.Invoke(() => AppendLog(line, color));
        else
            AppendLog(line, color);
    }

    private void AppendLog(string text, Color color)
    {
        // The caret moves to the end before the color is set, so the color applies only to the
        // appended text; resetting it afterwards keeps later text from inheriting it.
        txtLog.SelectionStart = txtLog.TextLength;
        txtLog.SelectionColor = color;
        txtLog.AppendText(text);
        txtLog.SelectionColor = CLR_TEXT;
        txtLog.ScrollToCaret();
    }

    private static Color? ParseHexColor(string hex)
    {
        // Reads only the first six hex digits after '#', so any characters after them are ignored.
        // For example, "#1E90FF" gives r=30, g=144, b=255; a non-hex digit throws FormatException
        // and returns null.
        if (hex.Length < 7 || hex[0] != '#') return null;
        try
        {
            int r = int.Parse(hex.Substring(1, 2), System.Globalization.NumberStyles.HexNumber);
            int g = int.Parse(hex.Substring(3, 2), System.Globalization.NumberStyles.HexNumber);
            int b = int.Parse(hex.Substring(5, 2), System.Globalization.NumberStyles.HexNumber);
            return Color.FromArgb(r, g, b);
        }
        catch (FormatException) { return null; }
        catch (OverflowException) { return null; }
    }

    private void BuildTrayIcon()
    {
        trayMenu = new ContextMenuStrip { BackColor = CLR_BG2, ForeColor = CLR_TEXT, Renderer = new DarkMenuRenderer() };
        var miStatus = new ToolStripMenuItem("Show status"); miStatus.Click += (_, _) => ShowToast();
        var miOpen = new ToolStripMenuItem("Open import folder"); miOpen.Click += (_, _) => OpenImportFolder();
        var miSettings = new ToolStripMenuItem("Settings…"); miSettings.Click += (_, _) => OpenSettings();
        var miReset = new ToolStripMenuItem("Reset drive memory"); miReset.Click += (_, _) =>
        {
            _coordinator?.ResetMemory();
            Log("Drive memory cleared. All devices will be re-scanned.", CLR_ACCENT);
        };

        // Options — autostart plus other misc toggles
        var miOptions = new ToolStripMenuItem("Options");
        // CheckOnClick flips Checked before Click fires, so each handler reads the new state and
        // saves it.
        var miAutoOrient = new ToolStripMenuItem("Auto-orient (EXIF)") { Checked = _config.AutoOrient, CheckOnClick = true };
        miAutoOrient.Click += (_, _) => { _config.AutoOrient = miAutoOrient.Checked; ConfigManager.SaveConfig(_config); Log($"Auto-orient {(miAutoOrient.Checked ? "enabled" : "disabled")} — applies to next import.", CLR_ACCENT); };
        var miStripExif = new ToolStripMenuItem("Strip metadata (EXIF/GPS)") { Checked = _config.StripExif, CheckOnClick = true };
        miStripExif.Click += (_, _) => { _config.StripExif = miStripExif.Checked; ConfigManager.SaveConfig(_config); Log($"Metadata stripping {(miStripExif.Checked ? "enabled" : "disabled")} — applies to next import.", CLR_ACCENT); };
        // Phone deletion is opt-in and privacy/safety-sensitive, so it gets a confirm dialog on
        // enable (unlike the lower-stakes metadata/orientation toggles). Disabling needs no prompt.
        var miPhoneDelete = new ToolStripMenuItem("Delete from phone after import") { Checked = _config.DeleteFromPhoneAfterImport, CheckOnClick = true };
        miPhoneDelete.Click += (_, _) =>
        {
            // The prompt appears only when switching from off to on; declining resets the check
            // box and returns without saving.
            if (miPhoneDelete.Checked && !_config.DeleteFromPhoneAfterImport)
            {
                DialogResult confirm = MessageBox.Show(this,
                    "Delete from phone after import?\n\n" +
                    "When this is on, a phone's photo originals are PERMANENTLY removed after the local copy is verified. " +
                    "Phones have no Recycle Bin over MTP — this cannot be undone.\n\n" +
                    "SD/USB cards are unaffected (they always moved).\n\nEnable anyway?",
                    "Delete from phone after import",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (confirm != DialogResult.Yes) { miPhoneDelete.Checked = false; return; }
            }
            _config.DeleteFromPhoneAfterImport = miPhoneDelete.Checked;
            ConfigManager.SaveConfig(_config);
            Log($"Phone delete {(miPhoneDelete.Checked ? "enabled" : "disabled")} — applies to next phone import. SD/USB unaffected.", CLR_ACCENT);
        };

        // Branding — own toggle + designer
        var miBranding    = new ToolStripMenuItem("Branding");
        var miBrandingToggle = new ToolStripMenuItem("Enabled") { Checked = _config.Branding.Enabled, CheckOnClick = true };
        miBrandingToggle.Click += (_, _) =>
        {
            _config.Branding.Enabled = miBrandingToggle.Checked;
            ConfigManager.SaveConfig(_config);
            Log($"Branding {(miBrandingToggle.Checked ? "enabled" : "disabled")} — applies to next import.", CLR_ACCENT);
            RefreshTrayIcon();
        };
        var miEditBranding = new ToolStripMenuItem("Edit branding…"); miEditBranding.Click += (_, _) =>
        {
            _hideTimer?.Stop();
            using var bForm = new BrandingForm(_config);
            bForm.ShowDialog(this);
            // The dialog edits the shared _config, so the check box and tray icon are re-read from
            // it after the dialog closes.
            miBrandingToggle.Checked = _config.Branding.Enabled; // refresh in case the dialog changed it
            RefreshTrayIcon(); // reflect a changed asset or enabled state in the tray icon
        };
        miBranding.DropDownItems.AddRange(new ToolStripItem[] { miBrandingToggle, new ToolStripSeparator(), miEditBranding });

        var miAutostart = new ToolStripMenuItem("Start with Windows")
        {
            Checked     = AutostartManager.IsEnabled,
            CheckOnClick = false,    // we drive the toggle ourselves
        };
        // Checked changes only after Enable or Disable returns, so a failure leaves it showing the
        // previous state.
        miAutostart.Click += (_, _) =>
        {
            // Toggle: enable → disable, disable → enable. No confirm dialog.
            // Errors still surface.
            if (miAutostart.Checked)
            {
                try
                {
                    AutostartManager.Disable();
                    miAutostart.Checked = false;
                    Log("Removed from Startup. AutoIngest won't start at login.", CLR_ACCENT);
                }
                catch (Exception ex)
                {
                    ShowToast();
                    Log($"Couldn't disable autostart: {ex.Message}", CLR_RED);
                }
            }
            else
            {
                try
                {
                    var firstInstall = AutostartManager.Enable();
                    miAutostart.Checked = true;
                    Log(firstInstall
                        ? $"Installed to {AutostartManager.StableHome} and added to Startup. Starts at next login."
                        : "Added to Startup (already installed). Starts at next login.",
                        CLR_GREEN);
                }
                catch (Exception ex)
                {
                    ShowToast();
                    Log($"Couldn't enable autostart: {ex.Message}", CLR_RED);
                    MessageBox.Show(this,
                        "Couldn't set up autostart:\n\n" + ex.Message +
                        "\n\nThis usually means antivirus blocked the Startup shortcut, " +
                        "or the destination folder isn't writable.",
                        "Autostart", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // After a failed enable, the check mark is re-read from AutostartManager so it
                    // matches whatever state it reports.
                    miAutostart.Checked = AutostartManager.IsEnabled;
                }
            }
        };

        miOptions.DropDownItems.AddRange(new ToolStripItem[] { miAutoOrient, miStripExif, miPhoneDelete, miBranding, miAutostart });
        // Keep the autostart check state honest when the menu opens.
        trayMenu.Opened += (_, _) => miAutostart.Checked = AutostartManager.IsEnabled;

        var miAbout = new ToolStripMenuItem("About"); miAbout.Click += (_, _) =>
            MessageBox.Show("AutoIngest\nCamera photo importer for ecommerce workflows\n\nAuthor: Sample Author\nEmail:  info@vendor.example\nWeb:    https://vendor.example\n\nC# / .NET 8 / Magick.NET\n\nLicensed under the MIT License.\nSee https://opensource.org/license/MIT/", "About AutoIngest", MessageBoxButtons.OK, MessageBoxIcon.Information);
        var miExit = new ToolStripMenuItem("Exit"); miExit.Click += (_, _) => ExitApplication();
        trayMenu.Items.AddRange(new ToolStripItem[] { miStatus, miOpen, miSettings, miReset, miOptions, new ToolStripSeparator(), miAbout, new ToolStripSeparator(), miExit });

        // The bitmap is kept so RefreshTrayIcon can dispose it once a replacement is in place.
        _trayBitmap = TrayIconFactory.Build(_config.Branding, _config);
        trayIcon = new NotifyIcon { Text = APP_NAME, Visible = true, ContextMenuStrip = trayMenu };
        SetTrayIcon(_trayBitmap);
        // Only the left button toggles the toast here; right clicks open the context menu set on
        // the icon.
        trayIcon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                if (Visible) Hide(); else { ShowToast(); ArmAutoHide(); }
            }
        };
        trayIcon.DoubleClick += (_, _) => ShowToast();
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint handle);

    /// <summary>
    /// Holds the handle the tray currently shows, because Icon.FromHandle does not take ownership
    /// and the handle must be destroyed explicitly.
    /// </summary>
    private nint _currentIconHandle = IntPtr.Zero;

    private void SetTrayIcon(System.Drawing.Bitmap bmp)
    {
        if (trayIcon == null || bmp == null) return;
        // If assigning the icon fails, the new handle is destroyed and the old icon stays. On
        // success, the previous handle is destroyed only after the tray has switched away from it.
        nint hIcon = bmp.GetHicon();
        try { trayIcon.Icon = System.Drawing.Icon.FromHandle(hIcon); }
        catch { DestroyIcon(hIcon); return; }
        if (_currentIconHandle != IntPtr.Zero) DestroyIcon(_currentIconHandle);
        _currentIconHandle = hIcon;
    }

    private void RefreshTrayIcon()
    {
        if (trayIcon == null) return;
        var fresh = TrayIconFactory.Build(_config.Branding, _config);
        var old = _trayBitmap;
        _trayBitmap = fresh;
        SetTrayIcon(fresh);
        // The old bitmap is disposed only after the tray has switched to the icon built from the
        // new one.
        try { old?.Dispose(); } catch { }
    }

    private static void OpenImportFolder()
    {
        // Opens the folder under Pictures named after today's date, falls back to Pictures itself,
        // and shows a message if neither exists.
        string today    = DateTime.Now.ToString("yyyy-MM-dd");
        string picturesPath = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        string path    = Path.Combine(picturesPath, today);
        string target = Directory.Exists(path) ? path
                      : Directory.Exists(picturesPath) ? picturesPath
                      : "";
        if (target != "")
            Process.Start("explorer.exe", target);
        else
            MessageBox.Show("No Pictures folder found.", APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void OpenSettings()
    {
        _hideTimer?.Stop();
        // The lambdas are read each time the dialog needs them, so it sees the coordinator's
        // current state. Settings can open before Shown has run StartMonitor (while the welcome
        // dialog is up): the registry then wraps the same _config, and the connected list is empty.
        using var form = new SettingsForm(_registry ??= new DeviceRegistry(_config), _config,
                                          () => _coordinator?.GetCurrentlyConnected() ?? new List<DeviceIdentity>(),
                                          () => _coordinator?.IsAccessTimeTrackingEnabled ?? false,
                                          () => (_coordinator ?? throw new InvalidOperationException("monitoring has not started yet.")).RunRetentionSweepNow());
        form.ShowDialog(this);
    }

    private void ExitApplication()
    {
        // Releases the icon handle and hides the tray icon before exiting, then stops the
        // coordinator before Application.Exit.
        if (_currentIconHandle != IntPtr.Zero) { DestroyIcon(_currentIconHandle); _currentIconHandle = IntPtr.Zero; }
        trayIcon.Visible = false;
        _coordinator?.Stop();
        Application.Exit();
    }

    private void MainForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        // User and owner closes only hide the form, so the app stays in the tray; other close
        // reasons, such as Application.Exit, go through.
        if (e.CloseReason == CloseReason.UserClosing || e.CloseReason == CloseReason.FormOwnerClosing)
        {
            e.Cancel = true;
            Hide();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Disposes the tray bitmap, hide timer, coordinator and designer components when the
            // form is disposed.
            _trayBitmap?.Dispose();
            _hideTimer?.Dispose();
            _coordinator?.Dispose();
            components?.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    private IContainer components = null!;

    private System.Windows.Forms.Panel pnlToast = null!;
    private System.Windows.Forms.Label lblTitle = null!;
    private System.Windows.Forms.Label lblStatus = null!;
    private System.Windows.Forms.RichTextBox txtLog = null!;

    /// <summary>
    /// Docked controls are laid out in reverse order of adding, so the title sits at the top, the
    /// status label below it, and the log fills the rest. The form is borderless, topmost, kept out
    /// of the taskbar and positioned manually, which lets ShowToast place it.
    /// </summary>
    private void InitializeComponent()
    {
        pnlToast = new Panel();
        txtLog = new RichTextBox();
        lblStatus = new Label();
        lblTitle = new Label();
        pnlToast.SuspendLayout();
        SuspendLayout();

        pnlToast.BackColor = Color.FromArgb(30, 30, 30);
        pnlToast.BorderStyle = BorderStyle.FixedSingle;
        pnlToast.Controls.Add(txtLog);
        pnlToast.Controls.Add(lblStatus);
        pnlToast.Controls.Add(lblTitle);
        pnlToast.Dock = DockStyle.Fill;
        pnlToast.Location = new Point(0, 0);
        pnlToast.Name = "pnlToast";
        pnlToast.Size = new Size(340, 170);
        pnlToast.TabIndex = 0;

        txtLog.BackColor = Color.FromArgb(20, 20, 20);
        txtLog.BorderStyle = BorderStyle.None;
        txtLog.Dock = DockStyle.Fill;
        txtLog.Font = new Font("Consolas", 8F);
        txtLog.ForeColor = Color.FromArgb(224, 224, 224);
        txtLog.Location = new Point(0, 48);
        txtLog.Name = "txtLog";
        txtLog.ReadOnly = true;
        txtLog.ScrollBars = RichTextBoxScrollBars.Vertical;
        txtLog.Size = new Size(338, 121);
        txtLog.TabIndex = 2;
        txtLog.Text = "";

        lblStatus.BackColor = Color.FromArgb(30, 30, 30);
        lblStatus.Dock = DockStyle.Top;
        lblStatus.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblStatus.ForeColor = Color.FromArgb(88, 166, 255);
        lblStatus.Location = new Point(0, 24);
        lblStatus.Name = "lblStatus";
        lblStatus.Padding = new Padding(10, 2, 10, 2);
        lblStatus.Size = new Size(338, 24);
        lblStatus.TabIndex = 1;
        lblStatus.Text = "●  Idle — insert an SD card or USB drive";
        lblStatus.TextAlign = ContentAlignment.MiddleLeft;

        lblTitle.BackColor = Color.FromArgb(42, 42, 42);
        lblTitle.Dock = DockStyle.Top;
        lblTitle.Font = new Font("Segoe UI", 8.25F, FontStyle.Bold);
        lblTitle.ForeColor = Color.FromArgb(224, 224, 224);
        lblTitle.Location = new Point(0, 0);
        lblTitle.Name = "lblTitle";
        lblTitle.Padding = new Padding(10, 4, 10, 4);
        lblTitle.Size = new Size(338, 24);
        lblTitle.TabIndex = 0;
        lblTitle.Text = APP_NAME;
        lblTitle.TextAlign = ContentAlignment.MiddleLeft;

        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        BackColor = Color.FromArgb(30, 30, 30);
        ClientSize = new Size(340, 170);
        Controls.Add(pnlToast);
        ForeColor = Color.FromArgb(224, 224, 224);
        FormBorderStyle = FormBorderStyle.None;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "MainForm";
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        Text = APP_NAME;
        TopMost = true;

        pnlToast.ResumeLayout(false);
        ResumeLayout(false);
    }

    #endregion
}
