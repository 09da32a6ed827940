using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace VelteTix.Viewer;

/// Joins key frames and changed regions (FrameInfo) into one bitmap. A frame that does not fit leaves the picture as it was.
internal sealed class FrameAssembler : IDisposable
{
    public Bitmap? Bitmap { get; private set; }

    public void Apply(FrameInfo info, byte[] bytes)
    {
        // Every bound is checked before anything is allocated. The 16384 cap limits the region
        // buffer to 16384*16384*4 bytes. Comparing X against Width - RegionWidth avoids
        // overflowing X + RegionWidth.
        if (info.Width is <= 0 or > 16384 || info.Height is <= 0 or > 16384 || info.RegionWidth <= 0 || info.RegionHeight <= 0 ||
            info.X < 0 || info.Y < 0 || info.X > info.Width - info.RegionWidth || info.Y > info.Height - info.RegionHeight)
            throw new InvalidDataException("The remote computer sent a frame outside its picture.");
        if (info.KeyFrame && (info.X != 0 || info.Y != 0 || info.RegionWidth != info.Width || info.RegionHeight != info.Height))
            throw new InvalidDataException("A key frame must cover the whole picture.");
        // A changed region is only applied onto a bitmap of the same size, which a key frame must
        // have created.
        if (!info.KeyFrame && (Bitmap is null || Bitmap.Width != info.Width || Bitmap.Height != info.Height))
            throw new InvalidDataException("A changed region arrived without a matching key frame.");
        byte[] pixels = new byte[info.RegionWidth * info.RegionHeight * 4];
        using (DeflateStream inflate = new(new MemoryStream(bytes), CompressionMode.Decompress))
        {
            int done = 0;
            // Read may return fewer bytes than asked, so it loops until the region is full.
            // ReadByte must then report the end, so surplus data is rejected as well as short
            // data.
            for (int read; done < pixels.Length && (read = inflate.Read(pixels, done, pixels.Length - done)) > 0;) done += read;
            if (done != pixels.Length || inflate.ReadByte() != -1) throw new InvalidDataException("A frame region has the wrong size.");
        }
        // Validation and decompression are done before the bitmap is touched, so a rejected frame
        // leaves the picture unchanged. The bitmap is only replaced when a key frame changes size.
        if (info.KeyFrame && (Bitmap is null || Bitmap.Width != info.Width || Bitmap.Height != info.Height))
        {
            Bitmap?.Dispose();
            Bitmap = new Bitmap(info.Width, info.Height, PixelFormat.Format32bppRgb);
        }
        BitmapData data = Bitmap!.LockBits(new Rectangle(0, 0, info.Width, info.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppRgb);
        // Copied row by row because the bitmap stride covers the full width while the region is
        // narrower. Row r lands at (Y + r) * Stride + X * 4.
        try { for (int row = 0; row < info.RegionHeight; row++) Marshal.Copy(pixels, row * info.RegionWidth * 4, data.Scan0 + (info.Y + row) * data.Stride + info.X * 4, info.RegionWidth * 4); }
        finally { Bitmap.UnlockBits(data); }
    }

    public void Dispose() { Bitmap?.Dispose(); Bitmap = null; }
}

internal static class SupportInk
{
    /// Draws an annotation (points 0..1 of the picture) over the picture shown at destination.
    public static void Paint(Graphics graphics, RectangleF destination, DesktopAnnotation annotation)
    {
        // Points scaled from 0..1 into destination. Example: p.X 0.5 with destination X 10 and
        // width 200 gives 110.
        PointF[] points = (annotation.Points ?? []).Select(p => new PointF(destination.X + p.X * destination.Width, destination.Y + p.Y * destination.Height)).ToArray();
        if (points.Length == 0) return;
        SmoothingMode previous = graphics.SmoothingMode;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        if (annotation.Kind == AnnotationKind.Text)
            using (Font font = new(FontFamily.GenericSansSerif, 12)) graphics.DrawString(annotation.Text ?? "", font, Brushes.OrangeRed, points[0]);
        else if (points.Length == 1) graphics.FillEllipse(Brushes.OrangeRed, points[0].X - 2, points[0].Y - 2, 4, 4);
        else using (Pen pen = new(Color.OrangeRed, 3) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round }) graphics.DrawLines(pen, points);
        // Restore the caller's smoothing so later drawing on the same Graphics is unaffected.
        graphics.SmoothingMode = previous;
    }
}
