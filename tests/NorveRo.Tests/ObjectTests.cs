/*
 * Tests ImageObject, ImageObjectList, SpriteObject and SpriteObjectList drawn through
 * FastBackBuffer32bpp. The tests cover placement, key pixels and visibility, and how an object's
 * invalidated rectangle is clipped, joined and moved. They also cover list items sharing one
 * picture but keeping their own key settings, and frame and frameset selection and stepping. The
 * last test checks that a picture's Graphics blocks blits until it is destroyed. Each drawing test
 * invalidates an object before blitting, because only the invalidated part is drawn.
 */
using System;
using System.Drawing;
using NorveRo;
using Xunit;
using static NorveRo.Tests.Pixels;

namespace NorveRo.Tests
{
    public class ObjectTests
    {
        /// <summary>A 4-frame, 2-frameset sheet of 4x4 cells; cell (frame f, set s) has colour Cells[s * 4 + f].</summary>
        static readonly Color[] Cells = { Color.Blue, Color.Yellow, Color.Cyan, Color.Orange, Color.Purple, Color.Gray, Color.Navy, Color.Olive };

        static Bitmap Sheet()
        {
            Bitmap sheet = new Bitmap(16, 8);
            using (Graphics g = Graphics.FromImage(sheet))
                for (int i = 0; i < Cells.Length; i++)
                    using (Brush brush = new SolidBrush(Cells[i]))
                        g.FillRectangle(brush, i % 4 * 4, i / 4 * 4, 4, 4);
            return sheet;
        }

        [Fact]
        public void ImageObjectDrawsItsInvalidatedPartAtItsPositionWithoutKeyPixels()
        {
            using (FastBackBuffer32bpp buffer = RedBuffer())
            using (ImageObject image = new ImageObject(Picture(8, 8, Color.Blue, new Rectangle(0, 0, 4, 4), Color.Lime), 2, 2, true, Color.Lime))
            {
                // 4.9 becomes X 4: (4,2) is the lime corner and shows red, (8,2) is blue, and the
                // later rectangle (4,12,8,8) agrees. At X 5, (8,2) would be lime.
                image.FloatX = 4.9f;
                image.InvalidateFullArea();
                Assert.True(buffer.BlitImageObject(image));
                // A blit empties the invalidated rectangle.
                Assert.Equal(Rectangle.Empty, image.InvalidatedRectangle);
                image.Visible = false;
                image.Y = 12;
                image.InvalidateFullArea();
                Assert.True(buffer.BlitImageObject(image));
                // A hidden object is blitted with true but draws nothing and keeps its invalidated
                // rectangle, so (8,12) stays red.
                Assert.Equal(new Rectangle(4, 12, 8, 8), image.InvalidatedRectangle);
                Bitmap screen = Present(buffer);
                Assert.Equal(Rgb(Color.Red), Rgb(screen, 4, 2));
                Assert.Equal(Rgb(Color.Blue), Rgb(screen, 8, 2));
                Assert.Equal(Rgb(Color.Blue), Rgb(screen, 11, 9));
                Assert.Equal(Rgb(Color.Red), Rgb(screen, 12, 9));
                Assert.Equal(Rgb(Color.Red), Rgb(screen, 8, 12));
            }
        }

        [Fact]
        public void InvalidatedRectangleIsJoinedClippedAndFollowsMoves()
        {
            using (ImageObject image = new ImageObject(Picture(10, 10, Color.Blue), 0, 0, false, Color.Lime))
            {
                // Clipped to the 10x10 area, this becomes (0,0,2,2). The next rectangle becomes
                // (6,6,2,4), and the bounding union is (0,0,8,10).
                image.AddInvalidatedRectangle(new Rectangle(-5, -5, 7, 7));
                image.AddInvalidatedRectangle(new Rectangle(6, 6, 2, 20));
                Assert.Equal(new Rectangle(0, 0, 8, 10), image.InvalidatedRectangle);
                // A rectangle wholly outside the object is ignored.
                image.AddInvalidatedRectangle(new Rectangle(20, 20, 5, 5));
                Assert.Equal(new Rectangle(0, 0, 8, 10), image.InvalidatedRectangle);
                image.X = 4;
                // The rectangle stays in buffer coordinates and is clipped to the new area
                // (4..13), leaving x 4..7.
                Assert.Equal(new Rectangle(4, 0, 4, 10), image.InvalidatedRectangle);
                image.Y = 10;
                // At Y 10 the area (rows 10..19) shares nothing with rows 0..9, so nothing
                // remains.
                Assert.Equal(Rectangle.Empty, image.InvalidatedRectangle);
                image.InvalidateFullArea();
                image.ClearInvalidatedRectangle();
                Assert.Equal(Rectangle.Empty, image.InvalidatedRectangle);
            }
        }

        [Fact]
        public void ImageObjectListDrawsEachItemAtItsPlace()
        {
            using (FastBackBuffer32bpp buffer = RedBuffer())
            using (ImageObjectList list = new ImageObjectList(Picture(4, 4, Color.Blue, new Rectangle(0, 0, 2, 4), Color.Lime)))
            {
                // All items share one 4x4 picture with a lime left half; only "a" skips lime
                // pixels.
                list.AddItem(0, 0, true, Color.Lime, "a");
                list.AddItem(10, 0, false, Color.Lime, "b");
                list.AddItem(20, 0, false, Color.Lime, "c");
                list.RemoveItem("c");
                Assert.Equal(2, list.ItemCount);
                // BaseArea is the shared picture's size at the origin.
                Assert.Equal(new Rectangle(0, 0, 4, 4), list.BaseArea);
                list["a"].InvalidateFullArea();
                list["b"].InvalidateFullArea();
                Assert.True(buffer.BlitImageObjectList(list));
                Bitmap screen = Present(buffer);
                Assert.Equal(Rgb(Color.Red), Rgb(screen, 1, 1));
                Assert.Equal(Rgb(Color.Blue), Rgb(screen, 2, 1));
                // "b" draws without a key, so its lime half is copied as lime; (20,1) stays red
                // because "c" was removed.
                Assert.Equal(Rgb(Color.Lime), Rgb(screen, 10, 1));
                Assert.Equal(Rgb(Color.Red), Rgb(screen, 20, 1));
            }
        }

        [Fact]
        public void SpriteShowsItsCurrentFrameInOneCell()
        {
            using (FastBackBuffer32bpp buffer = RedBuffer())
            using (SpriteObject sprite = new SpriteObject(Sheet(), 3, 5, 4, 2, false, Color.Lime))
            {
                // The area is one 4x4 cell at the sprite's position, not the whole 16x8 sheet.
                Assert.Equal(new Rectangle(3, 5, 4, 4), sprite.SpriteArea);
                sprite.CurrentFrame = 2;
                sprite.CurrentFrameSet = 1;
                sprite.InvalidateFullArea();
                Assert.True(buffer.BlitSpriteObject(sprite));
                Bitmap screen = Present(buffer);
                // Frame 2 in frameset 1 is Navy and covers 3..6 by 5..8; (7,8) and (6,9) fall just
                // outside.
                Assert.Equal(Rgb(Color.Navy), Rgb(screen, 3, 5));
                Assert.Equal(Rgb(Color.Navy), Rgb(screen, 6, 8));
                Assert.Equal(Rgb(Color.Red), Rgb(screen, 7, 8));
                Assert.Equal(Rgb(Color.Red), Rgb(screen, 6, 9));
            }
        }

        [Fact]
        public void SpriteListItemsShowTheirOwnFramesWithTheirKeyColour()
        {
            using (FastBackBuffer32bpp buffer = RedBuffer())
            using (SpriteObjectList list = new SpriteObjectList(Sheet(), 4, 2))
            {
                Assert.Equal(new Rectangle(0, 0, 4, 4), list.BaseArea);
                list.AddItem(0, 0, false, Color.Lime, "a");
                list.AddItem(10, 0, true, Color.Yellow, "b");
                list["a"].CurrentFrameSet = 1;
                // Moves "b" from frame 0 to frame 1, which is Yellow, the very key colour given to
                // "b", so its whole cell is skipped and (10,0) stays red.
                list["b"].ForwardLinearAnimation();
                list["a"].InvalidateFullArea();
                list["b"].InvalidateFullArea();
                Assert.True(buffer.BlitSpriteObjectList(list));
                Bitmap screen = Present(buffer);
                // "a" in frameset 1, frame 0, shows Purple, since each item keeps its own frame
                // and key.
                Assert.Equal(Rgb(Color.Purple), Rgb(screen, 3, 3));
                Assert.Equal(Rgb(Color.Red), Rgb(screen, 4, 3));
                Assert.Equal(Rgb(Color.Red), Rgb(screen, 10, 0));
            }
        }

        [Fact]
        public void SheetsThatDoNotDivideIntoCellsThrow()
        {
            // A width of 10 doesn't divide into 3 frames, and a height of 8 doesn't divide into 3
            // framesets, so both must throw.
            Assert.ThrowsAny<Exception>(() => new SpriteObject(Picture(10, 8, Color.Blue), 0, 0, 3, 2, false, Color.Lime));
            Assert.ThrowsAny<Exception>(() => new SpriteObjectList(Picture(12, 8, Color.Blue), 4, 3));
            using (SpriteObjectList list = new SpriteObjectList(Picture(12, 8, Color.Blue), 4, 2))
                Assert.Equal(new Rectangle(0, 0, 3, 4), list.BaseArea);
        }

        [Fact]
        public void LinearAnimationsWrapAcrossFramesets()
        {
            using (SpriteObject sprite = new SpriteObject(Sheet(), 0, 0, 4, 2, false, Color.Lime))
            {
                sprite.CurrentFrame = 3;
                // Stepping past the last frame (3) goes to frame 0 of the next frameset. Past the
                // last frameset it wraps to (0,0), and stepping back from there gives (3,1).
                sprite.ForwardLinearAnimation();
                Assert.Equal(new[] { 0, 1 }, new[] { sprite.CurrentFrame, sprite.CurrentFrameSet });
                sprite.CurrentFrame = 3;
                sprite.ForwardLinearAnimation();
                Assert.Equal(new[] { 0, 0 }, new[] { sprite.CurrentFrame, sprite.CurrentFrameSet });
                sprite.BackwardLinearAnimation();
                Assert.Equal(new[] { 3, 1 }, new[] { sprite.CurrentFrame, sprite.CurrentFrameSet });
                sprite.CurrentFrame = 4;
                sprite.CurrentFrameSet = -1;
                // Assigning 4 and -1 leaves the frame and frameset at 3 and 1.
                Assert.Equal(new[] { 3, 1 }, new[] { sprite.CurrentFrame, sprite.CurrentFrameSet });
            }
        }

        [Fact]
        public void FramesetAnimationsStopAtTheEndsWithFalse()
        {
            using (FastBackBuffer32bpp buffer = RedBuffer())
            using (SpriteObject sprite = new SpriteObject(Sheet(), 0, 0, 4, 2, false, Color.Lime))
            {
                sprite.CurrentFrame = 3;
                // The full-frameset steps cross frameset boundaries: (3,0) goes forward to (0,1),
                // and back again to (3,0).
                Assert.True(sprite.ForwardFullFramesetAnimation());
                Assert.Equal(new[] { 0, 1 }, new[] { sprite.CurrentFrame, sprite.CurrentFrameSet });
                Assert.True(sprite.BackwardFullFramesetAnimation());
                Assert.Equal(new[] { 3, 0 }, new[] { sprite.CurrentFrame, sprite.CurrentFrameSet });
                // The single-frameset step at the last frame returns false and changes nothing.
                Assert.False(sprite.ForwardSingleFramesetAnimation());
                Assert.Equal(new[] { 3, 0 }, new[] { sprite.CurrentFrame, sprite.CurrentFrameSet });
                Assert.True(sprite.BackwardSingleFramesetAnimation());
                sprite.CurrentFrame = 0;
                Assert.False(sprite.BackwardSingleFramesetAnimation());
                // At (0,0) both backward steps return false.
                Assert.False(sprite.BackwardFullFramesetAnimation());
                Assert.Equal(new[] { 0, 0 }, new[] { sprite.CurrentFrame, sprite.CurrentFrameSet });
                sprite.CurrentFrame = 3;
                sprite.CurrentFrameSet = 1;
                // At (3,1), the last cell of the sheet, the full forward step returns false.
                Assert.False(sprite.ForwardFullFramesetAnimation());
                Assert.Equal(new[] { 3, 1 }, new[] { sprite.CurrentFrame, sprite.CurrentFrameSet });
                sprite.InvalidateFullArea();
                buffer.BlitSpriteObject(sprite);
                // Olive is Cells[7], confirming the sprite stayed at frame 3 in frameset 1.
                Assert.Equal(Rgb(Color.Olive), Rgb(Present(buffer), 0, 0));
            }
        }

        [Fact]
        public void ObjectGraphicsDrawIntoThePictureAndBlockBlitsMeanwhile()
        {
            using (FastBackBuffer32bpp buffer = RedBuffer())
            using (ImageObject image = new ImageObject(Picture(4, 4, Color.Blue), 0, 0, false, Color.Lime))
            using (ImageObjectList images = new ImageObjectList(Picture(4, 4, Color.Blue)))
            using (SpriteObjectList sprites = new SpriteObjectList(Picture(8, 4, Color.Blue), 2, 1))
            {
                images.AddItem(10, 0, false, Color.Lime, "a");
                sprites.AddItem(20, 0, false, Color.Lime, "a");
                // Each CreateGraphics draws into that object's or list's picture, and while one is
                // open the blits below return false.
                Graphics[] drawings = { image.CreateGraphics(), images.CreateGraphics(), sprites.CreateGraphics() };
                image.InvalidateFullArea();
                Assert.False(buffer.BlitImageObject(image));
                Assert.False(buffer.BlitImageObjectList(images));
                Assert.False(buffer.BlitSpriteObjectList(sprites));
                foreach (Graphics g in drawings)
                    g.FillRectangle(Brushes.Yellow, 0, 0, 2, 2);
                // Destroying unlocks blits; a second DestroyGraphics returns false.
                Assert.True(image.DestroyGraphics());
                Assert.True(images.DestroyGraphics());
                Assert.True(sprites.DestroyGraphics());
                Assert.False(image.DestroyGraphics());
                // The test expects the item to draw the shared picture even after its own Dispose.
                images["a"].Dispose();
                image.InvalidateFullArea();
                images["a"].InvalidateFullArea();
                sprites["a"].InvalidateFullArea();
                Assert.True(buffer.BlitImageObject(image));
                Assert.True(buffer.BlitImageObject(images["a"]));
                Assert.True(buffer.BlitSpriteObjectList(sprites));
                Bitmap screen = Present(buffer);
                foreach (int x in new[] { 0, 10, 20 })
                {
                    Assert.Equal(Rgb(Color.Yellow), Rgb(screen, x + 1, 1));
                    // Each object shows the yellow 2x2 drawn into its picture at x..x+1, and blue
                    // from x+2.
                    Assert.Equal(Rgb(Color.Blue), Rgb(screen, x + 2, 2));
                }
            }
        }
    }
}
