/*
 * Bindable entry for a downloadable hero in a store list: plain descriptive fields plus two state
 * flags. IsInstalled and IsInstalling refresh ActionText and CanInstall, so the install button's
 * label and enabled state follow the install progress.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DalsaVio.Launcher.Models;

public class HeroStoreItem : INotifyPropertyChanged
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Category { get; set; } = "Companion";
    public string Badge { get; set; } = "WITH PLAN";
    public string DownloadUrl { get; set; } = string.Empty;
    public long SizeBytes { get; set; } = 0;

    /// <summary>
    /// Zero or negative sizes read "Starter Pack". Sizes under 1 MiB use whole KB with integer
    /// division, and at least 1, so 500 bytes gives "1 KB". Larger sizes use one decimal place, so
    /// 3,670,016 bytes gives "3.5 MB".
    /// </summary>
    public string FileSizeText =>
        SizeBytes <= 0 ? "Starter Pack" : SizeBytes < 1024 * 1024 ? $"{Math.Max(1L, SizeBytes / 1024)} KB" : $"{SizeBytes / (1024.0 * 1024.0):F1} MB";

    private bool _isInstalled = false;
    public bool IsInstalled
    {
        get => _isInstalled;
        set
        {
            if (_isInstalled != value)
            {
                _isInstalled = value;
                OnPropertyChanged(nameof(IsInstalled));
                OnPropertyChanged(nameof(ActionText));
                OnPropertyChanged(nameof(CanInstall));
            }
        }
    }

    private bool _isInstalling = false;
    public bool IsInstalling
    {
        get => _isInstalling;
        set
        {
            if (_isInstalling != value)
            {
                _isInstalling = value;
                OnPropertyChanged(nameof(IsInstalling));
                OnPropertyChanged(nameof(ActionText));
                OnPropertyChanged(nameof(CanInstall));
            }
        }
    }

    /// <summary>
    /// False while installing and once installed.
    /// </summary>
    public bool CanInstall => !IsInstalled && !IsInstalling;

    public string ActionText => IsInstalling ? "Installing..." : (IsInstalled ? "Installed ✓" : "1-Click Install");

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
