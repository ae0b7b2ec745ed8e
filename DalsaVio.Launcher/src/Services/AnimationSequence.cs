/*
 * Holds an animation as an ordered list of frame slots and hands out frames by index, keeping only
 * a small number of decoded frames in memory. The slots come from one of two builds: a pack
 * archive with its manifest, or a folder of frame files for each clip. Each build gathers its
 * slots, behavior-state ranges and average frame rate in local collections, swaps them in under
 * _lock, and then decodes the first eight frames. The Get…Frame methods wrap or limit an index to
 * a range, queue background decodes of the next four slots, and return the result of
 * EnsureDecoded. The decoded cache, its LRU list and node map, and the prefetch set all share
 * _lock and are always cleared together.
 */
using System.IO;
using System.IO.Compression;
using System.Windows;
using DalsaVio.Core.Packs;
using DalsaVio.Launcher.Models;

namespace DalsaVio.Launcher.Services;

public partial class AnimationSequence
{
    /// <summary>
    /// Upper bound on the number of decoded frames kept. EvictIfNeededLocked drops the least
    /// recently touched frames once the count goes above it, so up to 24 frames stay in memory.
    /// </summary>
    private const int MaxDecodedCacheSize = 24;
    /// <summary>
    /// Number of slots after the one just returned that SchedulePrefetch queues, wrapping past the
    /// end. With 12 slots, starting from index 10 it queues 11, 0, 1 and 2.
    /// </summary>
    private const int PrefetchAheadCount = 4;

    /// <summary>
    /// One frame of the sequence: either compressed bytes read from an archive or a path to a frame
    /// file, plus the clip settings copied onto it at build time.
    /// </summary>
    protected sealed class FrameSlot
    {
        /// <summary>
        /// Set by the archive build. The folder build leaves it null and sets FilePath instead.
        /// </summary>
        public byte[]? CompressedBytes { get; init; }
        public string? FilePath { get; init; }
        /// <summary>
        /// Settable so that OverrideMovement can rewrite it after a build.
        /// </summary>
        public ClipMovement Movement { get; set; }
        public ClipBehaviorState BehaviorState { get; set; }
        public string EntryName { get; init; } = string.Empty;
        public double SpeedMultiplier { get; init; } = 1.0;
        /// <summary>
        /// True for the first frame of each clip, in both builds.
        /// </summary>
        public bool IsClipTransition { get; init; }
        public bool FlipHorizontal { get; init; }

        public string? AudioFilePath { get; init; }

        public byte[]? AlphaGrid { get; set; }
    }

    /// <summary>
    /// A slot's position in this list is the frame index used by every getter and by _stateRanges.
    /// </summary>
    protected readonly List<FrameSlot> _slots = new();
    /// <summary>
    /// Decoded frames keyed by slot index. Each key is also tracked in _lruOrder and _lruNodes so
    /// it can be evicted.
    /// </summary>
    private readonly Dictionary<int, AnimationFrame> _decodedCache = new();
    /// <summary>
    /// Slot indexes ordered from least to most recently touched. The first node is the next one
    /// evicted.
    /// </summary>
    private readonly LinkedList<int> _lruOrder = new();
    /// <summary>
    /// Lets TouchLruLocked find the node for an index directly, instead of searching the linked
    /// list.
    /// </summary>
    private readonly Dictionary<int, LinkedListNode<int>> _lruNodes = new();
    /// <summary>
    /// Inclusive first and last slot index for each behavior state. Only the archive build fills
    /// it, and only for states other than Auto.
    /// </summary>
    private readonly Dictionary<ClipBehaviorState, (int Start, int End)> _stateRanges = new();
    /// <summary>
    /// Indexes already queued for background decode, so SchedulePrefetch never queues the same slot
    /// twice while one decode is still running.
    /// </summary>
    private readonly HashSet<int> _prefetchInFlight = new();
    /// <summary>
    /// Guards the slots, cache, LRU structures, prefetch set, state ranges, current index and build
    /// height. Methods whose names end in Locked expect the caller to already hold it.
    /// </summary>
    protected readonly object _lock = new();
    /// <summary>
    /// Height chosen by the last build. It is used only while no positive height has been
    /// requested.
    /// </summary>
    private int _buildDecodeHeight = 720;
    private bool _frameReadFailureLogged;

    /// <summary>
    /// A height set through SetDecodePixelHeight wins over the build's height. For example, with a
    /// build height of 900, a requested height of 0 gives 900 and a requested height of 480 gives
    /// 480.
    /// </summary>
    private int DecodeHeightLocked => _requestedDecodeHeight > 0 ? _requestedDecodeHeight : _buildDecodeHeight;

    /// <summary>
    /// Ignores zero or negative heights and a repeat of the current request. A new height drops
    /// every decoded frame, so frames are decoded again at that size.
    /// </summary>
    public void SetDecodePixelHeight(int height)
    {
        if (height <= 0) return;
        lock (_lock)
        {
            if (height == _requestedDecodeHeight) return;
            _requestedDecodeHeight = height;
            ClearDecodedCacheLocked();
        }
    }

    /// <summary>
    /// Cancelled when a new build starts or when Clear runs.
    /// </summary>
    protected CancellationTokenSource? _loadCts;

    public double AverageFps { get; protected set; } = 24.0;
    public string? PrimarySoundtrackPath { get; set; }
    public int TotalFrames { get { lock(_lock) return _slots.Count; } }
    public int CurrentFrameIndex
    {
        get { lock(_lock) return _currentFrameIndex; }
        // The setter does nothing while the sequence is empty and otherwise clamps the value. With
        // 10 slots, 15 becomes 9 and -3 becomes 0.
        set { lock(_lock) { if (_slots.Count > 0) _currentFrameIndex = Math.Clamp(value, 0, _slots.Count - 1); } }
    }
    public int ClipCount { get; protected set; } = 1;
    public bool IsLoaded => TotalFrames > 0;
    protected int _currentFrameIndex = 0;

    private int _requestedDecodeHeight;
    /// <summary>
    /// Incremented on every clear of the decoded cache.
    /// </summary>
    private int _cacheGeneration;

    /// <summary>
    /// When set, later builds use this movement instead of each clip's own movement.
    /// </summary>
    private ClipMovement? _movementOverride;
    /// <summary>
    /// Stores the movement for later builds and also rewrites it on every existing slot and every
    /// frame already decoded.
    /// </summary>
    public void OverrideMovement(ClipMovement movement)
    {
        _movementOverride = movement;
        lock (_lock)
        {
            foreach (var slot in _slots) slot.Movement = movement;
            foreach (var cached in _decodedCache.Values) cached.Movement = movement;
        }
    }

    public bool HasBehaviorState(ClipBehaviorState state)
    {
        lock (_lock)
            return _stateRanges.ContainsKey(state);
    }

    /// <summary>
    /// Returns null when the state has no range, so a caller can tell a missing state apart from a
    /// range that starts at 0.
    /// </summary>
    public (int Start, int End)? GetBehaviorStateRange(ClipBehaviorState state)
    {
        lock (_lock)
            return _stateRanges.TryGetValue(state, out var range) ? range : null;
    }

    /// <summary>
    /// The comparison ignores case, so FRAME_01.PNG counts.
    /// </summary>
    private static bool IsSupportedFrameName(string name) =>
        name.EndsWith(".webp", StringComparison.OrdinalIgnoreCase) ||
        name.EndsWith(".png", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Cancels any earlier build, checks the archive and manifest with HeroPackSecurity, then walks
    /// the clips in SequenceOrder and adds one slot for each frame entry. Returns 0 when no frames
    /// were found or the token was cancelled; if that happens before the swap, the previous slots
    /// stay installed. Both callbacks run after the first frames are decoded, one straight after
    /// the other.
    /// </summary>
    public virtual async Task<int> BuildSequenceFromZipAsync(
        ZipArchive zip,
        StandaloneManifest manifest,
        int decodePixelHeight = 0,
        Action? onInitialFramesReady = null,
        Action? onFullyLoaded = null,
        CancellationToken cancellationToken = default)
    {
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        // The source is linked, so either the caller's token or a later build or Clear can stop
        // this build.
        _loadCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var token = _loadCts.Token;
        ClearDecodedCache();
        HeroPackSecurity.ValidateArchive(zip);
        HeroPackSecurity.SanitizeManifest(manifest);

        // Without an explicit height, the decode height is 2.5 times the character height, with a
        // floor of 720. A character height of 400 gives 1000; a height of 200 gives 720.
        int finalDecodeHeight = decodePixelHeight > 0
            ? decodePixelHeight
            : (int)Math.Max(720, manifest.CharacterHeight * 2.5);

        var orderedClips = manifest.Clips.OrderBy(c => c.SequenceOrder).ToList();
        var tempSlots = new List<FrameSlot>();
        var stateRanges = new Dictionary<ClipBehaviorState, (int Start, int End)>();
        double totalDeclaredDuration = 0.0;
        long totalFrameMemory = 0; // Enforce memory limit

        PrimarySoundtrackPath = null;
        // Maps an audio file name to its extracted temp path, so clips that share a file reuse one
        // copy.
        var audioPathCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var clip in orderedClips)
        {
            if (token.IsCancellationRequested) break;

            string? clipAudioPath = null;
            // When the file was already extracted for an earlier clip, TryGetValue also fills
            // clipAudioPath.
            if (!string.IsNullOrEmpty(clip.AudioFile) && !audioPathCache.TryGetValue(clip.AudioFile, out clipAudioPath))
            {
                // Matches an entry by its bare name or by a path suffix, taking the first entry
                // that fits.
                var audioEntry = zip.Entries.FirstOrDefault(e => e.Name.Equals(clip.AudioFile, StringComparison.OrdinalIgnoreCase) ||
                                                                 e.FullName.EndsWith(clip.AudioFile, StringComparison.OrdinalIgnoreCase));
                if (audioEntry != null && HeroPackSecurity.IsSafeEntryPath(audioEntry.FullName))
                {
                    try
                    {
                        // A fresh GUID in the file name keeps extractions from separate builds
                        // apart in the session folder.
                        var tempAudioPath = Path.Combine(
                            TempDirectoryManager.Instance.SessionRoot,
                            $"standalone_{Guid.NewGuid():N}_{Path.GetFileName(clip.AudioFile)}");

                        if (!File.Exists(tempAudioPath))
                        {
                            var audioBytes = HeroPackSecurity.ReadEntryBounded(audioEntry, HeroPackSecurity.MaxAudioBytes);
                            File.WriteAllBytes(tempAudioPath, audioBytes);
                        }

                        clipAudioPath = tempAudioPath;
                        audioPathCache[clip.AudioFile] = tempAudioPath;

                        // The first audio file extracted becomes the primary soundtrack.
                        if (PrimarySoundtrackPath == null)
                            PrimarySoundtrackPath = tempAudioPath;
                    }
                    catch (Exception ex)
                    {
                        // A failed extraction leaves this clip without audio and does not stop the
                        // build. The name is not cached, so a later clip with the same file tries
                        // again.
                        AppLog.Warn($"Could not extract the audio for clip '{clip.AudioFile}'", ex);
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(clip.FramesSubdir))
            {
                // Normalises the subfolder to forward slashes with exactly one trailing slash, so
                // 'clips\idle\' and 'clips/idle' both become 'clips/idle/'. The trailing slash
                // keeps 'idle' from matching 'idle2'.
                string prefix = clip.FramesSubdir.TrimEnd('/', '\\').Replace('\\', '/') + "/";
                // Entries are sorted by name with an ordinal comparison, so frame_10 sorts before
                // frame_2 unless the numbers are zero-padded.
                var clipFrameEntries = zip.Entries
                    .Where(e => e.FullName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
                                IsSupportedFrameName(e.Name))
                    .OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (clipFrameEntries.Count > 0)
                {
                    int stateStartIndex = tempSlots.Count;

                    for (int i = 0; i < clipFrameEntries.Count; i++)
                    {
                        if (token.IsCancellationRequested) break;
                        // The frame cap counts across all clips. Once it is reached, the remaining
                        // clips add no frames.
                        if (tempSlots.Count >= HeroPackSecurity.MaxSequenceFrames) break;

                        var frameEntry = clipFrameEntries[i];
                        var compressedBytes = HeroPackSecurity.ReadEntryBounded(frameEntry, HeroPackSecurity.MaxFrameBytes);
                        // The budget counts the compressed bytes of all frames, not their decoded
                        // size. Going over it aborts the whole build with an exception, before the
                        // swap.
                        totalFrameMemory += compressedBytes.Length;

                        if (totalFrameMemory > HeroPackSecurity.MaxSequenceTotalFrameBytes)
                            throw new InvalidDataException("Pack frame payload exceeds maximum allowed memory budget.");

                        tempSlots.Add(new FrameSlot
                        {
                            CompressedBytes = compressedBytes,
                            EntryName = frameEntry.Name,
                            Movement = _movementOverride ?? clip.Movement,
                            BehaviorState = clip.BehaviorState,
                            SpeedMultiplier = 1.0,
                            IsClipTransition = i == 0,
                            FlipHorizontal = clip.FlipHorizontal,
                            AudioFilePath = clipAudioPath
                        });
                    }

                    // This equals stateStartIndex - 1 when the loop added nothing, and the next
                    // check rejects that case.
                    int stateEndIndex = tempSlots.Count - 1;

                    if (stateEndIndex >= stateStartIndex && clip.BehaviorState != ClipBehaviorState.Auto)
                    {
                        if (!stateRanges.TryGetValue(clip.BehaviorState, out var existingRange))
                        {
                            stateRanges[clip.BehaviorState] = (stateStartIndex, stateEndIndex);
                        }
                        else
                        {
                            // A state used by several clips gets a single span from its lowest to
                            // its highest index, which also covers any clips in between. Idle
                            // frames at 0–9 and 20–29 give a range of 0–29.
                            stateRanges[clip.BehaviorState] = (Math.Min(existingRange.Start, stateStartIndex),
                                                               Math.Max(existingRange.End, stateEndIndex));
                        }
                    }

                    if (clip.Fps > 0 && clipFrameEntries.Count > 0)
                    {
                        // Uses the entry count, not the number of frames kept after a cap or a
                        // cancel. For example, 48 frames at 24 fps add 2 seconds.
                        totalDeclaredDuration += (clipFrameEntries.Count / clip.Fps);
                    }
                }
            }
        }

        if (tempSlots.Count == 0 || token.IsCancellationRequested) return 0;

        // Counts every manifest clip, including clips that contributed no frames.
        ClipCount = orderedClips.Count;
        // A single clip keeps its own declared rate. Otherwise the rate is slots divided by
        // declared seconds, clamped to 10–120, so 120 slots over 4 s gives 30. If that is not
        // possible, it falls back to the first clip's rate, then to 24.
        if (orderedClips.Count == 1 && orderedClips[0].Fps > 0)
        {
            AverageFps = orderedClips[0].Fps;
        }
        else if (totalDeclaredDuration > 0)
        {
            AverageFps = Math.Clamp(tempSlots.Count / totalDeclaredDuration, 10.0, 120.0);
        }
        else if (orderedClips.Count > 0 && orderedClips[0].Fps > 0)
        {
            AverageFps = orderedClips[0].Fps;
        }
        else
        {
            AverageFps = 24.0;
        }

        // The list is built without the lock and swapped in under it, so readers never see a
        // partly built sequence. Frames decoded from the old slots while the archive was read are
        // dropped with them.
        lock (_lock)
        {
            ClearDecodedCacheLocked();
            _slots.Clear();
            _slots.AddRange(tempSlots);
            _stateRanges.Clear();
            foreach (var kvp in stateRanges) _stateRanges[kvp.Key] = kvp.Value;
            _currentFrameIndex = 0;
            _buildDecodeHeight = finalDecodeHeight;
        }

        // Decodes up to the first eight frames on a worker thread before the callbacks run. If
        // cancellation arrives after the swap, the new slots stay installed but 0 is returned.
        int initialBatch = Math.Min(8, tempSlots.Count);
        await Task.Run(() =>
        {
            for (int i = 0; i < initialBatch; i++)
            {
                if (token.IsCancellationRequested) break;
                EnsureDecoded(i);
            }
        });

        if (token.IsCancellationRequested) return 0;

        onInitialFramesReady?.Invoke();
        onFullyLoaded?.Invoke();

        return tempSlots.Count;
    }

    /// <summary>
    /// Builds slots from the frame_*.webp files in each clip's folder, using frame_*.png only when
    /// a folder has no webp files, and reports progress along the way. Cancellation comes only from
    /// a later build or from Clear. Every slot is given the Auto state, so this build records no
    /// state ranges.
    /// </summary>
    public virtual async Task<int> BuildSequenceAsync(
        IEnumerable<CharacterClip> orderedClips,
        int decodePixelHeight = 0,
        IProgress<(double Percentage, string StatusText)>? progress = null)
    {
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = new CancellationTokenSource();
        var token = _loadCts.Token;

        var clipsList = orderedClips.ToList();
        progress?.Report((0.0, "Preparing animation frames..."));

        // Defaults to 720, without the character-height scaling used by the archive build.
        int finalDecodeHeight = decodePixelHeight > 0 ? decodePixelHeight : 720;
        var tempSlots = new List<FrameSlot>();
        var stateRanges = new Dictionary<ClipBehaviorState, (int Start, int End)>();
        double totalDuration = 0.0;

        int totalClips = clipsList.Count;
        for (int c = 0; c < totalClips; c++)
        {
            var clip = clipsList[c];
            if (string.IsNullOrEmpty(clip.FramesDirectory) || !Directory.Exists(clip.FramesDirectory))
            {
                continue;
            }

            var frameFiles = Directory.GetFiles(clip.FramesDirectory, "frame_*.webp");
            if (frameFiles.Length == 0) frameFiles = Directory.GetFiles(clip.FramesDirectory, "frame_*.png");
            // Files are sorted as strings, so frame_10 comes before frame_2 unless the numbers are
            // padded.
            Array.Sort(frameFiles);

            if (frameFiles.Length == 0) continue;

            for (int i = 0; i < frameFiles.Length; i++)
            {
                tempSlots.Add(new FrameSlot
                {
                    FilePath = frameFiles[i],
                    EntryName = Path.GetFileName(frameFiles[i]),
                    Movement = _movementOverride ?? clip.ClipMovement,
                    BehaviorState = ClipBehaviorState.Auto,
                    SpeedMultiplier = clip.SpeedMultiplier,
                    IsClipTransition = i == 0,
                    FlipHorizontal = clip.FlipHorizontal,
                    AudioFilePath = clip.AudioFilePath
                });

                // Every 40th frame, starting with the first, reports progress and yields so the
                // calling context stays responsive. With 3 clips, frame 40 of 80 in the second
                // clip reports (1 + 0.5) / 3 = 0.5.
                if (i % 40 == 0)
                {
                    double clipPct = (double)i / Math.Max(1, frameFiles.Length);
                    double overallPct = (c + clipPct) / totalClips;
                    progress?.Report((overallPct, $"Indexing frames: Clip {c + 1}/{totalClips} ({tempSlots.Count} frames)"));
                    await Task.Yield();
                }
            }

            // A trimmed length, when set, wins over the clip's full duration.
            totalDuration += clip.TrimDurationSeconds > 0 ? clip.TrimDurationSeconds : clip.Duration.TotalSeconds;
        }

        // The first clip whose audio file exists becomes the soundtrack. If there is none, audio
        // is extracted from the first clip with an existing source file into a wav file in the
        // session folder, and that clip is then marked as having audio.
        PrimarySoundtrackPath = clipsList.FirstOrDefault(c => !string.IsNullOrEmpty(c.AudioFilePath) && File.Exists(c.AudioFilePath))?.AudioFilePath;

        if (string.IsNullOrEmpty(PrimarySoundtrackPath))
        {
            var firstClip = clipsList.FirstOrDefault(c => !string.IsNullOrEmpty(c.FilePath) && File.Exists(c.FilePath));
            if (firstClip != null)
            {
                try
                {
                    var soundtrackWav = Path.Combine(TempDirectoryManager.Instance.SessionRoot, $"soundtrack_{firstClip.Id:N}.wav");
                    var extractor = new FFmpegProcessor();
                    var outTrack = await extractor.ExtractAudioAsync(firstClip, soundtrackWav);
                    if (!string.IsNullOrEmpty(outTrack) && File.Exists(outTrack))
                    {
                        PrimarySoundtrackPath = outTrack;
                        firstClip.AudioFilePath = outTrack;
                        firstClip.HasAudioTrack = true;
                    }
                }
                catch (Exception ex)
                {
                    AppLog.Warn("Could not extract the soundtrack from the first clip", ex);
                }
            }
        }

        // A Clear or a newer build cancels this one; its slots are then not installed and 0 is
        // returned, as the archive build does.
        if (token.IsCancellationRequested) return 0;

        lock (_lock)
        {
            // Unlike the archive build, this one does not also clear the cache before it starts.
            ClearDecodedCacheLocked();
            _slots.Clear();
            _slots.AddRange(tempSlots);
            _stateRanges.Clear();
            foreach (var kvp in stateRanges) _stateRanges[kvp.Key] = kvp.Value;
            _currentFrameIndex = 0;
            _buildDecodeHeight = finalDecodeHeight;
        }

        // These first frames are decoded on the calling thread, with no cancellation check.
        int initialBatch = Math.Min(8, tempSlots.Count);
        for (int i = 0; i < initialBatch; i++)
        {
            EnsureDecoded(i);
        }

        ClipCount = clipsList.Count;
        // Uses the same rate rule as the archive build, but the seconds here come from trimmed or
        // full clip durations.
        if (clipsList.Count == 1 && clipsList[0].Fps > 0)
        {
            AverageFps = clipsList[0].Fps;
        }
        else if (totalDuration > 0 && tempSlots.Count > 0)
        {
            AverageFps = Math.Clamp(tempSlots.Count / totalDuration, 10.0, 120.0);
        }
        else if (clipsList.Count > 0 && clipsList[0].Fps > 0)
        {
            AverageFps = clipsList[0].Fps;
        }
        else
        {
            AverageFps = 24.0;
        }

        progress?.Report((1.0, $"Loaded {tempSlots.Count} transparent animation frames (sliding-window cache)."));

        return tempSlots.Count;
    }

    /// <summary>
    /// Fixes the decode height at 720, which gives the same result as passing 0.
    /// </summary>
    public Task<int> BuildSequenceAsync(
        IEnumerable<CharacterClip> orderedClips,
        IProgress<(double Percentage, string StatusText)>? progress)
    {
        return BuildSequenceAsync(orderedClips, 720, progress);
    }

    /// <summary>
    /// Moves an index to the most recent end of the list, adding it there on first touch.
    /// </summary>
    private void TouchLruLocked(int index)
    {
        if (_lruNodes.TryGetValue(index, out var node))
        {
            _lruOrder.Remove(node);
            _lruOrder.AddLast(node);
            return;
        }

        _lruNodes[index] = _lruOrder.AddLast(index);
    }

    /// <summary>
    /// Drops entries from the least recent end until the cache is back at the limit. It stops if
    /// the LRU list is empty.
    /// </summary>
    private void EvictIfNeededLocked()
    {
        while (_decodedCache.Count > MaxDecodedCacheSize && _lruOrder.First != null)
        {
            int evict = _lruOrder.First.Value;
            _lruOrder.RemoveFirst();
            _lruNodes.Remove(evict);
            _decodedCache.Remove(evict);
        }
    }

    /// <summary>
    /// For each of the next four slots, wrapping at the end, starts a background decode unless the
    /// slot is already cached or queued. The mark is removed in finally, so a failed decode can be
    /// queued again later. With 3 slots and fromIndex 0, it tries 1, 2, 0 and 1, and the repeated 1
    /// is skipped.
    /// </summary>
    private void SchedulePrefetch(int fromIndex, int count)
    {
        int slotCount;
        lock (_lock) slotCount = _slots.Count;
        if (slotCount == 0) return;

        for (int offset = 1; offset <= PrefetchAheadCount; offset++)
        {
            int prefetchIdx = (fromIndex + offset) % slotCount;
            bool start = false;

            lock (_lock)
            {
                if (!_decodedCache.ContainsKey(prefetchIdx) && _prefetchInFlight.Add(prefetchIdx))
                    start = true;
            }

            if (start)
            {
                Task.Run(() =>
                {
                    try
                    {
                        EnsureDecoded(prefetchIdx);
                    }
                    finally
                    {
                        lock (_lock) _prefetchInFlight.Remove(prefetchIdx);
                    }
                });
            }
        }
    }

    /// <summary>
    /// Wraps any index, including negative ones, into range: with 10 slots, 23 gives 3 and -1 gives
    /// 9. It neither moves the current index nor prefetches.
    /// </summary>
    public AnimationFrame? GetFrame(int index)
    {
        int total;
        lock (_lock) total = _slots.Count;
        if (total == 0) return null;
        var wrappedIndex = ((index % total) + total) % total;
        return EnsureDecoded(wrappedIndex);
    }

    /// <summary>
    /// The caller keeps its own position, and a position out of range restarts at 0. Returns the
    /// frame at that position and advances the position by one, wrapping at the end.
    /// </summary>
    public AnimationFrame? GetNextFrameForIndex(ref int frameIndex)
    {
        int count;
        lock (_lock)
        {
            count = _slots.Count;
            if (count == 0) return null;
            if (frameIndex < 0 || frameIndex >= count) frameIndex = 0;
        }

        int decodeIdx = frameIndex;
        frameIndex = (frameIndex + 1) % count;
        SchedulePrefetch(decodeIdx, count);
        return EnsureDecoded(decodeIdx);
    }

    /// <summary>
    /// Plays only within the state's range. It returns the frame at frameIndex and then advances;
    /// on the range's last frame it resets to the start and sets wrapped. With a range of 10–14,
    /// index 14 returns frame 14, sets the index to 10 and reports wrapped.
    /// </summary>
    public AnimationFrame? GetNextFrameForState(ClipBehaviorState state, ref int frameIndex, out bool wrapped)
    {
        wrapped = false;
        int startIdx = 0;
        int endIdx = 0;
        int totalCount = 0;

        lock (_lock)
        {
            totalCount = _slots.Count;
            if (totalCount == 0) return null;

            // A state of Auto, or one with no range, plays the whole sequence.
            if (state != ClipBehaviorState.Auto && _stateRanges.TryGetValue(state, out var range))
            {
                startIdx = range.Start;
                endIdx = range.End;
            }
            else
            {
                startIdx = 0;
                endIdx = totalCount - 1;
            }

            if (frameIndex < startIdx || frameIndex > endIdx)
            {
                frameIndex = startIdx;
            }
        }

        int decodeIdx = frameIndex;

        if (frameIndex >= endIdx)
        {
            frameIndex = startIdx;
            wrapped = true;
        }
        else
        {
            frameIndex = frameIndex + 1;
        }

        SchedulePrefetch(decodeIdx, totalCount);
        return EnsureDecoded(decodeIdx);
    }

    /// <summary>
    /// Steps the same way as GetNextFrameForIndex, but on the shared current index. The index is
    /// advanced under the lock, so concurrent callers get distinct frames.
    /// </summary>
    public AnimationFrame? GetNextFrame()
    {
        int decodeIdx, total;
        lock (_lock)
        {
            total = _slots.Count;
            if (total == 0) return null;
            if (_currentFrameIndex >= total) _currentFrameIndex = 0;
            decodeIdx = _currentFrameIndex;
            _currentFrameIndex = (_currentFrameIndex + 1) % total;
        }

        SchedulePrefetch(decodeIdx, total);
        return EnsureDecoded(decodeIdx);
    }

    /// <summary>
    /// Returns the current frame without advancing or prefetching.
    /// </summary>
    public AnimationFrame? GetCurrentFrame()
    {
        int idx;
        lock (_lock)
        {
            if (_slots.Count == 0) return null;
            if (_currentFrameIndex >= _slots.Count) _currentFrameIndex = 0;
            idx = _currentFrameIndex;
        }
        return EnsureDecoded(idx);
    }

    public void Reset()
    {
        lock (_lock) _currentFrameIndex = 0;
    }

    private void ClearDecodedCache()
    {
        lock (_lock) ClearDecodedCacheLocked();
    }

    /// <summary>
    /// Also empties the in-flight set, so any index can be queued again after the clear.
    /// </summary>
    private void ClearDecodedCacheLocked()
    {
        _cacheGeneration++;
        _decodedCache.Clear();
        _lruOrder.Clear();
        _lruNodes.Clear();
        _prefetchInFlight.Clear();
    }

    /// <summary>
    /// Cancels any running build and empties the sequence. AverageFps, ClipCount,
    /// PrimarySoundtrackPath and the decode heights keep their current values.
    /// </summary>
    public void Clear()
    {
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = null;

        lock (_lock)
        {
            ClearDecodedCacheLocked();
            _slots.Clear();
            _stateRanges.Clear();
            _currentFrameIndex = 0;
        }
    }
}
