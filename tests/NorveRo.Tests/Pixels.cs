using System.Drawing;
using NorveRo;

namespace NorveRo.Tests
{
    /// <summary>Pictures and a buffer for the tests, and the buffer presented into a Bitmap to read it back.</summary>
    static class Pixels
    {
        public static Bitmap Picture(int width, int height, Color fill)
        {
            Bitmap picture = new Bitmap(width, height);
            using (Graphics g = Graphics.FromImage(picture))
                g.Clear(fill);
            return picture;
        }

        /// <summary>A picture of fill with a rectangle of another colour.</summary>
        public static Bitmap Picture(int width, int height, Color fill, Rectangle part, Color partColor)
        {
            Bitmap picture = Picture(width, height, fill);
            using (Graphics g = Graphics.FromImage(picture))
            using (Brush brush = new SolidBrush(partColor))
                g.FillRectangle(brush, part);
            return picture;
        }

        /// <summary>A 32x24 buffer cleared to its red back colour.</summary>
        public static FastBackBuffer32bpp RedBuffer()
        {
            FastBackBuffer32bpp buffer = new FastBackBuffer32bpp(32, 24, Color.Red);
            buffer.ClearBits(buffer.BufferArea);
            return buffer;
        }

        /// <summary>Presents the buffer with BufferToGraphics into a white Bitmap of its size.</summary>
        public static Bitmap Present(FastBackBuffer32bpp buffer)
        {
            Bitmap screen = Picture(buffer.Width, buffer.Height, Color.White);
            using (Graphics g = Graphics.FromImage(screen))
                buffer.BufferToGraphics(g);
            return screen;
        }

        public static int Rgb(Bitmap picture, int x, int y)
        {
            return picture.GetPixel(x, y).ToArgb() & 0xFFFFFF;
        }

        public static int Rgb(Color color)
        {
            return color.ToArgb() & 0xFFFFFF;
        }
    }
}
