/*
 * Plays the launcher's short effects through WPF MediaPlayer instances, which allow panning and
 * volume per play. System.Media SoundPlayer copies serve as a fallback when a player is null or
 * throws. Initialize is reached lazily from the Play methods. It writes the generated WAVs at full
 * loudness into the session's sfx folder and opens players on them. It also builds in-memory
 * fallbacks with the current volume baked in, since SoundPlayer has no volume control. Volume and
 * mute changes push the level to the players and rebuild the fallbacks. Custom voice lines, when
 * present, replace the generated click reaction.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Media;
using System.Text.Json;
using System.Windows.Media;
using DalsaVio.Core;
using DalsaVio.Launcher.Models;

namespace DalsaVio.Launcher.Services;

/// <summary>
/// Plays the generated mono WAV effects, written to the session's temp folder, and the custom
/// voice lines.
/// </summary>
public class SoundEffectManager
{
    private static SoundEffectManager? _instance;
    /// <summary>
    /// The instance is created on first access and shared by every caller.
    /// </summary>
    public static SoundEffectManager Instance => _instance ??= new SoundEffectManager();

    /// <summary>
    /// The starting volume is 0.7 on MediaPlayer's 0–1 scale. Mute is kept separately, so unmuting
    /// restores this value.
    /// </summary>
    private double _volume = 0.7;
    private bool _isMuted = false;

    public event Action<double>? OnVolumeChanged;
    public event Action<bool>? OnMuteChanged;

    public double Volume
    {
        get => _volume;
        set
        {
            // Out-of-range values are clamped before use: 1.3 becomes 1.0 and −0.2 becomes 0.0.
            // Listeners receive the clamped value.
            _volume = Math.Clamp(value, 0.0, 1.0);
            UpdatePlayerVolumes();
            OnVolumeChanged?.Invoke(_volume);
        }
    }

    public bool IsMuted
    {
        get => _isMuted;
        set
        {
            // Muting leaves _volume untouched. The players drop to 0 and return to _volume when
            // unmuted.
            _isMuted = value;
            UpdatePlayerVolumes();
            OnMuteChanged?.Invoke(_isMuted);
        }
    }

    private bool _enableFootsteps = true;
    public bool EnableFootsteps
    {
        get => _enableFootsteps;
        set => _enableFootsteps = value;
    }

    private bool _enableVoiceReaction = true;
    public bool EnableVoiceReaction
    {
        get => _enableVoiceReaction;
        set => _enableVoiceReaction = value;
    }

    private bool _enableVideoSoundtrack = true;
    public bool EnableVideoSoundtrack
    {
        get => _enableVideoSoundtrack;
        set => _enableVideoSoundtrack = value;
    }

    private bool _enableSpatialAudio = true;
    public bool EnableSpatialAudio
    {
        get => _enableSpatialAudio;
        set => _enableSpatialAudio = value;
    }

    private bool _enableSpawnGreeting = true;
    public bool EnableSpawnGreeting
    {
        get => _enableSpawnGreeting;
        set => _enableSpawnGreeting = value;
    }

    private ReactionAudioStyle _reactionStyle = ReactionAudioStyle.HeroicFanfare;
    public ReactionAudioStyle SelectedReactionStyle
    {
        get => _reactionStyle;
        set
        {
            // Only a real change triggers the regeneration of the reaction file and its fallback.
            if (_reactionStyle != value)
            {
                _reactionStyle = value;
                ReloadReactionSound();
            }
        }
    }

    public ObservableCollection<VoiceLineItem> CustomVoiceLines { get; } = new();
    /// <summary>
    /// A round-robin position into CustomVoiceLines, advanced on each click reaction while lines
    /// exist.
    /// </summary>
    private int _customVoiceIndex = 0;

    /// <summary>
    /// Serializes Initialize and ReloadReactionSound so the reaction file and its player are not
    /// written by both at once.
    /// </summary>
    private readonly object _initLock = new();

    private MediaPlayer? _footstepPlayer1;
    /// <summary>
    /// Two players on the same footstep file let a new step start while the previous one still
    /// sounds.
    /// </summary>
    private MediaPlayer? _footstepPlayer2;
    private bool _nextFootstepOnSecondPlayer;
    private MediaPlayer? _clickReactionPlayer;
    private MediaPlayer? _celebrationPlayer;
    private MediaPlayer? _dropLandingPlayer;
    private MediaPlayer? _whooshPlayer;
    private MediaPlayer? _customVoicePlayer;

    /// <summary>
    /// In-memory fallbacks whose loudness is fixed when they are generated. They are replaced
    /// whenever the volume, mute or reaction style changes.
    /// </summary>
    private SoundPlayer? _footstepFallback;
    private SoundPlayer? _clickFallback;
    private SoundPlayer? _celebrationFallback;
    private SoundPlayer? _dropFallback;
    private SoundPlayer? _whooshFallback;

    /// <summary>
    /// Set only after every step succeeds. It is read outside the lock for the fast path.
    /// </summary>
    private bool _isInitialized = false;

    public void Initialize()
    {
        // The first check skips the lock on later calls. The second check, inside the lock, stops
        // a thread that waited from building everything again.
        if (_isInitialized) return;
        lock (_initLock)
        {
            if (_isInitialized) return;

            try
            {
                var sfxDir = Path.Combine(TempDirectoryManager.Instance.SessionRoot, "sfx");
                if (!Directory.Exists(sfxDir)) Directory.CreateDirectory(sfxDir);

                var footstepSfxPath = Path.Combine(sfxDir, "sfx_footstep.wav");
                var pokeSfxPath = Path.Combine(sfxDir, "sfx_poke.wav");
                var celebSfxPath = Path.Combine(sfxDir, "sfx_celebrate.wav");
                var landSfxPath = Path.Combine(sfxDir, "sfx_landing.wav");
                var whooshSfxPath = Path.Combine(sfxDir, "sfx_whoosh.wav");

                // Existing files are reused, so a retry after a failed Initialize writes only what
                // is missing. Files are generated at volume 1.0 because MediaPlayer scales them at
                // play time.
                if (!File.Exists(footstepSfxPath)) File.WriteAllBytes(footstepSfxPath, PcmWavGenerator.GenerateFootstepWav());
                // The reaction file uses the style selected at the time of this call.
                if (!File.Exists(pokeSfxPath)) File.WriteAllBytes(pokeSfxPath, PcmWavGenerator.GeneratePokeVoiceWav(1.0, _reactionStyle));
                if (!File.Exists(celebSfxPath)) File.WriteAllBytes(celebSfxPath, PcmWavGenerator.GenerateCelebrationFanfareWav());
                if (!File.Exists(landSfxPath)) File.WriteAllBytes(landSfxPath, PcmWavGenerator.GenerateDropLandingWav());
                if (!File.Exists(whooshSfxPath)) File.WriteAllBytes(whooshSfxPath, PcmWavGenerator.GenerateWhooshWav());

                // MediaPlayer players, which can pan and set their own volume.
                _footstepPlayer1 = CreateSfxPlayer(footstepSfxPath);
                // A second footstep player on the same file, used alternately with the first.
                _footstepPlayer2 = CreateSfxPlayer(footstepSfxPath);
                _clickReactionPlayer = CreateSfxPlayer(pokeSfxPath);
                _celebrationPlayer = CreateSfxPlayer(celebSfxPath);
                _dropLandingPlayer = CreateSfxPlayer(landSfxPath);
                _whooshPlayer = CreateSfxPlayer(whooshSfxPath);

                // SoundPlayer fallbacks: mono, with the volume baked in.
                _footstepFallback = new SoundPlayer(new MemoryStream(PcmWavGenerator.GenerateFootstepWav(_isMuted ? 0.0 : _volume)));
                // LoadAsync starts loading the in-memory WAV ahead of the first Play.
                _footstepFallback.LoadAsync();

                _clickFallback = new SoundPlayer(new MemoryStream(PcmWavGenerator.GeneratePokeVoiceWav(_isMuted ? 0.0 : _volume, _reactionStyle)));
                _clickFallback.LoadAsync();

                _celebrationFallback = new SoundPlayer(new MemoryStream(PcmWavGenerator.GenerateCelebrationFanfareWav(_isMuted ? 0.0 : _volume)));
                _celebrationFallback.LoadAsync();

                _dropFallback = new SoundPlayer(new MemoryStream(PcmWavGenerator.GenerateDropLandingWav(_isMuted ? 0.0 : _volume)));
                _dropFallback.LoadAsync();

                _whooshFallback = new SoundPlayer(new MemoryStream(PcmWavGenerator.GenerateWhooshWav(_isMuted ? 0.0 : _volume)));
                _whooshFallback.LoadAsync();

                // An exception skips this line, so the next Play call runs Initialize again.
                _isInitialized = true;
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Regenerates the click reaction sound as soon as the user picks another style.
    /// </summary>
    public void ReloadReactionSound()
    {
        // Shares the init lock, so a style change cannot write the reaction file while Initialize
        // is writing it.
        lock (_initLock)
        {
        try
        {
            var sfxDir = Path.Combine(TempDirectoryManager.Instance.SessionRoot, "sfx");
            var pokeSfxPath = Path.Combine(sfxDir, "sfx_poke.wav");

            // Unlike Initialize, this always overwrites the file, because it still holds the
            // previous style's sound.
            File.WriteAllBytes(pokeSfxPath, PcmWavGenerator.GeneratePokeVoiceWav(1.0, _reactionStyle));

            if (_clickReactionPlayer != null)
            {
                // Reopening the existing player points it at the rewritten file.
                _clickReactionPlayer.Open(new Uri(pokeSfxPath, UriKind.Absolute));
            }
            else
            {
                // With no player yet, one is created here at the current volume.
                _clickReactionPlayer = CreateSfxPlayer(pokeSfxPath);
            }

            // The fallback is rebuilt with the new style and the current volume baked in.
            _clickFallback = new SoundPlayer(new MemoryStream(PcmWavGenerator.GeneratePokeVoiceWav(_isMuted ? 0.0 : _volume, _reactionStyle)));
            _clickFallback.LoadAsync();
        }
        catch (Exception ex)
        {
            AppLog.Warn("Could not load the click reaction sounds", ex);
        }
        }
    }

    /// <summary>
    /// Returns null instead of throwing, which leaves that effect to its SoundPlayer fallback.
    /// </summary>
    private MediaPlayer? CreateSfxPlayer(string path)
    {
        try
        {
            var player = new MediaPlayer();
            player.Open(new Uri(path, UriKind.Absolute));
            // The initial level is the plain volume. PlayEffect sets the level again on every
            // play.
            player.Volume = _isMuted ? 0.0 : _volume;
            return player;
        }
        catch
        {
            return null;
        }
    }

    private void UpdatePlayerVolumes()
    {
        // The effective level is 0 while muted and the volume otherwise.
        double v = _isMuted ? 0.0 : _volume;
        try
        {
            // Footsteps run at 75 %, the same share PlayFootstep passes to PlayEffect.
            if (_footstepPlayer1 != null) _footstepPlayer1.Volume = v * 0.75;
            if (_footstepPlayer2 != null) _footstepPlayer2.Volume = v * 0.75;
            if (_clickReactionPlayer != null) _clickReactionPlayer.Volume = v;
            if (_celebrationPlayer != null) _celebrationPlayer.Volume = v;
            if (_dropLandingPlayer != null) _dropLandingPlayer.Volume = v;
            if (_whooshPlayer != null) _whooshPlayer.Volume = v;
            if (_customVoicePlayer != null) _customVoicePlayer.Volume = v;

            // SoundPlayer cannot change volume, so each fallback is regenerated at the new level.
            // This runs on every Volume or IsMuted change, even before Initialize has created any
            // players.
            _footstepFallback = new SoundPlayer(new MemoryStream(PcmWavGenerator.GenerateFootstepWav(v)));
            _footstepFallback.LoadAsync();

            _clickFallback = new SoundPlayer(new MemoryStream(PcmWavGenerator.GeneratePokeVoiceWav(v, _reactionStyle)));
            _clickFallback.LoadAsync();

            _celebrationFallback = new SoundPlayer(new MemoryStream(PcmWavGenerator.GenerateCelebrationFanfareWav(v)));
            _celebrationFallback.LoadAsync();
            _dropFallback = new SoundPlayer(new MemoryStream(PcmWavGenerator.GenerateDropLandingWav(v)));
            _dropFallback.LoadAsync();
            _whooshFallback = new SoundPlayer(new MemoryStream(PcmWavGenerator.GenerateWhooshWav(v)));
            _whooshFallback.LoadAsync();
        }
        catch (Exception ex)
        {
            AppLog.Warn("Could not rebuild the fallback sound effects", ex);
        }
    }

    public void PlayFootstep(double pan = 0)
    {
        // Returns before Initialize when footsteps are disabled, sound is muted or the volume is
        // at most 1 %. Nothing is generated while sound is off.
        if (!_enableFootsteps || _isMuted || _volume <= 0.01) return;
        Initialize();
        // Alternating the two players lets a step start while the previous one still rings.
        var player = _nextFootstepOnSecondPlayer ? _footstepPlayer2 : _footstepPlayer1;
        // Flips the player for the next call: step one uses player 1, step two player 2, step
        // three player 1 again.
        _nextFootstepOnSecondPlayer = !_nextFootstepOnSecondPlayer;
        // Footsteps play at 75 % of the volume, so volume 0.7 gives a player level of 0.525.
        PlayEffect(player, _footstepFallback, pan, 0.75, "footstep");
    }

    public void PlayClickReaction(double pan = 0)
    {
        if (!_enableVoiceReaction || _isMuted || _volume <= 0.01) return;
        Initialize();

        try
        {
            // Any custom voice line takes over the reaction entirely. The generated sound plays
            // only when the list is empty.
            if (CustomVoiceLines.Count > 0)
            {
                // Cycles through the lines in order. With three lines, successive clicks play
                // indexes 0, 1, 2, 0, and so on.
                int idx = Math.Abs(_customVoiceIndex++) % CustomVoiceLines.Count;
                var line = CustomVoiceLines[idx];
                // If a line's file is missing, nothing plays, and the return below still skips the
                // generated sound.
                if (File.Exists(line.FilePath))
                {
                    // Created on first use and shared with PlayVoiceLinePreview.
                    if (_customVoicePlayer == null) _customVoicePlayer = new MediaPlayer();
                    _customVoicePlayer.Open(new Uri(line.FilePath, UriKind.Absolute));
                    _customVoicePlayer.Volume = _isMuted ? 0.0 : _volume;
                    _customVoicePlayer.Balance = 0.0; // Voice lines play centred, without panning
                    _customVoicePlayer.Position = TimeSpan.Zero;
                    _customVoicePlayer.Play();
                }
                return;
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("Could not play the custom voice line", ex);
            // A failure is logged and ends the call without trying the generated sound.
            return;
        }

        // Without custom voice lines the generated reaction sound of the chosen style plays.
        PlayEffect(_clickReactionPlayer, _clickFallback, pan, 1.0, "click");
    }

    public void PlayCelebrationFanfare(double pan = 0)
    {
        // There is no enable flag here. Only mute or a near-zero volume silences it, and
        // PlaySpawnGreeting passes through these same checks.
        if (_isMuted || _volume <= 0.01) return;
        Initialize();
        PlayEffect(_celebrationPlayer, _celebrationFallback, pan, 1.0, "celebration");
    }

    /// <summary>
    /// Plays a generated effect as PlayDropLanding does: pan clamped while spatial audio is on,
    /// the player rewound and played at its share of the volume, and the baked-in fallback when
    /// there is no player or it throws.
    /// </summary>
    private void PlayEffect(MediaPlayer? player, SoundPlayer? fallback, double pan, double volumeShare, string what)
    {
        try
        {
            if (player != null)
            {
                // Balance runs from −1 (left) to 1 (right), and the clamp stops short of fully
                // one-sided. With spatial audio off, the sound is centred.
                player.Balance = _enableSpatialAudio ? Math.Clamp(pan, -0.95, 0.95) : 0.0;
                // Recomputed on every play from the current volume and mute, then scaled by the
                // caller's share.
                player.Volume = (_isMuted ? 0.0 : _volume) * volumeShare;
                // Rewinding makes a replay start from the beginning even after an earlier play has
                // ended.
                player.Position = TimeSpan.Zero;
                player.Play();
            }
            else
            {
                // The fallback is used when the player is null. It can also be null if Initialize
                // has not completed.
                fallback?.Play();
            }
        }
        catch
        {
            // If the player throws, the fallback is tried through BestEffort.Run with a
            // description naming the effect.
            BestEffort.Run(() => fallback?.Play(), $"play the fallback {what} sound");
        }
    }

    public void PlaySpawnGreeting(double pan = 0)
    {
        // Its own switch is checked first. PlayCelebrationFanfare then applies the mute and volume
        // checks.
        if (!_enableSpawnGreeting) return;
        PlayCelebrationFanfare(pan);
    }

    public void PlayVoiceLinePreview(VoiceLineItem item)
    {
        // A null item, an empty path or a missing file returns without a sound.
        if (item == null || string.IsNullOrEmpty(item.FilePath) || !File.Exists(item.FilePath)) return;
        try
        {
            // Shares the voice-line player with PlayClickReaction, so opening a preview replaces
            // whatever line it was playing.
            if (_customVoicePlayer == null) _customVoicePlayer = new MediaPlayer();
            _customVoicePlayer.Open(new Uri(item.FilePath, UriKind.Absolute));
            // No enable flag applies to previews. While muted, the preview still runs at level 0.
            _customVoicePlayer.Volume = _isMuted ? 0.0 : _volume;
            _customVoicePlayer.Balance = 0.0;
            _customVoicePlayer.Position = TimeSpan.Zero;
            _customVoicePlayer.Play();
        }
        catch (Exception ex)
        {
            AppLog.Warn($"Could not play '{item.FilePath}'", ex);
        }
    }

    public void PlayDropLanding(double pan = 0)
    {
        if (_isMuted || _volume <= 0.01) return;
        Initialize();
        try
        {
            // The same steps as PlayEffect with a full volume share.
            double finalPan = _enableSpatialAudio ? Math.Clamp(pan, -0.95, 0.95) : 0.0;
            if (_dropLandingPlayer != null)
            {
                _dropLandingPlayer.Balance = finalPan;
                _dropLandingPlayer.Volume = _isMuted ? 0.0 : _volume;
                _dropLandingPlayer.Position = TimeSpan.Zero;
                _dropLandingPlayer.Play();
            }
            else
            {
                _dropFallback?.Play();
            }
        }
        catch
        {
            BestEffort.Run(() => _dropFallback?.Play(), "play the fallback landing sound");
        }
    }

    public void PlayWhoosh(double pan = 0)
    {
        if (_isMuted || _volume <= 0.01) return;
        Initialize();
        try
        {
            // The same steps as PlayEffect with a full volume share, using the whoosh player and
            // its fallback.
            double finalPan = _enableSpatialAudio ? Math.Clamp(pan, -0.95, 0.95) : 0.0;
            if (_whooshPlayer != null)
            {
                _whooshPlayer.Balance = finalPan;
                _whooshPlayer.Volume = _isMuted ? 0.0 : _volume;
                _whooshPlayer.Position = TimeSpan.Zero;
                _whooshPlayer.Play();
            }
            else
            {
                _whooshFallback?.Play();
            }
        }
        catch
        {
            BestEffort.Run(() => _whooshFallback?.Play(), "play the fallback whoosh sound");
        }
    }
}
