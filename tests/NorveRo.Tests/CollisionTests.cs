/*
 * Tests CollissionDetector.testCollission for image-image, sprite-image, image-sprite and
 * sprite-sprite pairs. With key colours only overlapping solid pixels count, and without them
 * overlapping rectangles are enough. Hidden objects and a disposed detector never report a
 * collision. The helpers build 8x8 objects whose only solid area is one blue 4x4 corner. AllPairs
 * runs the four calls in a fixed order so each test compares one array.
 */
using System;
using System.Drawing;
using NorveRo;
using Xunit;
using static NorveRo.Tests.Pixels;

namespace NorveRo.Tests
{
    public class CollisionTests
    {
        // Every picture is 8x8 and lime (the key) but for a blue 4x4 corner: an image's top-left,
        // a sprite's top-left in frame 0 and bottom-right in frame 1.
        static ImageObject Image(int x, int y, bool useKey)
        {
            // Solid pixels are (x..x+3, y..y+3).
            return new ImageObject(Picture(8, 8, Color.Lime, new Rectangle(0, 0, 4, 4), Color.Blue), x, y, useKey, Color.Lime);
        }

        static SpriteObject Sprite(int x, int y, bool useKey)
        {
            // Two 8x8 frames in one frameset: frame 0 is blue at its top-left, and frame 1 (sheet
            // x 8..15) gets blue at its bottom-right, sheet (12..15, 4..7).
            Bitmap sheet = Picture(16, 8, Color.Lime, new Rectangle(0, 0, 4, 4), Color.Blue);
            using (Graphics g = Graphics.FromImage(sheet))
                g.FillRectangle(Brushes.Blue, 12, 4, 4, 4);
            return new SpriteObject(sheet, x, y, 2, 1, useKey, Color.Lime);
        }

        /// <summary>Each overload, both ways round where the pair differs.</summary>
        static bool[] AllPairs(CollissionDetector detector, ImageObject image, ImageObject other, SpriteObject sprite, SpriteObject otherSprite)
        {
            // The sprite-image pair is run in both argument orders, so each direction of that
            // overload is checked.
            return new[]
            {
                detector.testCollission(image, other), detector.testCollission(sprite, image),
                detector.testCollission(image, sprite), detector.testCollission(sprite, otherSprite),
            };
        }

        [Fact]
        public void SolidPixelsTouchingCollideInEveryPair()
        {
            using (CollissionDetector detector = new CollissionDetector())
            {
                // Frame 1 of a sprite at (2,2) has its blue corner over (6..9, 6..9); the others at (8,8) have theirs over (8..11).
                SpriteObject sprite = Sprite(2, 2, true);
                sprite.CurrentFrame = 1;
                Assert.Equal(new[] { true, true, true, true },
                             AllPairs(detector, Image(5, 5, true), Image(8, 8, true), sprite, Sprite(8, 8, true)));
                sprite.CurrentFrame = 0;
                Assert.Equal(new[] { false, false, false, false },
                             AllPairs(detector, Image(8, 8, true), Image(4, 4, true), sprite, Sprite(8, 8, true)));
            }
        }

        [Fact]
        public void WithoutKeyColoursOverlappingRectanglesCollide()
        {
            // The rectangles overlap only where the first of each pair has key pixels.
            using (CollissionDetector detector = new CollissionDetector())
                Assert.Equal(new[] { true, true, true, true },
                             AllPairs(detector, Image(2, 2, false), Image(8, 8, false), Sprite(6, 6, false), Sprite(12, 12, false)));
        }

        [Fact]
        public void HiddenObjectsAndRectanglesApartNeverCollide()
        {
            using (CollissionDetector detector = new CollissionDetector())
            {
                // Rectangles that only share an edge (0..7 beside 8..15) must not collide.
                Assert.Equal(new[] { false, false, false, false },
                             AllPairs(detector, Image(0, 0, false), Image(8, 0, false), Sprite(0, 8, false), Sprite(20, 20, false)));
                ImageObject image = Image(0, 0, false);
                SpriteObject sprite = Sprite(0, 0, false);
                image.Visible = false;
                sprite.Visible = false;
                // Every pair here overlaps completely, so only hiding the objects makes the result
                // false.
                Assert.Equal(new[] { false, false, false, false },
                             AllPairs(detector, image, Image(0, 0, false), sprite, Sprite(0, 0, false)));
            }
        }

        [Fact]
        public void DisposedDetectorFindsNoPixelCollision()
        {
            CollissionDetector detector = new CollissionDetector();
            detector.Dispose();
            // Two keyed images fully overlapping on solid pixels still give false once the
            // detector is disposed.
            Assert.False(detector.testCollission(Image(0, 0, true), Image(0, 0, true)));
        }
    }
}
