/*
 * Tests FastBackBuffer32bpp with xUnit on small buffers. Each test draws bitmaps made by Picture,
 * takes the Bitmap that Present returns and compares single pixels through Rgb. The tests cover
 * key and plain blits and clipping on every edge. They also cover restoring the background image
 * and filling with the back colour. Other tests cover which calls fail by returning false or by
 * throwing, how much of the buffer is sent to a Graphics or a window, frame limiting, and locking
 * while the buffer's own Graphics exists. Most tests depend on the sequence invalidate,
 * ClearBackground, blit, then present.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using NorveRo;
using Xunit;
using static NorveRo.Tests.Pixels;

namespace NorveRo.Tests
{
    public class BackBufferTests
    {
        /// <summary>
        /// The source is blue with a lime 4x4 top-left, blitted at (10,10) into a red buffer keyed
        /// on lime. Buffer pixel (11,11) is source (1,1), which is lime, so red shows through.
        /// Pixel (15,15) is source (5,5), which is blue. Pixel (20,20) lies past the 8x8 area
        /// (10..17), so it stays red.
        /// </summary>
        [Fact]
        public void KeyBlitShowsBackColourUnderKeyPixelsAndSourceElsewhere()
        {
            using (FastBackBuffer32bpp buffer = new FastBackBuffer32bpp(32, 24, Color.Red, Color.Lime))
            using (Bitmap source = Picture(8, 8, Color.Blue, new Rectangle(0, 0, 4, 4), Color.Lime))
            {
                // Without a background image, this clear is expected to leave the back colour
                // everywhere, which the red at (20,20) requires.
                buffer.InvalidateBackgroundArea();
                buffer.ClearBackground();
                Assert.True(buffer.BlitKeyImage(source, 0, 0, 10, 10, 8, 8));
                Bitmap screen = Present(buffer);
                Assert.Equal(Rgb(Color.Red), Rgb(screen, 11, 11));
                Assert.Equal(Rgb(Color.Blue), Rgb(screen, 15, 15));
                Assert.Equal(Rgb(Color.Red), Rgb(screen, 20, 20));
            }
        }

        /// <summary>
        /// The background is green with a yellow left half (x 0..15), and the blue blit covers it
        /// all. Invalidating x 12..19 restores only those columns: (11,5) and (20,5) stay blue,
        /// (12,23) is yellow and (19,0) is green. The rectangle's height of 30 runs past the
        /// bottom, and row 23 still being restored shows it is clipped, not rejected.
        /// </summary>
        [Fact]
        public void ClearBackgroundRestoresTheBackgroundImageWhereInvalidated()
        {
            using (Bitmap background = Picture(32, 24, Color.Green, new Rectangle(0, 0, 16, 24), Color.Yellow))
            using (FastBackBuffer32bpp buffer = new FastBackBuffer32bpp(32, 24, background, Color.Red, Color.Transparent, 0))
            using (Bitmap blue = Picture(32, 24, Color.Blue))
            {
                buffer.ClearBackground();
                buffer.BlitImage(blue, 0, 0, 0, 0, 32, 24);
                buffer.InvalidateBackgroundArea(new Rectangle(12, 0, 8, 30));
                buffer.ClearBackground();
                Bitmap screen = Present(buffer);
                Assert.Equal(Rgb(Color.Blue), Rgb(screen, 11, 5));
                Assert.Equal(Rgb(Color.Yellow), Rgb(screen, 12, 23));
                Assert.Equal(Rgb(Color.Green), Rgb(screen, 19, 0));
                Assert.Equal(Rgb(Color.Blue), Rgb(screen, 20, 5));
            }
        }

        [Fact]
        public void BackColourFillsTheClearedAreaAndNothingElse()
        {
            // The buffer has no background image, so restored areas are filled with the back
            // colour red.
            using (FastBackBuffer32bpp buffer = new FastBackBuffer32bpp(32, 24, Color.Red))
            using (Bitmap blue = Picture(32, 24, Color.Blue))
            {
                // A rectangle overhanging every edge returns true and fills the clipped part; one
                // lying wholly right of x 32 returns false.
                Assert.True(buffer.ClearBits(new Rectangle(-5, -5, 100, 100)));
                Assert.False(buffer.ClearBits(new Rectangle(40, 0, 4, 4)));
                Assert.Equal(Rgb(Color.Red), Rgb(Present(buffer), 31, 23));
                buffer.BlitImage(blue, 0, 0, 0, 0, 32, 24);
                buffer.InvalidateBackgroundArea(new Rectangle(0, 0, 4, 4));
                // (8..11, 8..11) turns red, but the later ClearBackground() leaves (0,0) blue, so
                // this explicit-rectangle clear is expected to also drop the pending (0,0,4,4)
                // invalidation.
                buffer.ClearBackground(new Rectangle(8, 8, 4, 4));
                buffer.ClearBackground();
                buffer.InvalidateBackgroundArea(new Rectangle(20, 0, 4, 4));
                // Drops the (20,0) invalidation, so the following clear leaves (20,0) blue.
                buffer.ResetBackgroundInvalidation();
                buffer.ClearBackground();
                Bitmap screen = Present(buffer);
                Assert.Equal(Rgb(Color.Red), Rgb(screen, 8, 8));
                Assert.Equal(Rgb(Color.Red), Rgb(screen, 11, 11));
                Assert.Equal(Rgb(Color.Blue), Rgb(screen, 12, 11));
                Assert.Equal(Rgb(Color.Blue), Rgb(screen, 0, 0));
                Assert.Equal(Rgb(Color.Blue), Rgb(screen, 20, 0));
            }
        }

        [Fact]
        public void BackgroundOfAnotherSizeOrAnEmptyBufferThrows()
        {
            using (Bitmap background = Picture(10, 10, Color.Green))
            {
                // A 10x10 background for a 32x24 buffer and a zero width must both throw.
                Assert.ThrowsAny<Exception>(() => new FastBackBuffer32bpp(32, 24, background, Color.Red, Color.Transparent, 0));
                Assert.ThrowsAny<Exception>(() => new FastBackBuffer32bpp(0, 24));
            }
        }

        [Fact]
        public void DisposedBufferRefusesBlitsAndClears()
        {
            // After Dispose, blits and ClearBits report false instead of throwing.
            FastBackBuffer32bpp buffer = new FastBackBuffer32bpp(new Size(32, 24));
            buffer.Dispose();
            using (Bitmap blue = Picture(8, 8, Color.Blue))
            {
                Assert.False(buffer.BlitImage(blue, 0, 0, 0, 0, 8, 8));
                Assert.False(buffer.ClearBits(new Rectangle(0, 0, 8, 8)));
            }
        }

        // An 8x8 source with a lime top-left quarter over blue, drawn at each edge of a red buffer;
        // every buffer pixel must show the source pixel that lands there, or stay red.
        [Theory]
        [InlineData(-2, -2, false)]
        [InlineData(-6, 18, false)]
        [InlineData(28, 20, false)]
        [InlineData(-2, -2, true)]
        [InlineData(-6, 18, true)]
        [InlineData(28, -5, true)]
        public void ClippedBlitsDrawTheVisiblePartOnEveryEdge(int destX, int destY, bool key)
        {
            // Magenta occurs nowhere in the source, so key and plain blits must give the same
            // picture. At (-6,18) only source columns 6..7 and rows 0..5 land inside, and at
            // (28,-5) only columns 0..3 and rows 5..7 do.
            using (FastBackBuffer32bpp buffer = new FastBackBuffer32bpp(32, 24, Color.Red, Color.Magenta))
            using (Bitmap source = Picture(8, 8, Color.Blue, new Rectangle(0, 0, 4, 4), Color.Lime))
            {
                // Fills the whole buffer red so AssertShows can expect red everywhere outside the
                // source.
                buffer.ClearBits(buffer.BufferArea);
                Assert.True(key ? buffer.BlitKeyImage(source, 0, 0, destX, destY, 8, 8)
                                : buffer.BlitImage(source, 0, 0, destX, destY, 8, 8));
                AssertShows(Present(buffer), source, destX, destY);
            }
        }

        [Fact]
        public void SourceWiderThanTheBufferIsClippedOnBothSides()
        {
            // A 40x30 source at (-3,-2) covers the whole 32x24 buffer: 3 columns are cut on the
            // left and 40 - 3 - 32 = 5 on the right; 2 rows are cut at the top and 30 - 2 - 24 = 4
            // at the bottom.
            using (FastBackBuffer32bpp buffer = new FastBackBuffer32bpp(32, 24, Color.Red))
            using (Bitmap source = Picture(40, 30, Color.Blue, new Rectangle(0, 0, 5, 4), Color.Lime))
            {
                Assert.True(buffer.BlitImage(source, 0, 0, -3, -2, 40, 30));
                AssertShows(Present(buffer), source, -3, -2);
            }
        }

        /// <summary>
        /// Maps each buffer pixel back to source coordinates (sx = x - destX, e.g. destX -6 and x 0
        /// give sx 6) and checks every pixel, not a sample.
        /// </summary>
        static void AssertShows(Bitmap screen, Bitmap source, int destX, int destY)
        {
            for (int y = 0; y < screen.Height; y++)
                for (int x = 0; x < screen.Width; x++)
                {
                    int sx = x - destX, sy = y - destY;
                    bool inside = sx >= 0 && sy >= 0 && sx < source.Width && sy < source.Height;
                    Assert.Equal(inside ? Rgb(source, sx, sy) : Rgb(Color.Red), Rgb(screen, x, y));
                }
        }

        [Fact]
        public void BadSourceRectangleOrNothingLeftAfterClippingFails()
        {
            using (FastBackBuffer32bpp buffer = new FastBackBuffer32bpp(32, 24, Color.Red, Color.Lime))
            using (Bitmap source = Picture(8, 8, Color.Blue))
            {
                // Source (4,4) with size 8x8 runs past the 8x8 bitmap, and the checked blits
                // return false for it. The Unsafe variants throw on the same kind of source
                // rectangle. Destinations at (32,0), (-8,0) or (0,24) leave nothing after
                // clipping, so even UnsafeBlitImage returns false.
                Assert.False(buffer.BlitImage(source, 4, 4, 0, 0, 8, 8));
                Assert.False(buffer.BlitKeyImage(source, -1, 0, 0, 0, 8, 8, Color.Lime));
                Assert.ThrowsAny<Exception>(() => buffer.UnsafeBlitImage(source, 4, 4, 0, 0, 8, 8));
                Assert.ThrowsAny<Exception>(() => buffer.UnsafeBlitKeyImage(source, 0, 0, 0, 0, 9, 8));
                Assert.False(buffer.BlitImage(source, 0, 0, 32, 0, 8, 8));
                Assert.False(buffer.BlitKeyImage(source, 0, 0, -8, 0, 8, 8));
                Assert.False(buffer.UnsafeBlitImage(source, 0, 0, 0, 24, 8, 8));
            }
        }

        [Fact]
        public void EveryKeyBlitSkipsItsKeyColour()
        {
            // A 48x8 buffer gives six 8-wide slots, one per overload, blitted at x = i * 8.
            using (FastBackBuffer32bpp buffer = new FastBackBuffer32bpp(48, 8, Color.Red, Color.Lime))
            using (Bitmap source = Picture(8, 8, Color.Blue, new Rectangle(0, 0, 4, 8), Color.Yellow))
            using (Bitmap limeKeyed = Picture(8, 8, Color.Blue, new Rectangle(0, 0, 4, 8), Color.Lime))
            {
                buffer.ClearBits(buffer.BufferArea);
                int yellow = Color.Yellow.ToArgb();
                // The first two use the lime key given to the constructor. The others pass yellow
                // as an ARGB int or as a Color, against a source whose left 4 columns are yellow.
                Func<int, bool>[] blits =
                {
                    x => buffer.BlitKeyImage(limeKeyed, 0, 0, x, 0, 8, 8),
                    x => buffer.UnsafeBlitKeyImage(limeKeyed, 0, 0, x, 0, 8, 8),
                    x => buffer.BlitKeyImage(source, 0, 0, x, 0, 8, 8, yellow),
                    x => buffer.UnsafeBlitKeyImage(source, 0, 0, x, 0, 8, 8, yellow),
                    x => buffer.BlitKeyImage(source, 0, 0, x, 0, 8, 8, Color.Yellow),
                    x => buffer.UnsafeBlitKeyImage(source, 0, 0, x, 0, 8, 8, Color.Yellow),
                };
                for (int i = 0; i < blits.Length; i++)
                    Assert.True(blits[i](i * 8));
                Bitmap screen = Present(buffer);
                for (int i = 0; i < blits.Length; i++)
                {
                    // Column 3 of each slot is key colour and must show red, while column 4 is
                    // blue source.
                    Assert.Equal(Rgb(Color.Red), Rgb(screen, i * 8 + 3, 4));
                    Assert.Equal(Rgb(Color.Blue), Rgb(screen, i * 8 + 4, 4));
                }
            }
        }

        [Fact]
        public void PresentSendsTheUpdatedRegionOrTheClipRectangleOnce()
        {
            using (FastBackBuffer32bpp buffer = RedBuffer())
            using (Bitmap blue = Picture(4, 4, Color.Blue))
            {
                // Empties whatever is pending, so the next present sends only what the blit below
                // adds.
                Present(buffer);
                buffer.BlitImage(blue, 0, 0, 8, 8, 4, 4);
                Bitmap screen = Present(buffer);
                Assert.Equal(Rgb(Color.Blue), Rgb(screen, 8, 8));
                // The assertions require only the blitted rectangle (8..11) to be sent; (7,8)
                // stays white. The third present shows white at (8,8), so the updated region is
                // emptied after each present.
                Assert.Equal(Rgb(Color.White), Rgb(screen, 7, 8));
                Assert.Equal(Rgb(Color.White), Rgb(Present(buffer), 8, 8));

                screen = Picture(32, 24, Color.White);
                using (Graphics g = Graphics.FromImage(screen))
                    Assert.True(buffer.BufferToGraphics(g, new Rectangle(6, 0, 4, 24)));
                Assert.Equal(Rgb(Color.Red), Rgb(screen, 6, 0));
                Assert.Equal(Rgb(Color.Blue), Rgb(screen, 9, 11));
                Assert.Equal(Rgb(Color.White), Rgb(screen, 10, 11));
            }
        }

        [Fact]
        public void BufferToControlDrawsIntoTheWindow()
        {
            using (Form form = new Form())
            using (Panel panel = new Panel())
            using (FastBackBuffer32bpp buffer = RedBuffer())
            using (Bitmap blue = Picture(4, 4, Color.Blue))
            {
                panel.SetBounds(5, 7, 32, 24);
                panel.BackColor = Color.White;
                form.Controls.Add(panel);
                form.Show();
                // Handles pending messages so the panel has painted itself white before the buffer
                // is drawn over it. CopyFromScreen then reads real screen pixels, so the window
                // must be visible and uncovered.
                for (int i = 0; i < 20; i++)
                    Application.DoEvents();
                Assert.True(buffer.BufferToControl(panel));
                buffer.BlitImage(blue, 0, 0, 20, 8, 4, 4);
                // The blue square spans x 20..23, but only columns 20..21 are sent, so (22,11)
                // still shows the red from the first full copy.
                Assert.True(buffer.BufferToControl(panel, new Rectangle(20, 8, 2, 4)));
                Bitmap screen = Picture(32, 24, Color.White);
                using (Graphics g = Graphics.FromImage(screen))
                    g.CopyFromScreen(panel.PointToScreen(Point.Empty), Point.Empty, screen.Size);
                Assert.Equal(Rgb(Color.Red), Rgb(screen, 0, 0));
                Assert.Equal(Rgb(Color.Blue), Rgb(screen, 21, 11));
                Assert.Equal(Rgb(Color.Red), Rgb(screen, 22, 11));
            }
        }

        [Fact]
        public void FrameLimitWaitsOutTheFrameAndResetTimerDropsTheSkew()
        {
            // The last argument is 50, and the assertions expect each frame to last at least about
            // 20 ms.
            using (FastBackBuffer32bpp buffer = new FastBackBuffer32bpp(8, 8, null, Color.Red, Color.Lime, 50))
            using (Graphics g = Graphics.FromImage(Picture(8, 8, Color.White)))
            {
                buffer.BufferToGraphics(g);
                // Restarting the timing here lets the next measured lapse cover one waited-out
                // frame, between 19.9 and 40 ms.
                buffer.ResetTimer();
                buffer.BufferToGraphics(g);
                Assert.InRange(buffer.LastLapse, 19.9, 40);
                System.Threading.Thread.Sleep(100);
                buffer.BufferToGraphics(g);
                // The 100 ms sleep shows fully in the lapse. The lapse that follows must be under
                // 19 ms, so after an overrun the limiter does not wait a full frame.
                Assert.True(buffer.LastLapse >= 100);
                buffer.BufferToGraphics(g);
                Assert.True(buffer.LastLapse < 19);
                // After a reset the lapse is back in the 19.9..40 ms range of a normal frame.
                buffer.ResetTimer();
                buffer.BufferToGraphics(g);
                Assert.InRange(buffer.LastLapse, 19.9, 40);
            }
        }

        [Fact]
        public void BufferGraphicsRefusesBlitsUntilDestroyedAndShowsOnceAdded()
        {
            using (FastBackBuffer32bpp buffer = RedBuffer())
            using (Bitmap blue = Picture(4, 4, Color.Blue))
            {
                Present(buffer);
                Graphics g = buffer.CreateBufferGraphics();
                // A second call returns the same Graphics rather than a new one.
                Assert.Same(g, buffer.CreateBufferGraphics());
                // While that Graphics exists, blits and ClearBits refuse with false.
                Assert.False(buffer.BlitImage(blue, 0, 0, 0, 0, 4, 4));
                Assert.False(buffer.ClearBits(buffer.BufferArea));
                g.FillRectangle(Brushes.Yellow, 10, 10, 4, 4);
                Assert.True(buffer.DestroyBufferGraphics());
                Assert.False(buffer.DestroyBufferGraphics());
                // Drawing through the buffer's Graphics does not mark anything as updated; the
                // yellow appears only after AddUpdatedRectangle covers it.
                Assert.Equal(Rgb(Color.White), Rgb(Present(buffer), 10, 10));
                buffer.AddUpdatedRectangle(new Rectangle(10, 10, 4, 4));
                Assert.Equal(Rgb(Color.Yellow), Rgb(Present(buffer), 10, 10));
                // Blits are accepted again once the Graphics is destroyed.
                Assert.True(buffer.BlitImage(blue, 0, 0, 0, 0, 4, 4));
            }
        }
    }
}
