/*
 * Tests clickable images and sprites, KeybManager and PerformanceTimer. TargetForm calls the
 * form's protected On* handlers directly, so events reach listeners without real input. Each
 * clickable test records events in order and compares the whole list at the end. This checks that
 * objects react to where they are and what they show at the moment of each event.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using NorveRo;
using Xunit;
using static NorveRo.Tests.Pixels;

namespace NorveRo.Tests
{
    public class InputTests
    {
        /// <summary>A form whose mouse and key events are raised as Windows Forms raises them.</summary>
        class TargetForm : Form
        {
            /// <summary>
            /// A left-button mouse-up, which the clickable tests expect to raise Click.
            /// </summary>
            public void Up(int x, int y) { OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)); }
            public void Over(int x, int y) { OnMouseMove(new MouseEventArgs(MouseButtons.None, 0, x, y, 0)); }
            public void KeyDownUp(Keys key, bool down)
            {
                if (down)
                    OnKeyDown(new KeyEventArgs(key));
                else
                    OnKeyUp(new KeyEventArgs(key));
            }
        }

        // A 10x10 picture, lime (the key) but for a blue left half.
        static Bitmap HalfBlue()
        {
            // Solid pixels are columns 0..4 of the picture.
            return Picture(10, 10, Color.Lime, new Rectangle(0, 0, 5, 10), Color.Blue);
        }

        [Fact]
        public void ClickableImageRaisesOnSolidPixelsAtItsCurrentPlace()
        {
            using (TargetForm form = new TargetForm())
            {
                // At (10,10) the solid pixels are form x 10..14. (12,12) clicks, (17,12) is lime
                // and is ignored, and (14,19) moves. After the move to (30,0), (12,12) is outside,
                // while (31,1) and (34,9) hit solid pixels. Once hidden, nothing is raised. The
                // recorded X and Y values are form coordinates.
                ClickableImageObject image = new ClickableImageObject(HalfBlue(), 10, 10, true, Color.Lime, form);
                List<string> seen = new List<string>();
                image.Click += (sender, e, locked) => seen.Add("click " + e.X + "," + e.Y);
                image.MouseMove += (sender, e, locked) => seen.Add("move " + e.X + "," + e.Y);
                form.Up(12, 12);
                form.Up(17, 12);
                form.Over(14, 19);
                image.X = 30;
                image.Y = 0;
                form.Up(12, 12);
                form.Up(31, 1);
                form.Over(34, 9);
                image.Visible = false;
                form.Up(31, 1);
                Assert.Equal(new[] { "click 12,12", "move 14,19", "click 31,1", "move 34,9" }, seen);
            }
        }

        [Fact]
        public void ClickableSpriteRaisesOnSolidPixelsOfItsFrameAfterAMove()
        {
            using (TargetForm form = new TargetForm())
            {
                // Two 10x10 frames; only frame 0 has solid pixels (its columns 0..4), and frame 1
                // is all lime.
                Bitmap sheet = Picture(20, 10, Color.Lime, new Rectangle(0, 0, 5, 10), Color.Blue);
                ClickableSpriteObject sprite = new ClickableSpriteObject(sheet, 0, 0, 2, 1, true, Color.Lime, form);
                List<string> seen = new List<string>();
                sprite.Click += (sender, e, locked) => seen.Add("click " + e.X);
                sprite.MouseMove += (sender, e, locked) => seen.Add("move " + e.X);
                form.Up(2, 2);
                // (12,2) is past the sprite's 10-pixel width, so nothing is raised.
                form.Up(12, 2);
                sprite.X = 10;
                form.Up(2, 2);
                // After X = 10 the sprite covers 10..19, and (12,2) is frame column 2, which is
                // solid.
                form.Over(12, 2);
                sprite.CurrentFrame = 1;
                // Frame 1 has only lime, so the same point is ignored.
                form.Up(12, 2);
                sprite.Visible = false;
                form.Over(12, 2);
                Assert.Equal(new[] { "click 2", "move 12" }, seen);
            }
        }

        [Fact]
        public void KeyStatusHoldsBetweenKeyDownAndKeyUpUntilDisposed()
        {
            using (TargetForm form = new TargetForm())
            {
                KeybManager keys = new KeybManager(form);
                // Shift, then Left with Shift held: the events carry the modifier flags.
                form.KeyDownUp(Keys.ShiftKey | Keys.Shift, true);
                form.KeyDownUp(Keys.Left | Keys.Shift, true);
                // The keys are queried without modifier flags, yet the down events carried Shift,
                // so KeyStatus must match the plain key code.
                Assert.True(keys.KeyStatus(Keys.ShiftKey));
                Assert.True(keys.KeyStatus(Keys.Left));
                form.KeyDownUp(Keys.Left | Keys.Shift, false);
                form.KeyDownUp(Keys.ShiftKey, false);
                Assert.False(keys.KeyStatus(Keys.ShiftKey));
                Assert.False(keys.KeyStatus(Keys.Left));
                form.KeyDownUp(Keys.Left, true);
                form.KeyDownUp(Keys.Up, true);
                form.KeyDownUp(Keys.Up, false);
                // Keys are tracked separately: releasing Up leaves Left held.
                Assert.True(keys.KeyStatus(Keys.Left));
                Assert.False(keys.KeyStatus(Keys.Up));
                keys.Dispose();
                form.KeyDownUp(Keys.Left, false);
                form.KeyDownUp(Keys.Up, true);
                // After Dispose the events no longer change the state, so Left stays down though
                // released, and Up stays up though pressed.
                Assert.True(keys.KeyStatus(Keys.Left));
                Assert.False(keys.KeyStatus(Keys.Up));
            }
        }

        [Fact]
        public void TimerMeasuresLapsesInMillisecondsAndDurationInSeconds()
        {
            PerformanceTimer timer = new PerformanceTimer(1);
            // Stop before any Start returns false, and a second Start while running also returns
            // false.
            Assert.False(timer.Stop());
            Assert.True(timer.Start());
            Assert.False(timer.Start());
            Thread.Sleep(30);
            // With resolution 1, Lapse is in milliseconds; the test allows 29..300 for the 30 ms
            // sleep.
            Assert.InRange(timer.Lapse(), 29, 300);
            timer.SetResolution(2);
            Thread.Sleep(20);
            Assert.True(timer.Stop());
            // Duration is in seconds; the range 0.019..0.3 accepts both the 20 ms since the Lapse
            // call and the 50 ms since Start.
            Assert.InRange(timer.Duration, 0.019, 0.3);
        }
    }
}
