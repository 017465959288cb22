/*
 * Renders a bitmap as nine pieces stretched to fill the control. A change to Source or Slice drops
 * the cached pieces, and the next OnRender cuts them again with Cut, using pixel bounds that Clamp
 * keeps inside the bitmap. Each render then turns the slice into layout units through SliceScale,
 * shrinks borders that would overlap, and draws each piece into its cell.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EternityLauncher.Controls;

/// <summary>
/// Draws a nine-patch — an image with fixed borders — scaled to the
/// control's size while the borders keep their drawn proportion.
///
/// Slice is in image pixels and SliceScale says how many layout units one
/// image pixel of the border becomes. The corners keep their size, the edges
/// stretch along one axis and the center stretches along both.
/// </summary>
public sealed class NineSlice : FrameworkElement
{
    /// <summary>
    /// A new image clears the cached pieces so the next render cuts them from it.
    /// </summary>
    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.Register(
            nameof(Source), typeof(ImageSource), typeof(NineSlice),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.AffectsRender,
                OnSliceInputChanged));

    public static readonly DependencyProperty SliceProperty =
        DependencyProperty.Register(
            nameof(Slice), typeof(Thickness), typeof(NineSlice),
            new FrameworkPropertyMetadata(
                default(Thickness),
                FrameworkPropertyMetadataOptions.AffectsRender,
                OnSliceInputChanged));

    /// <summary>
    /// Not wired to OnSliceInputChanged because the pieces depend only on Source and Slice, so a
    /// new scale redraws with the same pieces. The default of 0.5 draws a 16-pixel border as 8
    /// layout units.
    /// </summary>
    public static readonly DependencyProperty SliceScaleProperty =
        DependencyProperty.Register(
            nameof(SliceScale), typeof(double), typeof(NineSlice),
            new FrameworkPropertyMetadata(
                0.5,
                FrameworkPropertyMetadataOptions.AffectsRender));

    static NineSlice()
    {
        // Pixel-art borders are scaled without filtering.
        RenderOptions.BitmapScalingModeProperty.OverrideMetadata(
            typeof(NineSlice),
            new FrameworkPropertyMetadata(BitmapScalingMode.NearestNeighbor));
        // Snapping becomes the default for every instance, and a value set on an instance still
        // overrides it.
        SnapsToDevicePixelsProperty.OverrideMetadata(
            typeof(NineSlice),
            new FrameworkPropertyMetadata(true));
    }

    public ImageSource? Source
    {
        get => (ImageSource?)GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    /// <summary>Border, in image pixels.</summary>
    public Thickness Slice
    {
        get => (Thickness)GetValue(SliceProperty);
        set => SetValue(SliceProperty, value);
    }

    /// <summary>Layout units drawn per image pixel of the border.</summary>
    public double SliceScale
    {
        get => (double)GetValue(SliceScaleProperty);
        set => SetValue(SliceScaleProperty, value);
    }

    /// <summary>
    /// Cached 3×3 grid of pieces, indexed by row and then column. It is null until the first render
    /// with a bitmap source, and again after any Source or Slice change.
    /// </summary>
    private CroppedBitmap[,]? _pieces;

    private static void OnSliceInputChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((NineSlice)d)._pieces = null;
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Only a BitmapSource can be cropped, so a null Source, any other ImageSource or a control
        // with no area draws nothing.
        if (Source is not BitmapSource bitmap
            || ActualWidth <= 0 || ActualHeight <= 0)
        {
            return;
        }

        Thickness t = Slice;
        int width = bitmap.PixelWidth;
        int height = bitmap.PixelHeight;

        // Pixel cut lines for the columns and rows. Example: a 48-pixel-wide image with Left and
        // Right of 16 gives sx = [0, 16, 32, 48]. A Left of 70 would clamp to 48, which leaves the
        // middle and right columns empty.
        int[] sx = [0, Clamp(t.Left, width), Clamp(width - t.Right, width), width];
        int[] sy = [0, Clamp(t.Top, height), Clamp(height - t.Bottom, height), height];
        // Reuses the cache, so the cut lines above only take effect when the cache has been
        // cleared.
        _pieces ??= Cut(bitmap, sx, sy);

        double w = ActualWidth;
        double h = ActualHeight;
        double leftWidth = t.Left * SliceScale;
        double rightWidth = t.Right * SliceScale;
        double topHeight = t.Top * SliceScale;
        double bottomHeight = t.Bottom * SliceScale;

        // A control smaller than its borders shrinks them to fit.
        if (leftWidth + rightWidth > w)
        {
            // Both borders scale by the same factor, so their ratio holds. Example: borders of 8
            // and 8 in a 12-unit-wide control scale by 0.75 to 6 and 6, and the center column gets
            // zero width.
            double scale = w / (leftWidth + rightWidth);
            leftWidth *= scale;
            rightWidth *= scale;
        }
        if (topHeight + bottomHeight > h)
        {
            double scale = h / (topHeight + bottomHeight);
            topHeight *= scale;
            bottomHeight *= scale;
        }

        // Destination boundaries. The inner ones are rounded to whole layout units and the outer
        // ones stay at the exact size, so neighbouring pieces share an edge.
        double[] dx = [0, Math.Round(leftWidth), Math.Round(w - rightWidth), w];
        double[] dy = [0, Math.Round(topHeight), Math.Round(h - bottomHeight), h];
        for (int row = 0; row < 3; row++)
        {
            for (int column = 0; column < 3; column++)
            {
                CroppedBitmap? piece = _pieces[row, column];
                if (piece == null)
                {
                    continue;
                }
                double x = dx[column];
                double y = dy[row];
                double pieceWidth = dx[column + 1] - x;
                double pieceHeight = dy[row + 1] - y;
                // Skips cells that shrank to nothing, such as the center column after the borders
                // were squeezed to fit.
                if (pieceWidth <= 0 || pieceHeight <= 0)
                {
                    continue;
                }
                dc.DrawImage(piece, new Rect(x, y, pieceWidth, pieceHeight));
            }
        }
    }

    /// <summary>
    /// Cuts the bitmap into nine frozen pieces; a piece with no area stays null.
    /// </summary>
    private static CroppedBitmap[,] Cut(BitmapSource bitmap, int[] sx, int[] sy)
    {
        var pieces = new CroppedBitmap[3, 3];
        for (int row = 0; row < 3; row++)
        {
            for (int column = 0; column < 3; column++)
            {
                // Size comes from consecutive cut lines. Equal lines give an empty piece, which
                // stays null and is skipped by OnRender.
                int w = sx[column + 1] - sx[column];
                int h = sy[row + 1] - sy[row];
                if (w <= 0 || h <= 0)
                {
                    continue;
                }
                var cut = new CroppedBitmap(
                    bitmap, new Int32Rect(sx[column], sy[row], w, h));
                // Freezing makes each piece read-only and shareable across threads while it sits
                // in the cache between renders.
                cut.Freeze();
                pieces[row, column] = cut;
            }
        }
        return pieces;
    }

    /// <summary>
    /// Rounds to the nearest whole pixel and then limits the result to 0..max, so negative or
    /// oversized slices stay inside the bitmap.
    /// </summary>
    private static int Clamp(double value, int max)
        => (int)Math.Clamp(Math.Round(value), 0, max);
}
