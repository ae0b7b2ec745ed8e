using System.IO;
using DalsaVio.Launcher.Models;

namespace DalsaVio.Launcher.Services;

public partial class AnimationSequence
{
    /// <summary>
    /// Returns the frame at <paramref name="index"/>, decoding it on a cache miss. The decode runs
    /// outside the lock, so other frames stay readable meanwhile; a frame decoded across a Clear, a
    /// rebuild or a new decode height is returned but not cached. A read or decode failure gives
    /// null and is logged once.
    /// </summary>
    private AnimationFrame? EnsureDecoded(int index)
    {
        FrameSlot slot;
        int generation;
        int decodeHeight;
        lock (_lock)
        {
            if (index < 0 || index >= _slots.Count) return null;
            if (_decodedCache.TryGetValue(index, out var cached))
            {
                TouchLruLocked(index);
                return cached;
            }

            slot = _slots[index];
            generation = _cacheGeneration;
            decodeHeight = DecodeHeightLocked;
        }

        AnimationFrame frame;
        try
        {
            var bytes = slot.CompressedBytes ?? File.ReadAllBytes(slot.FilePath ?? string.Empty);
            var bitmap = FFmpegProcessor.LoadBitmapFromBytes(bytes, decodeHeight, slot.EntryName);
            if (bitmap == null)
            {
                LogFrameFailureOnce(slot, null);
                return null;
            }

            frame = new AnimationFrame(bitmap, slot.Movement, slot.SpeedMultiplier, slot.IsClipTransition,
                slot.FlipHorizontal, slot.AudioFilePath, slot.BehaviorState, slot.AlphaGrid);
            // The grid is sampled at a fixed 64x64, so a later decode of this slot at any height
            // can reuse it and skip the rescale.
            slot.AlphaGrid ??= frame.AlphaGrid;
        }
        catch (Exception ex)
        {
            LogFrameFailureOnce(slot, ex);
            return null;
        }

        lock (_lock)
        {
            // The slot check catches a rebuild that swapped the slots in after this decode began.
            if (generation != _cacheGeneration || index >= _slots.Count || !ReferenceEquals(_slots[index], slot))
            {
                return frame;
            }

            if (_decodedCache.TryGetValue(index, out var raced))
            {
                // Another thread decoded the same index first; its frame stays the cached one.
                frame = raced;
            }
            else
            {
                _decodedCache[index] = frame;
            }

            TouchLruLocked(index);
            EvictIfNeededLocked();
        }

        return frame;
    }

    private void LogFrameFailureOnce(FrameSlot slot, Exception? ex)
    {
        lock (_lock)
        {
            if (_frameReadFailureLogged) return;
            _frameReadFailureLogged = true;
        }

        AppLog.Warn($"Could not read animation frame '{slot.EntryName}'; later failures are not logged", ex);
    }
}
