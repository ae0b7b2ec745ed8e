/*
 * Holds one frame of a character animation: its bitmap, its playback settings (movement, behavior
 * state, speed, flip, optional audio path) and a 64×64 alpha grid sampled from the bitmap. The
 * grid lets hit tests ask whether a normalized point lands on an opaque part without reading the
 * full image. A grid passed in by the caller is used; otherwise one is built once in the
 * constructor, and if that fails or the image is empty, every in-range point counts as a hit.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DalsaVio.Core.Packs;

namespace DalsaVio.Launcher.Models;

public class AnimationFrame
{
    private const int AlphaGridWidth = 64;
    private const int AlphaGridHeight = 64;
    private readonly byte[]? _alphaGrid;

    public BitmapSource Image { get; set; }
    public ClipMovement Movement { get; set; }
    public ClipBehaviorState BehaviorState { get; set; }
    public double SpeedMultiplier { get; set; } = 1.0;
    public bool IsClipTransition { get; set; }
    public bool FlipHorizontal { get; set; }
    public string? AudioFilePath { get; set; }
    public byte[]? AlphaGrid => _alphaGrid;

    public AnimationFrame(
        BitmapSource image,
        ClipMovement movement = ClipMovement.StayInPlace,
        double speedMultiplier = 1.0,
        bool isClipTransition = false,
        bool flipHorizontal = false,
        string? audioFilePath = null,
        ClipBehaviorState behaviorState = ClipBehaviorState.Auto,
        byte[]? precomputedAlphaGrid = null)
    {
        Image = image;
        Movement = movement;
        BehaviorState = behaviorState;
        SpeedMultiplier = speedMultiplier;
        IsClipTransition = isClipTransition;
        FlipHorizontal = flipHorizontal;
        AudioFilePath = audioFilePath;
        // Only a null precomputed grid triggers sampling; a supplied one is kept as given.
        _alphaGrid = precomputedAlphaGrid ?? BuildAlphaGrid(image);
    }

    private static byte[]? BuildAlphaGrid(BitmapSource? image)
    {
        if (image == null || image.PixelWidth <= 0 || image.PixelHeight <= 0)
        {
            return null;
        }

        try
        {
            var bgraImage = new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
            // Each axis is scaled on its own to exactly 64 cells, so non-square frames are
            // stretched; a 256×128 image gets factors 0.25 and 0.5.
            var scaled = new TransformedBitmap(bgraImage, new ScaleTransform(
                (double)AlphaGridWidth / bgraImage.PixelWidth,
                (double)AlphaGridHeight / bgraImage.PixelHeight));
            byte[] bgraPixels = new byte[AlphaGridWidth * AlphaGridHeight * 4];
            scaled.CopyPixels(bgraPixels, AlphaGridWidth * 4, 0);

            byte[] alphaGrid = new byte[AlphaGridWidth * AlphaGridHeight];
            for (int index = 0; index < alphaGrid.Length; index++)
            {
                // Bgra32 stores four bytes per pixel in B, G, R, A order, so offset 3 of each
                // group is the alpha byte.
                alphaGrid[index] = bgraPixels[(index * 4) + 3];
            }
            return alphaGrid;
        }
        catch
        {
            // Any conversion or copy failure gives a null grid instead of an exception from the
            // constructor.
            return null;
        }
    }

    public bool IsPixelOpaque(double normX, double normY)
    {
        if (normX < 0 || normX > 1 || normY < 0 || normY > 1)
        {
            return false;
        }

        if (_alphaGrid != null)
        {
            // Each of the 64 cells covers 1/64 of the frame, so 0.5 lands on cell 32 and 0.99 on
            // 63; the clamp keeps 1.0 on the last cell.
            int pixelX = Math.Clamp((int)(normX * AlphaGridWidth), 0, AlphaGridWidth - 1);
            int pixelY = Math.Clamp((int)(normY * AlphaGridHeight), 0, AlphaGridHeight - 1);
            // The grid is row-major, so cell (x, y) sits at y*64 + x. Only alpha above 20 out of
            // 255 counts as opaque, so faint edge pixels are not hits.
            return _alphaGrid[(pixelY * AlphaGridWidth) + pixelX] > 20;
        }

        return true;
    }
}
