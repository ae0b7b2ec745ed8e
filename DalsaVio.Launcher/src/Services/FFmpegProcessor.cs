/*
 * FFmpegProcessor extracts a clip's audio to a WAV file by running the ffmpeg executable found by
 * FFmpegLocator, and decodes image bytes into frozen WPF bitmaps. ExtractAudioAsync builds an
 * argument list and passes it to RunProcessAsync, which drains both output pipes and kills the
 * process tree on cancellation. LoadBitmapFromBytes is static, shares no state with the audio
 * path, and sends WebP data through SkiaSharp and everything else through BitmapImage. Both paths
 * report failure as null rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DalsaVio.Core;
using DalsaVio.Launcher.Models;
using SkiaSharp;

namespace DalsaVio.Launcher.Services
{
    public class FFmpegProcessor
    {
        public async Task<string?> ExtractAudioAsync(CharacterClip clip, string targetWavPath, CancellationToken cancellationToken = default)
        {
            string? ffmpegPath = FFmpegLocator.FFmpegPath;
            // A bare name returned as FFmpegLocator's last resort passes this check only if a file
            // of that name exists relative to the current directory.
            if (ffmpegPath == null || !File.Exists(ffmpegPath) || string.IsNullOrEmpty(clip.FilePath) || !File.Exists(clip.FilePath))
                return null;

            try
            {
                string? outDir = Path.GetDirectoryName(targetWavPath);
                if (!string.IsNullOrEmpty(outDir) && !Directory.Exists(outDir))
                {
                    Directory.CreateDirectory(outDir);
                }

                // The -y flag lets ffmpeg overwrite an existing target. Because -ss and -t come
                // before -i, they act as input options that seek and limit what is read. For
                // example, a trim start of 1.5 and a duration of 10 add "-ss 1.50 -t 10.00". The
                // invariant culture keeps the decimal point a dot in every locale.
                var args = new List<string> { "-y" };
                if (clip.TrimStartSeconds > 0)
                {
                    args.Add("-ss");
                    args.Add(clip.TrimStartSeconds.ToString("0.00", CultureInfo.InvariantCulture));
                }
                if (clip.TrimDurationSeconds > 0)
                {
                    args.Add("-t");
                    args.Add(clip.TrimDurationSeconds.ToString("0.00", CultureInfo.InvariantCulture));
                }

                // The -vn flag drops video. The output is 16-bit little-endian PCM at 44.1 kHz in
                // two channels.
                args.AddRange(new[]
                {
                    "-i", clip.FilePath,
                    "-vn",
                    "-acodec", "pcm_s16le",
                    "-ar", "44100",
                    "-ac", "2",
                    targetWavPath
                });

                await RunProcessAsync(ffmpegPath, args, cancellationToken);

                // RunProcessAsync never checks the exit code, so the file's existence and a size
                // over 1000 bytes are the only test of success.
                if (File.Exists(targetWavPath) && new FileInfo(targetWavPath).Length > 1000)
                {
                    return targetWavPath;
                }
            }
            catch (Exception)
            {
                // Ignore errors silently, return null
            }

            // Any exception lands here, including OperationCanceledException, so callers see
            // cancellation as a null result too.
            return null;
        }

        private async Task RunProcessAsync(string filename, IEnumerable<string> arguments, CancellationToken cancellationToken = default)
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = filename,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            foreach (var arg in arguments)
            {
                // ArgumentList quotes each entry separately, so clip paths containing spaces need
                // no manual quoting.
                startInfo.ArgumentList.Add(arg);
            }

            using var proc = new Process { StartInfo = startInfo };
            proc.Start();

            // Kills the process if the token fires while it runs. The registration is disposed
            // when the method returns.
            using var registration = cancellationToken.Register(() => BestEffort.KillProcessTree(proc));

            try
            {
                // Both pipes are read at the same time so that a full stdout or stderr buffer
                // cannot block ffmpeg while it waits to exit.
                var outputTask = proc.StandardOutput.ReadToEndAsync(cancellationToken);
                var errorTask = proc.StandardError.ReadToEndAsync(cancellationToken);

                await proc.WaitForExitAsync(cancellationToken);
                await Task.WhenAll(outputTask, errorTask);
            }
            catch (OperationCanceledException)
            {
                // The awaits can throw on cancellation before the process is gone, so it is killed
                // here as well before the exception is rethrown.
                BestEffort.KillProcessTree(proc);
                throw;
            }
        }

        private static bool IsWebPBytes(byte[] data, string? entryName)
        {
            if (!string.IsNullOrEmpty(entryName) && entryName.EndsWith(".webp", StringComparison.OrdinalIgnoreCase))
                return true;
            // This checks for a RIFF header with WEBP at bytes 8 to 11; bytes 4 to 7 hold the
            // chunk size and are skipped.
            return data.Length >= 12 &&
                   data[0] == 'R' && data[1] == 'I' && data[2] == 'F' && data[3] == 'F' &&
                   data[8] == 'W' && data[9] == 'E' && data[10] == 'B' && data[11] == 'P';
        }

        public static BitmapSource? LoadBitmapFromBytes(byte[] data, int decodePixelHeight = 0, string? entryName = null)
        {
            if (data == null || data.Length == 0) return null;

            try
            {
                if (IsWebPBytes(data, entryName))
                {
                    using var skData = SKData.CreateCopy(data);
                    using var codec = SKCodec.Create(skData);
                    if (codec == null) return null;

                    // Decoding straight to premultiplied BGRA matches WPF's Pbgra32, so the pixel
                    // buffer can be handed over unchanged. IncompleteInput is accepted, so a
                    // truncated file still shows what was decoded.
                    var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
                    using var bmp = new SKBitmap(info);
                    var result = codec.GetPixels(info, bmp.GetPixels());
                    if (result != SKCodecResult.Success && result != SKCodecResult.IncompleteInput)
                        return null;

                    // Only downscaling happens, with the aspect ratio kept and a width of at least
                    // 1. For example, 800x1200 at height 300 becomes 200x300.
                    SKBitmap toUse = bmp;
                    using SKBitmap? scaled = decodePixelHeight > 0 && bmp.Height > decodePixelHeight
                        ? bmp.Resize(new SKImageInfo((int)Math.Max(1, Math.Round(bmp.Width * (decodePixelHeight / (double)bmp.Height))), decodePixelHeight, SKColorType.Bgra8888, SKAlphaType.Premul), SKSamplingOptions.Default)
                        : null;
                    if (scaled != null) toUse = scaled;

                    var decoded = BitmapSource.Create(
                        toUse.Width, toUse.Height, 96, 96,
                        PixelFormats.Pbgra32,
                        null,
                        toUse.GetPixels(),
                        toUse.ByteCount,
                        toUse.RowBytes);
                    // Freezing lets the bitmap be used from threads other than the one that
                    // created it.
                    decoded.Freeze();
                    return decoded;
                }

                var bitmap = new BitmapImage();
                using (var ms = new MemoryStream(data, false))
                {
                    bitmap.BeginInit();
                    // OnLoad reads the whole stream during EndInit, which is what allows the
                    // MemoryStream to be disposed when the using block ends.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.CreateOptions = BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile;
                    if (decodePixelHeight > 0)
                    {
                        bitmap.DecodePixelHeight = decodePixelHeight;
                    }
                    bitmap.StreamSource = ms;
                    bitmap.EndInit();
                }

                // Ensure PBGRA32 format for target compatibility and smooth alpha blending
                if (bitmap.Format != PixelFormats.Pbgra32)
                {
                    // The converted bitmap is frozen on its own, and the source bitmap is returned
                    // unfrozen inside it.
                    var convertedBitmap = new FormatConvertedBitmap(bitmap, PixelFormats.Pbgra32, null, 0);
                    convertedBitmap.Freeze();
                    return convertedBitmap;
                }

                bitmap.Freeze();
                return bitmap;
            }
            catch
            {
                // BitmapImage.EndInit throws when the data isn't a decodable image,
                // so it is caught here.
                return null;
            }
        }
    }

}
