/*
 * Builds and runs the app's single window. The constructor loads Settings and then creates and
 * starts the services in dependency order: the process monitor first, then the FPS tracker that
 * reads its GamePid, then the raid watcher with its recorder. After that it fills each tab from
 * the settings and the services. Feature handlers call static service classes directly and write
 * their (ok, message) results into status text blocks, while _loading stops selection and slider
 * handlers from acting when code itself changes a control. A one-second DispatcherTimer samples
 * metrics for the current session and refreshes warnings every fifth tick, and Closing stops
 * everything and saves settings.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using EFT_FPS_PLZ.Services;
using EFT_FPS_PLZ.ViewModels;
using Microsoft.Win32;

namespace EFT_FPS_PLZ;

/// <summary>
/// The one window: creates the app's services, sets them going and offers each feature. Work from
/// service threads reaches the controls through Dispatcher.BeginInvoke.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Process names that serve both as keys for _settings.GetProfile and as the Tag values of the
    /// cmbGame items.
    /// </summary>
    private const string Eft = "EscapeFromTarkov";
    private const string Arena = "EscapeFromTarkovArena";

    private readonly Settings _settings;
    private readonly HardwareMetrics _metrics;
    private readonly ProcessMonitor _monitor;
    private readonly FpsTrackerService _tracker;
    private readonly RaidLifecycleWatcher _watcher;
    /// <summary>
    /// A DispatcherTimer raises Tick on the UI thread, so Timer_Tick can touch controls without
    /// going through the Dispatcher.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Detected in a field initializer, so it is ready before the constructor body builds _tuner
    /// and before the tune handler asks it for affinity masks.
    /// </summary>
    private readonly CpuInfo _cpu = CpuInfo.Detect();
    private readonly AffinityTunerEngine _tuner;
    /// <summary>
    /// Non-null only while an auto-tune run is in progress; BtnTuneStart_Click and Timer_Tick both
    /// test it so a second run cannot start alongside the first.
    /// </summary>
    private CancellationTokenSource? _tuneCts;
    /// <summary>
    /// Set by the browse dialog and left set after an import, so the same file can be imported
    /// again with different categories ticked.
    /// </summary>
    private string? _importPath;
    /// <summary>
    /// While true, the selection and slider handlers return early, so code that fills or resets
    /// controls does not write settings or apply changes.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Holds whether the last tick saw the game running, so that EndSession is called once on the
    /// change from running to stopped rather than on every idle tick.
    /// </summary>
    private bool _sessionActive;
    /// <summary>
    /// Counts timer ticks; every fifth one triggers the warnings refresh.
    /// </summary>
    private int _ticks;

    public MainWindow()
    {
        InitializeComponent();

        // Loaded first, because the monitor, the watcher and every Init method read from it.
        _settings = Settings.Load();
        _metrics = new HardwareMetrics();
        _monitor = new ProcessMonitor(_settings);
        _monitor.Start();
        // The pid is passed as a delegate, so the tracker reads the monitor's current GamePid each
        // time rather than a value fixed here, when no game may be running yet.
        _tracker = new FpsTrackerService(_metrics, () => _monitor.GamePid, Log);
        _tracker.Start();
        _watcher = new RaidLifecycleWatcher(_settings, Log);
        var recorder = new RaidFpsRecorder(_watcher, _tracker);
        // The recorder can raise RaidRecorded from a service thread, so the list refresh is queued
        // onto the UI thread.
        recorder.RaidRecorded += _ => Dispatcher.BeginInvoke(new Action(() => RefreshRaids(false)));
        _watcher.Start();
        RaidHistoryCache.ClearStalePreliminaryFps();
        // Runs before any vibrance slider change can reach SetLevel.
        NvidiaDigitalVibrance.CaptureDefault();
        // Reapplies legacy sharpening at start-up when the saved setting asks for it.
        NvidiaLegacySharpening.EnforceIfEnabled(_settings.LegacySharpeningEnabled);
        // An automatic backup of the preset game's settings is taken at each start, but only when
        // the game is closed and its settings folder exists. It is written to GetAutoBackupPath,
        // the same path BtnRestoreAutoBackup_Click later imports from.
        if (!EftSettingsManager.IsGameRunning(PresetGame) && Directory.Exists(EftSettingsManager.GetSettingsFolder(PresetGame)))
            EftSettingsManager.Export(PresetGame, EftSettingsManager.GetAutoBackupPath(PresetGame),
                new PresetManifest { Name = "Auto-backup", Creator = "EFT FPS PLZ", Game = PresetGame, CreatedUtc = DateTime.UtcNow.ToString("o") });

        _tuner = new AffinityTunerEngine(_cpu, _monitor, new RTSSSharedMemory(), _metrics);
        // Progress is reported from the Task.Run thread used by BtnTuneStart_Click, so the text
        // update is queued onto the UI thread.
        _tuner.ProgressChanged += (step, total, label) => Dispatcher.BeginInvoke(new Action(() =>
            txtTuneProgress.Text = string.Format(L("TuneProgress"), step, total, label)));

        ApplyLocalization();
        InitOptimize();
        InitPresets();
        // RefreshGames lists the saved SelectedGame first and selects it while _loading is set, so
        // building the list does not save settings again.
        RefreshGames();
        InitStreamer();
        RefreshRaids(false);
        // Runs a first warnings pass now instead of waiting five ticks for the timer.
        RefreshWarningsAndBlockers(_metrics.GetMemoryUsedPct(), _metrics.GetCpuTemperatureC(), _metrics.GetGpuTemperatureC());

        UpdateChecker.AvailabilityChanged += OnUpdateAvailabilityChanged;
        // Each handler is called once right after subscribing, so the window reflects the state
        // that existed before it subscribed.
        OnUpdateAvailabilityChanged();
        StreamerPresetsLoader.Changed += OnStreamerPresetsChanged;
        OnStreamerPresetsChanged();

        _timer.Tick += Timer_Tick;
        _timer.Start();
        // The start-up dialogs wait for Loaded so the window exists to act as their owner.
        Loaded += MainWindow_Loaded;
        Closing += MainWindow_Closing;
    }

    /// <summary>
    /// Looks up the text for the current language by resource key.
    /// </summary>
    private static string L(string key) => LocalizationManager.GetString(key);

    private static void Log(string text) => Trace.WriteLine(text);

    /// <summary>Presets belong to Arena when it is the selected game, else to the main game.</summary>
    private string PresetGame => _settings.SelectedGame == Arena ? Arena : Eft;

    /// <summary>
    /// Shows the service's own message when it returned one, and otherwise a generic text chosen by
    /// ok. For example, (true, null) shows L("Done"), while (false, "some message") shows that
    /// message.
    /// </summary>
    private static void ShowResult(TextBlock target, (bool ok, string? message) result) =>
        target.Text = result.message ?? L(result.ok ? "Done" : "Failed");

    /// <summary>
    /// Sets only the fixed captions; text built at run time calls L when it is shown.
    /// </summary>
    private void ApplyLocalization()
    {
        txtGameLabel.Text = L("MainGameLabel");
        btnRefreshGames.Content = L("MainRefreshBtn");
        btnUpdate.Content = L("MainUpdateBtn");
        btnLinkFullApp.Content = L("LinkFullApp");
        btnLinkIntake.Content = L("LinkIntake");
        btnLinkBooking.Content = L("LinkBooking");
        btnLinkTwitch.Content = L("LinkTwitch");
        btnLinkPaypal.Content = L("LinkPaypal");
        btnLinkStreamlabs.Content = L("LinkStreamlabs");
        btnLinkDiscord.Content = L("LinkDiscord");
        btnEula.Content = L("LinkEula");

        tabOptimize.Header = L("TabOptimize");
        grpTune.Header = L("TuneTitle");
        btnTuneStart.Content = L("TuneStartBtn");
        btnTuneCancel.Content = L("TuneCancelBtn");
        grpAmd.Header = L("AmdTitle");
        chkAmdAntiLag.Content = L("AmdAntiLag");
        chkAmdBoost.Content = L("AmdBoost");
        chkAmdChill.Content = L("AmdChill");
        chkAmdForce3D.Content = L("AmdForce3D");
        txtAmdTfqLabel.Text = L("AmdTfqLabel");
        txtAmdShaderCacheLabel.Text = L("AmdShaderCacheLabel");
        grpNvidia.Header = L("NvidiaTitle");
        txtVibranceLabel.Text = L("NvidiaVibranceLabel");
        btnVibranceRestore.Content = L("RestoreBtn");
        chkLegacySharpening.Content = L("NvidiaLegacySharpening");
        grpColor.Header = L("ColorTitle");
        txtBrightnessLabel.Text = L("ColorBrightness");
        txtContrastLabel.Text = L("ColorContrast");
        txtGammaLabel.Text = L("ColorGamma");
        btnIccLoad.Content = L("ColorLoadIccBtn");
        btnColorRestore.Content = L("RestoreBtn");
        btnLutDiagnose.Content = L("ColorDiagnoseBtn");
        grpAudio.Header = L("AudioTitle");
        txtLeqDeviceLabel.Text = L("AudioDeviceLabel");
        chkLeq.Content = L("AudioLeq");

        tabPresets.Header = L("TabPresets");
        grpExport.Header = L("PresetExportTitle");
        txtPresetNameLabel.Text = L("PresetName");
        txtPresetCreatorLabel.Text = L("PresetCreator");
        txtPresetDescriptionLabel.Text = L("PresetDescription");
        txtPresetTwitchLabel.Text = L("PresetTwitch");
        btnExport.Content = L("PresetExportBtn");
        grpImport.Header = L("PresetImportTitle");
        btnImportBrowse.Content = L("PresetBrowseBtn");
        txtImportCategoriesLabel.Text = L("PresetCategoriesLabel");
        chkStripNvidia.Content = L("PresetStripNvidia");
        btnImport.Content = L("PresetImportBtn");
        btnUndo.Content = L("PresetUndoBtn");
        grpAutoBackup.Header = L("AutoBackupTitle");
        btnRestoreAutoBackup.Content = L("AutoBackupRestoreBtn");
        grpStreamerPresets.Header = L("StreamerPresetsTitle");
        btnStreamerPresetImport.Content = L("PresetImportBtn");

        tabStreamer.Header = L("TabStreamer");
        grpActivation.Header = L("StreamerActivationTitle");
        txtActivationLabel.Text = L("StreamerCodeLabel");
        btnActivate.Content = L("StreamerActivateBtn");
        grpUpload.Header = L("StreamerUploadTitle");
        btnUploadSettings.Content = L("StreamerUploadBtn");
        grpBio.Header = L("StreamerBioTitle");
        btnBioSave.Content = L("StreamerBioSaveBtn");

        tabRaids.Header = L("TabRaids");
        btnRaidRefresh.Content = L("MainRefreshBtn");
        txtArenaLabel.Text = L("ArenaTitle");

        tabWarnings.Header = L("TabWarnings");
    }

    // ── Start-up dialogs ─────────────────────────────────────────────────────

    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // The welcome dialog appears only once; the flag is saved right away, so it is not shown
        // again even if the app quits at the next dialog.
        if (!_settings.WelcomeShown)
        {
            new WelcomeDialog { Owner = this }.ShowDialog();
            _settings.WelcomeShown = true;
            _settings.Save();
        }
        // An empty executable path for the selected game means setup is not done. If the launch
        // dialog does not return true, the whole application shuts down.
        if (string.IsNullOrEmpty(_settings.GetProfile(_settings.SelectedGame).ExePath))
        {
            if (new LaunchGameDialog(_monitor) { Owner = this }.ShowDialog() != true)
            {
                Application.Current.Shutdown();
                return;
            }
            // Raids are loaded again after the dialog succeeds, because RefreshRaids derives its
            // log folders from the game profiles.
            RefreshRaids(false);
        }
    }

    // ── Header ───────────────────────────────────────────────────────────────

    private void RefreshGames()
    {
        // The duplicate check ignores case, so the first display name added for a process wins.
        // For example, with SelectedGame equal to Eft, the second Add of Eft is skipped and Arena
        // becomes item 1.
        _loading = true;
        cmbGame.Items.Clear();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Add(string process, string display)
        {
            if (seen.Add(process)) cmbGame.Items.Add(new ComboBoxItem { Content = display, Tag = process });
        }
        Add(_settings.SelectedGame, GameDetector.GetKnownDisplayName(_settings.SelectedGame) ?? _settings.SelectedGame);
        Add(Eft, GameDetector.GetKnownDisplayName(Eft) ?? Eft);
        Add(Arena, "Escape from Tarkov: Arena");
        // Running games are added last, and any process already listed above is skipped.
        foreach (var (process, display) in ProcessMonitor.ListRunningGames()) Add(process, display);
        // Index 0 is always the saved SelectedGame. Because _loading is still true,
        // CmbGame_SelectionChanged ignores this change.
        cmbGame.SelectedIndex = 0;
        _loading = false;
    }

    private void BtnRefreshGames_Click(object sender, RoutedEventArgs e) => RefreshGames();

    private void CmbGame_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The pattern also rejects a null selection, such as the one caused by Items.Clear.
        if (_loading || cmbGame.SelectedItem is not ComboBoxItem { Tag: string game }) return;
        _settings.SelectedGame = game;
        _settings.Save();
        // PresetGame follows SelectedGame, so the undo and auto-backup state is read again for the
        // new game.
        RefreshPresetState();
    }

    /// <summary>
    /// The update button is shown only while UpdateChecker holds update information.
    /// </summary>
    private void OnUpdateAvailabilityChanged() =>
        btnUpdate.Visibility = UpdateChecker.Available != null ? Visibility.Visible : Visibility.Collapsed;

    private void BtnUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (UpdateChecker.Available is { } info) new UpdateDialog(info) { Owner = this }.ShowDialog();
    }

    private void BtnLink_Click(object sender, RoutedEventArgs e)
    {
        var links = LinksLoader.Current;
        // The clicked button picks the link, and any sender not tested here falls through to the
        // last branch. One link is built by adding the stored channel name to a fixed prefix.
        string url = sender == btnLinkFullApp ? links.FullApp
            : sender == btnLinkIntake ? links.Intake
            : sender == btnLinkBooking ? links.Booking
            : sender == btnLinkTwitch ? "https://twitch.tv/" + links.TwitchChannel
            : sender == btnLinkPaypal ? links.Paypal
            : sender == btnLinkStreamlabs ? links.Streamlabs
            : links.Discord;
        // UseShellExecute lets the operating system open the URL with its default handler; any
        // failure is shown in a message box instead of ending the app.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "EFT FPS PLZ"); }
    }

    private void BtnEula_Click(object sender, RoutedEventArgs e) => new EulaDialog(readOnly: true) { Owner = this }.ShowDialog();

    // ── Optimize ─────────────────────────────────────────────────────────────

    private void InitOptimize()
    {
        // Filling the combo boxes and setting SelectedIndex below would otherwise run their
        // selection handlers and write these values straight back.
        _loading = true;
        txtTuneEstimate.Text = string.Format(L("TuneEstimate"), _tuner.GetEstimatedSeconds());

        if (AmdSettings.IsDiscreteAmdGpuPresent())
        {
            grpAmd.Visibility = Visibility.Visible;
            txtAmdGpuName.Text = AmdSettings.GetAmdGpuName();
            // The items are added in the same order as the index that SetTextureFilteringQuality
            // takes, so state.TextureFilteringQuality can be used directly as SelectedIndex.
            foreach (var key in new[] { "AmdTfqHigh", "AmdTfqStandard", "AmdTfqPerformance" })
                cmbAmdTfq.Items.Add(L(key));
            var state = AmdSettings.ReadGlobalState();
            chkAmdAntiLag.IsChecked = state.AntiLag;
            chkAmdBoost.IsChecked = state.Boost;
            chkAmdChill.IsChecked = state.Chill;
            chkAmdForce3D.IsChecked = state.Force3D;
            cmbAmdTfq.SelectedIndex = state.TextureFilteringQuality;
        }

        if (GpuVendorDetector.HasNvidiaGpu())
        {
            grpNvidia.Visibility = Visibility.Visible;
            chkLegacySharpening.IsChecked = _settings.LegacySharpeningEnabled;
        }

        // Each device's guid is kept in Tag. If the saved guid is no longer listed, nothing is
        // selected, and ChkLeq_Click will refuse to change the equalizer.
        foreach (var (guid, name) in LoudnessEqualizer.ListRenderDevices())
        {
            var item = new ComboBoxItem { Content = name, Tag = guid };
            cmbLeqDevice.Items.Add(item);
            if (guid == _settings.LeqDeviceGuid) cmbLeqDevice.SelectedItem = item;
        }
        chkLeq.IsChecked = _settings.LeqEnabled;
        _loading = false;
    }

    private async void BtnTuneStart_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no game is running or a run is already in progress.
        if (!_monitor.IsGameRunning || _tuneCts != null) return;
        _tuneCts = new CancellationTokenSource();
        btnTuneStart.IsEnabled = false;
        btnTuneCancel.IsEnabled = true;
        lstTuneResults.ItemsSource = null;
        try
        {
            // The pid is captured now, so the whole run tunes the same process even if GamePid
            // changes in the meantime.
            int pid = _monitor.GamePid;
            var token = _tuneCts.Token;
            // The tuning runs on the thread pool; the await resumes on the UI thread, so the
            // controls below can be set directly. A cancel surfaces as OperationCanceledException.
            var results = await Task.Run(() => _tuner.RunAutoTune(pid, token));
            // Configurations that completed get a row of full statistics, and the others get a row
            // with only their label.
            lstTuneResults.ItemsSource = results.Select(r => r.Completed
                ? string.Format(L("TuneResultRow"), r.Label, r.AvgFps, r.OnePercentLow, r.HighFps, r.LowFps, r.AvgCpuUsage, r.AvgGpuUsage)
                : string.Format(L("TuneResultNoFps"), r.Label)).ToList();
            var best = AffinityTunerEngine.PickBest(results);
            // PickBest gave no winner, so nothing is saved or applied.
            if (best == null)
            {
                txtTuneProgress.Text = L("TuneNoFps");
                return;
            }
            // The winning configuration is saved into the selected game's profile and then applied
            // at once to the running process: first its affinity mask, then its priority.
            var profile = _settings.GetProfile(_settings.SelectedGame);
            profile.TunedAffinity = best.AffinityMode;
            profile.ExcludeCore0 = best.ExcludeCore0;
            profile.HighPriority = best.HighPriority;
            _settings.Save();
            _monitor.ApplyCustomAffinity(_cpu.GetAffinityMask(best.AffinityMode, best.ExcludeCore0, true));
            _monitor.ApplyCustomPriority(best.HighPriority);
            txtTuneProgress.Text = string.Format(L("TuneBest"), best.Label);
        }
        catch (OperationCanceledException) { txtTuneProgress.Text = L("TuneCancelled"); }
        finally
        {
            // Always clears _tuneCts so another run can start. The start button is enabled again
            // only if the game is still running.
            _tuneCts.Dispose();
            _tuneCts = null;
            btnTuneCancel.IsEnabled = false;
            btnTuneStart.IsEnabled = _monitor.IsGameRunning;
        }
    }

    /// <summary>
    /// Only signals the token; the running tune ends through the OperationCanceledException path
    /// above.
    /// </summary>
    private void BtnTuneCancel_Click(object sender, RoutedEventArgs e) => _tuneCts?.Cancel();

    private void ChkAmd_Click(object sender, RoutedEventArgs e)
    {
        var box = (CheckBox)sender;
        bool on = box.IsChecked == true;
        // The four check boxes share this handler, so any sender not tested here is taken to be
        // chkAmdForce3D. Only the message part of the result is shown.
        var (_, message) = box == chkAmdAntiLag ? AmdSettings.SetAntiLag(on)
            : box == chkAmdBoost ? AmdSettings.SetRadeonBoost(on)
            : box == chkAmdChill ? AmdSettings.SetRadeonChill(on)
            : AmdSettings.SetForce3DPerformance(on);
        txtAmdStatus.Text = message;
    }

    private void CmbAmdTfq_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips changes made while loading and the -1 index of an empty selection.
        if (_loading || cmbAmdTfq.SelectedIndex < 0) return;
        txtAmdStatus.Text = AmdSettings.SetTextureFilteringQuality(cmbAmdTfq.SelectedIndex).message;
    }

    private void CmbAmdShaderCache_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || cmbAmdShaderCache.SelectedIndex < 0) return;
        // The value sent is one more than the combo index: index 0 sends 1 and index 2 sends 3.
        txtAmdStatus.Text = AmdSettings.SetShaderCacheMode(cmbAmdShaderCache.SelectedIndex + 1).message;
    }

    private void SldVibrance_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // ValueChanged can fire while the XAML is still loading; IsLoaded skips those calls.
        if (!IsLoaded) return;
        var (ok, err) = NvidiaDigitalVibrance.SetLevel((int)sldVibrance.Value);
        txtNvidiaStatus.Text = ok ? string.Format(L("NvidiaVibranceSet"), (int)sldVibrance.Value) : err;
    }

    private void BtnVibranceRestore_Click(object sender, RoutedEventArgs e) =>
        ShowResult(txtNvidiaStatus, NvidiaDigitalVibrance.Restore());

    private void ChkLegacySharpening_Click(object sender, RoutedEventArgs e)
    {
        bool on = chkLegacySharpening.IsChecked == true;
        // The choice is saved before it is applied, so the EnforceIfEnabled call at start-up
        // follows the box whatever this call returns.
        _settings.LegacySharpeningEnabled = on;
        _settings.Save();
        ShowResult(txtNvidiaStatus, on ? NvidiaLegacySharpening.Apply() : NvidiaLegacySharpening.Remove());
    }

    private void BtnIccLoad_Click(object sender, RoutedEventArgs e)
    {
        // OpenFileDialog filters take the form "label|patterns"; this one allows both .icc and
        // .icm files.
        var dlg = new OpenFileDialog { Filter = L("ColorIccFilter") + "|*.icc;*.icm" };
        if (dlg.ShowDialog(this) == true)
            ShowResult(txtColorStatus, IcmProfileApplier.Apply(dlg.FileName));
    }

    private void SldColor_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // _loading lets BtnColorRestore_Click reset all three sliders without sending three
        // separate adjustments.
        if (!IsLoaded || _loading) return;
        ShowResult(txtColorStatus, IcmProfileApplier.ApplyAdjustment(sldBrightness.Value, sldContrast.Value, sldGamma.Value));
    }

    private void BtnColorRestore_Click(object sender, RoutedEventArgs e)
    {
        // Resets the sliders to their neutral values (brightness 0, contrast 1, gamma 1) and then
        // calls Restore once.
        _loading = true;
        sldBrightness.Value = 0;
        sldContrast.Value = 1;
        sldGamma.Value = 1;
        _loading = false;
        ShowResult(txtColorStatus, IcmProfileApplier.Restore());
    }

    private void BtnLutDiagnose_Click(object sender, RoutedEventArgs e) => txtColorStatus.Text = LutInterferenceProbe.Diagnose();

    private void ChkLeq_Click(object sender, RoutedEventArgs e)
    {
        // Without a chosen device, the box goes back to the saved state and the user is asked to
        // pick a device.
        if (cmbLeqDevice.SelectedItem is not ComboBoxItem { Tag: string guid })
        {
            chkLeq.IsChecked = _settings.LeqEnabled;
            txtLeqStatus.Text = L("AudioPickDevice");
            return;
        }
        bool on = chkLeq.IsChecked == true;
        var result = on ? LoudnessEqualizer.Enable(guid) : LoudnessEqualizer.Disable(guid);
        // Enabled is saved as true only when enabling succeeded, so a failed enable leaves the box
        // unticked. Turning it off always saves false.
        _settings.LeqEnabled = on && result.ok;
        _settings.LeqDeviceGuid = guid;
        _settings.Save();
        chkLeq.IsChecked = _settings.LeqEnabled;
        ShowResult(txtLeqStatus, result);
    }

    // ── Presets ──────────────────────────────────────────────────────────────

    private void InitPresets()
    {
        // Each category check box carries its key in Tag, which ImportPreset collects; the extra
        // box stands for every key outside the listed categories.
        foreach (var category in EftSettingsManager.Categories)
            pnlImportCategories.Children.Add(new CheckBox { Content = L(category.DisplayKey), Tag = category.Key });
        pnlImportCategories.Children.Add(new CheckBox { Content = L("PresetCatEverythingElse"), Tag = EftSettingsManager.EverythingElseKey });
        // NVIDIA-only keys do nothing on other GPUs.
        chkStripNvidia.IsChecked = !GpuVendorDetector.HasNvidiaGpu();
        RefreshPresetState();
    }

    private void RefreshPresetState()
    {
        // Undo is enabled only when an undo backup exists for the current preset game.
        btnUndo.IsEnabled = EftSettingsManager.HasUndoBackup(PresetGame);
        var stamp = EftSettingsManager.GetAutoBackupTimestamp(PresetGame);
        // A null timestamp means there is no auto-backup, so the "none" text is shown and the
        // restore button is disabled.
        txtAutoBackup.Text = stamp is DateTime at ? string.Format(L("AutoBackupAt"), at) : L("AutoBackupNone");
        btnRestoreAutoBackup.IsEnabled = stamp != null;
    }

    private void BtnExport_Click(object sender, RoutedEventArgs e)
    {
        // The fields are trimmed, and CreatedUtc uses the round-trip "o" format.
        var manifest = new PresetManifest
        {
            Name = txtPresetName.Text.Trim(),
            Creator = txtPresetCreator.Text.Trim(),
            Description = txtPresetDescription.Text.Trim(),
            Twitch = txtPresetTwitch.Text.Trim(),
            Game = PresetGame,
            CreatedUtc = DateTime.UtcNow.ToString("o"),
        };
        // The output path is derived from the preset game and the preset name.
        var (ok, path, error) = EftSettingsManager.Export(PresetGame, EftSettingsManager.DefaultExportPath(PresetGame, manifest.Name), manifest);
        txtExportStatus.Text = ok ? string.Format(L("PresetExported"), path) : error;
    }

    private void BtnImportBrowse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = L("PresetFilter") + "|*.eftpreset" };
        if (dlg.ShowDialog(this) != true) return;
        _importPath = dlg.FileName;
        // The manifest is read only for display; a file without one shows the "no manifest" text
        // but can still be imported.
        var m = EftSettingsManager.ReadManifest(_importPath);
        txtImportManifest.Text = m == null ? L("PresetNoManifest") : string.Format(L("PresetManifestInfo"), m.Name, m.Creator, m.Description);
        btnImport.IsEnabled = true;
    }

    private void BtnImport_Click(object sender, RoutedEventArgs e)
    {
        if (_importPath != null) ImportPreset(_importPath);
    }

    /// <summary>No category ticked is a full import.</summary>
    private void ImportPreset(string path)
    {
        // The ticked boxes' Tag keys are collected into a set; an empty set is passed as null.
        var selected = pnlImportCategories.Children.OfType<CheckBox>()
            .Where(c => c.IsChecked == true).Select(c => (string)c.Tag).ToHashSet();
        var (ok, count, error, stripped) = EftSettingsManager.Import(path, PresetGame,
            selected.Count == 0 ? null : selected, stripNvidiaOnlyGraphicsKeys: chkStripNvidia.IsChecked == true);
        // On success the status shows the number of imported items, followed by any keys removed
        // by the strip option.
        txtImportStatus.Text = !ok ? error
            : string.Format(L("PresetImported"), count)
              + (stripped.Count > 0 ? " " + string.Format(L("PresetStripped"), string.Join(", ", stripped)) : "");
        // Runs after every import so the Undo button and the backup time match what is now stored.
        RefreshPresetState();
    }

    private void BtnUndo_Click(object sender, RoutedEventArgs e)
    {
        var (ok, error) = EftSettingsManager.RestoreUndo(PresetGame);
        txtImportStatus.Text = ok ? L("PresetUndone") : error;
    }

    private void BtnRestoreAutoBackup_Click(object sender, RoutedEventArgs e)
    {
        // Imports the whole auto-backup, with no category filter and the default strip setting.
        var (ok, count, error, _) = EftSettingsManager.Import(EftSettingsManager.GetAutoBackupPath(PresetGame), PresetGame);
        txtImportStatus.Text = ok ? string.Format(L("PresetImported"), count) : error;
        RefreshPresetState();
    }

    private void OnStreamerPresetsChanged() =>
        Dispatcher.BeginInvoke(new Action(() => lstStreamerPresets.ItemsSource = StreamerPresetsLoader.Current));

    private async void BtnStreamerPresetImport_Click(object sender, RoutedEventArgs e)
    {
        // Only a StreamerPreset selection is acted on. The downloaded file then goes through the
        // same ImportPreset path, so the current category ticks and strip option apply to it.
        if (lstStreamerPresets.SelectedItem is not StreamerPreset preset) return;
        var (path, error) = await StreamerPresetsLoader.DownloadAsync(preset);
        if (path == null) txtImportStatus.Text = error;
        else ImportPreset(path);
    }

    // ── Streamer ─────────────────────────────────────────────────────────────

    private void InitStreamer()
    {
        // The bio form is built from BioPayload's public properties. A property named X gets the
        // label L("BioX") and a TextBox whose Tag holds that property's PropertyInfo, which
        // BtnBioSave_Click reads back.
        foreach (var prop in typeof(StreamerUploader.BioPayload).GetProperties())
        {
            pnlBio.Children.Add(new TextBlock { Text = L("Bio" + prop.Name), Margin = new Thickness(0, 0, 8, 4) });
            pnlBio.Children.Add(new TextBox { Tag = prop, Margin = new Thickness(0, 0, 0, 4) });
        }
        RefreshStreamerAccount();
    }

    private void RefreshStreamerAccount()
    {
        // An account counts as active when a token is stored, and uploads and bio saves are
        // allowed only then.
        bool active = !string.IsNullOrEmpty(_settings.StreamerToken);
        btnUploadSettings.IsEnabled = active;
        btnBioSave.IsEnabled = active;
        txtStreamerAccount.Text = active
            ? string.Format(L("StreamerActivatedAs"), _settings.StreamerDisplayName, _settings.StreamerHandle)
            : L("StreamerNotActivated");
    }

    private async void BtnActivate_Click(object sender, RoutedEventArgs e)
    {
        var r = await StreamerUploader.ActivateAsync(txtActivationCode.Text.Trim());
        // On failure the error replaces the account text and the stored credentials stay as they
        // were.
        if (!r.Ok)
        {
            txtStreamerAccount.Text = r.Error;
            return;
        }
        // Null fields are stored as empty strings; an empty token still counts as not activated.
        _settings.StreamerToken = r.Token ?? "";
        _settings.StreamerHandle = r.Handle ?? "";
        _settings.StreamerDisplayName = r.DisplayName ?? "";
        _settings.Save();
        RefreshStreamerAccount();
    }

    private async void BtnUploadSettings_Click(object sender, RoutedEventArgs e)
    {
        // A new Guid in the "N" format (32 hex digits) gives each upload its own temporary file.
        string file = Path.Combine(Path.GetTempPath(), $"EFT_FPS_PLZ_upload_{Guid.NewGuid():N}.eftpreset");
        var manifest = new PresetManifest
        {
            Name = _settings.StreamerDisplayName,
            Creator = _settings.StreamerDisplayName,
            Twitch = _settings.StreamerHandle,
            Game = PresetGame,
            CreatedUtc = DateTime.UtcNow.ToString("o"),
        };
        var (ok, _, error) = EftSettingsManager.Export(PresetGame, file, manifest);
        if (!ok)
        {
            txtUploadStatus.Text = error;
            return;
        }
        // The button is disabled while the upload runs, so the same settings cannot be sent twice
        // at once.
        btnUploadSettings.IsEnabled = false;
        var r = await StreamerUploader.UploadSettingsAsync(_settings.StreamerToken, file);
        // The temporary file is deleted whatever the upload result, and a failed delete is
        // ignored.
        try { File.Delete(file); } catch { }
        btnUploadSettings.IsEnabled = true;
        txtUploadStatus.Text = r.Ok ? r.PublicUrl : r.Error;
    }

    private async void BtnBioSave_Click(object sender, RoutedEventArgs e)
    {
        var payload = new StreamerUploader.BioPayload();
        foreach (var box in pnlBio.Children.OfType<TextBox>())
            ((PropertyInfo)box.Tag).SetValue(payload, box.Text.Trim());
        var r = await StreamerUploader.UpdateBioAsync(_settings.StreamerToken, payload);
        // Shows success, then a rejection naming the field and its reason, and otherwise the
        // general error.
        txtBioStatus.Text = r.Ok ? L("StreamerBioSaved")
            : r.RejectedField != null ? string.Format(L("StreamerBioRejected"), r.RejectedField, r.Reason)
            : r.Error;
    }

    // ── Raids ────────────────────────────────────────────────────────────────

    private async void RefreshRaids(bool forceReparseActiveSession)
    {
        // The log folders are computed on the UI thread; only the parsing is moved to the thread
        // pool.
        var eftRoots = EftLogManager.GetAllLogsFolders(_settings.GetProfile(Eft));
        var arenaRoots = EftLogManager.GetAllLogsFolders(_settings.GetProfile(Arena));
        // Both caches are refreshed in a single background task that returns a tuple. Raids marked
        // MenuOnly are left out of both the list and the summary.
        var (raids, arena) = await Task.Run(() => (
            RaidHistoryCache.Refresh(eftRoots, forceReparseActiveSession).Where(r => !r.MenuOnly).ToList(),
            ArenaMatchHistoryCache.Refresh(arenaRoots)));

        // The histograms of all listed raids that have one are merged, and the summary's average
        // and 1% low are taken from the merged bins.
        var all = FpsHistogram.Combine(raids.Where(r => r.FpsHistogram != null).Select(r => r.FpsHistogram!));
        txtRaidSummary.Text = string.Format(L("RaidSummary"), raids.Count, FpsHistogram.AvgFromBins(all), FpsHistogram.ComputePercentile(all, 0.01));
        // A missing value is shown as a dash, and any other value is rounded to a whole number.
        static string F(double? v) => v?.ToString("F0") ?? "–";
        lstRaids.ItemsSource = raids.Select(r => string.Format(L("RaidRow"),
                r.StartedLocal, r.Map, L(r.IsOnline == true ? "RaidOnline" : "RaidOffline"), r.LoadSeconds,
                F(r.FpsAvg), F(r.Fps1PctLow), F(r.FpsMax), F(r.GpuAvgPct), F(r.HifPct), r.ErrorLineCount)
            + (r.FpsPreliminary ? " " + L("RaidPreliminary") : "")).ToList();
        lstArena.ItemsSource = arena.Select(a => string.Format(L("ArenaRow"), a.StartedLocal, a.Map, a.EndedLocal)).ToList();
    }

    /// <summary>
    /// Only the manual refresh forces the active session to be parsed again; the refreshes after
    /// start-up and after each recorded raid do not.
    /// </summary>
    private void BtnRaidRefresh_Click(object sender, RoutedEventArgs e) => RefreshRaids(true);

    // ── Warnings, blockers and the 1 s timer ─────────────────────────────────

    private void RefreshWarningsAndBlockers(float memUsedPct, float cpuTempC, float gpuTempC)
    {
        var profile = _settings.GetProfile(_settings.SelectedGame);
        // Free and total space stay at 0 when no executable path is set or the drive lookup
        // throws, and the warning checks receive those zeros.
        float freeGb = 0, totalGb = 0;
        try
        {
            if (!string.IsNullOrEmpty(profile.ExePath))
            {
                var drive = new DriveInfo(Path.GetPathRoot(profile.ExePath)!);
                // Dividing by 1024³ converts bytes to GiB; for example, 536870912000 bytes gives
                // 500.
                freeGb = drive.AvailableFreeSpace / (1024f * 1024 * 1024);
                totalGb = drive.TotalSize / (1024f * 1024 * 1024);
            }
        }
        catch { }
        var warnings = WarningChecks.Compute(_settings, profile, memUsedPct, freeGb, totalGb,
            cpuTempC, gpuTempC, _monitor.IsGameRunning,
            _settings.LeqEnabled, _settings.LeqDeviceGuid, GpuVendorDetector.HasNvidiaGpu());
        lstWarnings.ItemsSource = warnings.Select(w => new WarningViewModel(w)).ToList();
        // An empty string hides the "no warnings" text whenever the list has entries.
        txtNoWarnings.Text = warnings.Count == 0 ? L("WarningsNone") : "";

        txtCaptureState.Text = L(_tracker.IsRunning ? "CaptureRunning" : "CaptureNotRunning");
        lstBlockers.ItemsSource = FlipBlockerScanner.Scan().Select(b => $"{b.ProcessName} - {L(b.ReasonKey)}").ToList();
    }

    private void Timer_Tick(object? sender, EventArgs e)
    {
        bool running = _monitor.IsGameRunning;
        txtGameState.Text = running ? string.Format(L("GameRunning"), _monitor.GamePid) : L("GameNotRunning");
        btnTuneStart.IsEnabled = running && _tuneCts == null;
        // Warnings are due on ticks 5, 10, 15 and so on, which is every five seconds.
        bool warningsDue = ++_ticks % 5 == 0;
        // One reading a tick serves both the session sample and the warnings.
        float mem = -1, cpuTemp = -1, gpuTemp = -1;
        // When neither the game is running nor warnings are due, the readings stay at -1 and are
        // not used.
        if (running || warningsDue)
            (mem, cpuTemp, gpuTemp) = (_metrics.GetMemoryUsedPct(), _metrics.GetCpuTemperatureC(), _metrics.GetGpuTemperatureC());
        if (running)
        {
            _sessionActive = true;
            // Each tick adds one sample to the current session while the game runs.
            _settings.CurrentSession.AddSample(mem, cpuTemp, gpuTemp, _metrics.GetCpuUsage());
        }
        else if (_sessionActive)
        {
            // The first tick after the game stops closes the session; later idle ticks skip this
            // branch.
            _sessionActive = false;
            _settings.EndSession();
        }
        if (warningsDue) RefreshWarningsAndBlockers(mem, cpuTemp, gpuTemp);
    }

    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        // The timer stops first so no tick runs against services that are shutting down. The
        // services then stop in the reverse of their start order. The static events are
        // unsubscribed so they no longer refer to this window. Settings are saved last so the
        // changes made during the whole run are kept.
        _timer.Stop();
        _tuneCts?.Cancel();
        _watcher.Stop();
        _tracker.Stop();
        _monitor.Stop();
        UpdateChecker.AvailabilityChanged -= OnUpdateAvailabilityChanged;
        StreamerPresetsLoader.Changed -= OnStreamerPresetsChanged;
        IcmProfileApplier.Restore(blocking: true);
        NvidiaDigitalVibrance.Restore();
        _settings.Save();
    }
}
