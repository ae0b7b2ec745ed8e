using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using DalsaVio.Core.Packs;
using DalsaVio.Launcher.Models;
using DalsaVio.Launcher.Services;

namespace DalsaVio.Launcher.ViewModels;

/// <summary>
/// The launcher window's state. Everything here reads and writes the hub, the packs and the sound
/// manager directly, so the window shows what the tray and the overlays see.
/// </summary>
public class HeroLauncherViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Store pack downloads can run to several megabytes, so the timeout is longer than the
    /// update check's.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    private static readonly JsonSerializerOptions StoreJsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// The properties that read the selected hero, raised together when the selection changes.
    /// </summary>
    private static readonly string[] PackSettingNames =
    [
        nameof(Altitude), nameof(Motion), nameof(Aura),
        nameof(CharacterHeight), nameof(HeightLabel), nameof(WalkingSpeed), nameof(SpeedLabel),
        nameof(FlipHorizontal), nameof(PinBehindWindows), nameof(ClickThrough), nameof(PauseInFullscreen),
        nameof(ScheduleMode), nameof(IntervalMinutes), nameof(ActiveDurationSeconds), nameof(StartHour), nameof(EndHour)
    ];

    /// <summary>
    /// The hub outlives the window. Only one launcher window is open at a time, so a new view
    /// model takes the roster and mute subscriptions over from the closed window's one, which would
    /// otherwise keep moving the selection flags.
    /// </summary>
    private static HeroLauncherViewModel? _attached;

    private static DesktopHeroHub Hub => DesktopHeroHub.Instance;
    private static SoundEffectManager Sound => SoundEffectManager.Instance;

    public HeroLauncherViewModel()
    {
        ToggleHeroCommand = new RelayCommand(p => { if (p is HeroPack pack) Hub.ToggleHero(pack); });
        RemovePackCommand = new RelayCommand(_ => RemoveSelectedPack());
        ResetSettingsCommand = new RelayCommand(_ => ResetSelectedPack());
        ImportPackCommand = new RelayCommand(_ => Hub.PromptImportPack());
        OpenCharactersFolderCommand = new RelayCommand(_ => Hub.OpenCharactersFolder());
        AddVoiceLineCommand = new RelayCommand(_ => AddVoiceLines());
        RemoveVoiceLineCommand = new RelayCommand(p => { if (p is VoiceLineItem line) Sound.CustomVoiceLines.Remove(line); });
        PreviewVoiceLineCommand = new RelayCommand(p => { if (p is VoiceLineItem line) Sound.PlayVoiceLinePreview(line); });
        // The tasks below turn their own failures into status text or a message box.
        RefreshStoreCommand = new RelayCommand(async _ => await RefreshStoreAsync(), _ => !IsStoreLoading);
        InstallStoreItemCommand = new RelayCommand(
            async p => { if (p is HeroStoreItem item) await InstallStoreItemAsync(item); },
            p => p is HeroStoreItem { CanInstall: true });
        OpenOnlineStudioCommand = new RelayCommand(_ => OpenOnlineStudio());
        CheckForUpdatesCommand = new RelayCommand(async _ => await CheckForUpdatesAsync());

        _attached?.Detach();
        _attached = this;
        Hub.OnRosterChanged += OnRosterChanged;
        Sound.OnMuteChanged += OnMuteChanged;
        // The roster may have filled before the window opened.
        OnRosterChanged();
    }

    public ObservableCollection<HeroPack> Packs => Hub.InstalledPacks;

    private HeroPack? _selectedPack;
    /// <summary>
    /// Follows the selected pack's own change events, so settings changed by the overlay or by a
    /// reset show up here too.
    /// </summary>
    public HeroPack? SelectedPack
    {
        get => _selectedPack;
        set
        {
            if (_selectedPack == value) return;
            if (_selectedPack != null)
            {
                _selectedPack.IsSelected = false;
                _selectedPack.PropertyChanged -= OnSelectedPackPropertyChanged;
            }
            _selectedPack = value;
            if (value != null)
            {
                value.IsSelected = true;
                value.PropertyChanged += OnSelectedPackPropertyChanged;
            }
            OnPropertyChanged();
            foreach (var name in PackSettingNames) OnPropertyChanged(name);
        }
    }

    public ICommand ToggleHeroCommand { get; }
    public ICommand RemovePackCommand { get; }
    public ICommand ResetSettingsCommand { get; }
    public ICommand ImportPackCommand { get; }
    public ICommand OpenCharactersFolderCommand { get; }

    /// <summary>
    /// Keeps a selection while the roster has heroes: the first one when nothing valid is selected
    /// (first scan, or the selected hero was removed).
    /// </summary>
    private void OnRosterChanged()
    {
        if (SelectedPack == null || !Packs.Contains(SelectedPack))
            SelectedPack = Packs.FirstOrDefault();
        foreach (var item in StoreItems)
            item.IsInstalled = IsInRoster(item.Id);
    }

    private void Detach()
    {
        Hub.OnRosterChanged -= OnRosterChanged;
        Sound.OnMuteChanged -= OnMuteChanged;
        SelectedPack = null;
    }

    /// <summary>
    /// Mute is also toggled from an overlay's menu, so the check box follows the sound manager.
    /// </summary>
    private void OnMuteChanged(bool isMuted) => OnPropertyChanged(nameof(IsMuted));

    private void OnSelectedPackPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(HeroPack.EffectiveAltitude): OnPropertyChanged(nameof(Altitude)); break;
            case nameof(HeroPack.EffectiveMotion): OnPropertyChanged(nameof(Motion)); break;
            case nameof(HeroPack.EffectiveAura): OnPropertyChanged(nameof(Aura)); break;
            case nameof(HeroPack.CharacterHeight):
                OnPropertyChanged(nameof(CharacterHeight));
                OnPropertyChanged(nameof(HeightLabel));
                break;
            case nameof(HeroPack.WalkingSpeed):
                OnPropertyChanged(nameof(WalkingSpeed));
                OnPropertyChanged(nameof(SpeedLabel));
                break;
            // The remaining settings carry the same names on the pack and here.
            case { } name when PackSettingNames.Contains(name): OnPropertyChanged(name); break;
        }
    }

    private void RemoveSelectedPack()
    {
        var pack = SelectedPack;
        if (pack == null) return;
        var answer = MessageBox.Show(
            $"Remove {pack.Name}? Its pack file is deleted from your hero library.",
            "Remove Hero", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes) return;
        // The hub has already logged why the delete failed; the user only needs to know it did.
        if (!Hub.RemovePack(pack))
            MessageBox.Show($"{pack.Name} could not be removed. Its file may be in use.", "Remove Hero", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void ResetSelectedPack()
    {
        if (SelectedPack == null) return;
        SelectedPack.ResetOverridesToDefaults();
        Hub.SaveUserPreferences();
    }

    public IReadOnlyList<CharacterAltitude> AltitudeOptions { get; } = Enum.GetValues<CharacterAltitude>();
    public IReadOnlyList<ClipMovement> MotionOptions { get; } = Enum.GetValues<ClipMovement>();
    public IReadOnlyList<AuraEffectType> AuraOptions { get; } = Enum.GetValues<AuraEffectType>();
    public IReadOnlyList<HeroScheduleMode> ScheduleModeOptions { get; } = Enum.GetValues<HeroScheduleMode>();

    public CharacterAltitude? Altitude
    {
        get => SelectedPack?.EffectiveAltitude;
        set => SetPackSetting(value, p => p.EffectiveAltitude, p => p.AltitudeOverride = value);
    }

    public ClipMovement? Motion
    {
        get => SelectedPack?.EffectiveMotion;
        set => SetPackSetting(value, p => p.EffectiveMotion, p => p.MotionOverride = value);
    }

    public AuraEffectType? Aura
    {
        get => SelectedPack?.EffectiveAura;
        set => SetPackSetting(value, p => p.EffectiveAura, p => p.AuraOverride = value);
    }

    /// <summary>
    /// A pack may declare a height outside the slider's range, and the slider hands its clamped
    /// value back when it shows that pack. Comparing against the clamped height keeps a mere
    /// selection from storing an override.
    /// </summary>
    public double CharacterHeight
    {
        get => SelectedPack?.CharacterHeight ?? SettingLabels.HeightMin;
        set => SetPackSetting(value, p => Math.Clamp(p.CharacterHeight, SettingLabels.HeightMin, SettingLabels.HeightMax), p => p.CharacterHeight = value);
    }

    public string HeightLabel => SettingLabels.Size(CharacterHeight);

    /// <summary>
    /// Compared against the clamped speed for the same reason as the height.
    /// </summary>
    public double WalkingSpeed
    {
        get => SelectedPack?.WalkingSpeed ?? SettingLabels.SpeedMin;
        set => SetPackSetting(value, p => Math.Clamp(p.WalkingSpeed, SettingLabels.SpeedMin, SettingLabels.SpeedMax), p => p.WalkingSpeed = value);
    }

    public string SpeedLabel => SettingLabels.Speed(WalkingSpeed);

    public bool FlipHorizontal
    {
        get => SelectedPack?.FlipHorizontal ?? false;
        set => SetPackSetting(value, p => p.FlipHorizontal, p => p.FlipHorizontal = value);
    }

    public bool PinBehindWindows
    {
        get => SelectedPack?.PinBehindWindows ?? false;
        set => SetPackSetting(value, p => p.PinBehindWindows, p => p.PinBehindWindows = value);
    }

    public bool ClickThrough
    {
        get => SelectedPack?.ClickThrough ?? false;
        set => SetPackSetting(value, p => p.ClickThrough, p => p.ClickThrough = value);
    }

    public bool PauseInFullscreen
    {
        get => SelectedPack?.PauseInFullscreen ?? false;
        set => SetPackSetting(value, p => p.PauseInFullscreen, p => p.PauseInFullscreen = value);
    }

    public HeroScheduleMode ScheduleMode
    {
        get => SelectedPack?.ScheduleMode ?? HeroScheduleMode.Disabled;
        set => SetPackSetting(value, p => p.ScheduleMode, p => p.ScheduleMode = value, schedule: true);
    }

    public int IntervalMinutes
    {
        get => SelectedPack?.IntervalMinutes ?? 0;
        set => SetPackSetting(value, p => p.IntervalMinutes, p => p.IntervalMinutes = value, schedule: true);
    }

    public int ActiveDurationSeconds
    {
        get => SelectedPack?.ActiveDurationSeconds ?? 0;
        set => SetPackSetting(value, p => p.ActiveDurationSeconds, p => p.ActiveDurationSeconds = value, schedule: true);
    }

    public int StartHour
    {
        get => SelectedPack?.StartHour ?? 0;
        set => SetPackSetting(value, p => p.StartHour, p => p.StartHour = value, schedule: true);
    }

    public int EndHour
    {
        get => SelectedPack?.EndHour ?? 0;
        set => SetPackSetting(value, p => p.EndHour, p => p.EndHour = value, schedule: true);
    }

    /// <summary>
    /// Writes one setting of the selected hero and saves the roster. A value equal to the current
    /// one is ignored, because the controls hand values back when the selection changes and that
    /// must neither store an override nor rewrite the file. A schedule change is evaluated at once
    /// instead of at the hub's next tick.
    /// </summary>
    private void SetPackSetting<T>(T value, Func<HeroPack, T> current, Action<HeroPack> write, bool schedule = false)
    {
        var pack = SelectedPack;
        if (pack == null || EqualityComparer<T>.Default.Equals(current(pack), value)) return;
        write(pack);
        Hub.SaveUserPreferences();
        if (schedule) Hub.EvaluateScheduleNow();
    }

    public bool EnableAntiCollision
    {
        get => Hub.EnableAntiCollision;
        set { Hub.EnableAntiCollision = value; Hub.SaveHubSettings(); }
    }

    public bool EnableAutoScheduling
    {
        get => Hub.EnableAutoScheduling;
        set { Hub.EnableAutoScheduling = value; Hub.SaveHubSettings(); }
    }

    public int MaxSimultaneousBuddies
    {
        get => Hub.MaxSimultaneousBuddies;
        set { Hub.MaxSimultaneousBuddies = Math.Clamp(value, 1, 10); Hub.SaveHubSettings(); OnPropertyChanged(); }
    }

    /// <summary>
    /// The hub saves its settings itself when the mute flag changes (it listens to OnMuteChanged),
    /// so saving here as well would write the file twice. The change is raised by OnMuteChanged.
    /// </summary>
    public bool IsMuted
    {
        get => Sound.IsMuted;
        set => Sound.IsMuted = value;
    }

    /// <summary>
    /// Passed straight through: the sound manager applies each value itself and keeps no file.
    /// </summary>
    public IReadOnlyList<ReactionAudioStyle> ReactionStyleOptions { get; } = Enum.GetValues<ReactionAudioStyle>();
    public double Volume { get => Sound.Volume; set => Sound.Volume = value; }
    public ReactionAudioStyle SelectedReactionStyle { get => Sound.SelectedReactionStyle; set => Sound.SelectedReactionStyle = value; }
    public bool EnableFootsteps { get => Sound.EnableFootsteps; set => Sound.EnableFootsteps = value; }
    public bool EnableVoiceReaction { get => Sound.EnableVoiceReaction; set => Sound.EnableVoiceReaction = value; }
    public bool EnableSpatialAudio { get => Sound.EnableSpatialAudio; set => Sound.EnableSpatialAudio = value; }
    public bool EnableSpawnGreeting { get => Sound.EnableSpawnGreeting; set => Sound.EnableSpawnGreeting = value; }
    public bool EnableVideoSoundtrack { get => Sound.EnableVideoSoundtrack; set => Sound.EnableVideoSoundtrack = value; }

    public ObservableCollection<VoiceLineItem> CustomVoiceLines => Sound.CustomVoiceLines;

    public ICommand AddVoiceLineCommand { get; }
    public ICommand RemoveVoiceLineCommand { get; }
    public ICommand PreviewVoiceLineCommand { get; }

    private static void AddVoiceLines()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Add Voice Lines",
            Filter = "Voice Lines (*.wav;*.mp3)|*.wav;*.mp3",
            Multiselect = true
        };
        if (dialog.ShowDialog() != true) return;
        foreach (var file in dialog.FileNames)
            Sound.CustomVoiceLines.Add(new VoiceLineItem(file));
    }

    public ObservableCollection<HeroStoreItem> StoreItems { get; } = new();

    private string _storeStatus = string.Empty;
    public string StoreStatus
    {
        get => _storeStatus;
        private set { _storeStatus = value; OnPropertyChanged(); }
    }

    private bool _isStoreLoading;
    public bool IsStoreLoading
    {
        get => _isStoreLoading;
        private set { _isStoreLoading = value; OnPropertyChanged(); }
    }

    public ICommand RefreshStoreCommand { get; }
    public ICommand InstallStoreItemCommand { get; }
    public ICommand OpenOnlineStudioCommand { get; }

    private bool IsInRoster(string id) =>
        Packs.Any(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Never throws: a missing address, an offline Studio or a malformed list all end up in the
    /// status text. An item whose Id is not a plain file name is left out, because the Id becomes
    /// the downloaded file's name.
    /// </summary>
    private async Task RefreshStoreAsync()
    {
        IsStoreLoading = true;
        StoreStatus = "Loading heroes...";
        try
        {
            var baseUrl = AutoUpdateService.GetBaseStudioUrl();
            if (string.IsNullOrEmpty(baseUrl))
            {
                StoreStatus = "No Studio address is set, so the store cannot be reached.";
                return;
            }

            var json = await Http.GetStringAsync($"{baseUrl}/api/store/heroes");
            var items = JsonSerializer.Deserialize<List<HeroStoreItem>>(json, StoreJsonOptions) ?? [];
            StoreItems.Clear();
            foreach (var item in items.Where(i => !string.IsNullOrWhiteSpace(i.Id) && i.Id.IndexOfAny(Path.GetInvalidFileNameChars()) < 0))
            {
                item.IsInstalled = IsInRoster(item.Id);
                StoreItems.Add(item);
            }
            StoreStatus = StoreItems.Count switch
            {
                0 => "The store has no heroes yet.",
                1 => "1 hero in the store.",
                var n => $"{n} heroes in the store."
            };
        }
        catch (Exception ex)
        {
            StoreStatus = $"The store could not be loaded: {ex.Message}";
        }
        finally
        {
            IsStoreLoading = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// The download goes to the session's temp folder; ImportPackAsync then verifies the pack,
    /// copies it into the library, scans and spawns it, and reports a refused pack itself.
    /// </summary>
    private async Task InstallStoreItemAsync(HeroStoreItem item)
    {
        item.IsInstalling = true;
        try
        {
            // Same rule as the update download: an absolute URL is used as is, a path is appended
            // to the Studio address.
            var url = item.DownloadUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? item.DownloadUrl
                : $"{AutoUpdateService.GetBaseStudioUrl()}{item.DownloadUrl}";
            var file = Path.Combine(TempDirectoryManager.Instance.CreateSubdirectory("store"), $"{item.Id}.hero");

            using (var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync();
                await using var target = File.Create(file);
                await source.CopyToAsync(target);
            }

            await Hub.ImportPackAsync(file);
            item.IsInstalled = IsInRoster(item.Id);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Could not install {item.Name}:\n{ex.Message}", "Hero Store", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            item.IsInstalling = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private static void OpenOnlineStudio()
    {
        try
        {
            Process.Start(new ProcessStartInfo { FileName = AutoUpdateService.GetBaseStudioUrl(), UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppLog.Warn("Could not open the online Studio", ex);
        }
    }

    public ICommand CheckForUpdatesCommand { get; }

    /// <summary>
    /// Both service calls report failures as text rather than throwing. After a successful start
    /// the installer closes and replaces the app, so the hub exits to let it.
    /// </summary>
    private static async Task CheckForUpdatesAsync()
    {
        var (available, info, error) = await AutoUpdateService.CheckForUpdateAsync();
        if (error != null)
        {
            MessageBox.Show($"Could not check for updates:\n{error}\n\nYou have version {AutoUpdateService.CurrentVersion}.",
                "Updates", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (!available || info == null)
        {
            MessageBox.Show($"You have the latest version ({AutoUpdateService.CurrentVersion}).",
                "Updates", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var answer = MessageBox.Show(
            $"Version {info.Version} is available (you have {AutoUpdateService.CurrentVersion}).\n\n{info.ReleaseNotes}\n\nDownload and install it now?",
            "Update Available", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes) return;

        var (ok, installError) = await AutoUpdateService.DownloadAndInstallUpdateAsync(info);
        if (ok)
            Hub.ExitHub();
        else
            MessageBox.Show($"The update was not installed:\n{installError}", "Updates", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

/// <summary>
/// Enabled state is re-read whenever WPF requeries commands; code that changes it outside user
/// input calls CommandManager.InvalidateRequerySuggested.
/// </summary>
public class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _execute(parameter);
}
