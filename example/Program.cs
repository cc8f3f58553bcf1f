/*
 * Runs a small demo game loop on a 320x240 window. Magenta is the key colour for every picture,
 * and the picture pixels in that colour are left out when blitted. Each frame moves a two-frameset
 * ship from the arrow-key state and keeps it inside the buffer. It advances the ship's animation
 * every sixth frame, restores the background over the ship's old rectangle and redraws the rock
 * and button there. It then draws the ship on top and copies the updated part of the buffer to the
 * form. The loop ends when the form is disposed, and then the detector, key manager and buffer are
 * disposed.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using NorveRo;

namespace NorveRo.Example
{
    /// <summary>The game's window: the buffer draws on it, so it paints nothing itself.</summary>
    class GameForm : Form
    {
        /// <summary>
        /// Set by OnPaint when Windows asks for a repaint; the loop in Main reads it, marks the
        /// whole buffer as updated once, and clears it again.
        /// </summary>
        public bool Exposed;

        public GameForm()
        {
            ClientSize = new Size(320, 240);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
        }

        /// <summary>
        /// Left empty so the form never erases its client area with its back colour between buffer
        /// copies.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }

        /// <summary>
        /// Draws nothing here: it only flags the request, and the loop's next BufferToControl
        /// resends the full buffer area.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Exposed = true;
        }
    }

    /// <summary>
    /// Move the sprite with the arrow keys; the title tells when it touches the rock and how long
    /// the last frame took; a click on the green button changes the sprite's colour.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Shared by the buffer and all three objects; Keyed fills every generated picture with it
        /// first, so untouched pixels are skipped by key blits.
        /// </summary>
        static readonly Color Key = Color.Magenta;

        [STAThread]
        static void Main()
        {
            GameForm form = new GameForm();
            // Same size as the window's client area and as Background(), which the buffer requires
            // (BackBufferTests shows a background of another size throws); the last argument is
            // the frame limit, which in BackBufferTests makes 50 give lapses of about 20 ms.
            FastBackBuffer32bpp buffer = new FastBackBuffer32bpp(320, 240, Background(), Color.Black, Key, 60);
            ImageObject rock = new ImageObject(Rock(), 200, 90, true, Key);
            // The 96x48 sheet divided into 4 frames by 2 framesets gives 24x24 cells, which is
            // what SpriteWidth and SpriteHeight clamp against below.
            SpriteObject ship = new SpriteObject(Ship(), 40, 100, 4, 2, true, Key);
            ClickableImageObject button = new ClickableImageObject(Button(), 8, 8, true, Key, form);
            // Toggles the frameset between 0 and 1 (1 - 0 = 1, 1 - 1 = 0); the handler's other
            // arguments are ignored.
            button.Click += (sender, e, locked) => ship.CurrentFrameSet = 1 - ship.CurrentFrameSet;
            KeybManager keys = new KeybManager(form);
            CollissionDetector detector = new CollissionDetector();
            // The rock and button are drawn whole only on the first frame; afterwards they are
            // redrawn only where the ship's old rectangle overlapped them.
            rock.InvalidateFullArea();
            button.InvalidateFullArea();
            form.Show();
            for (int frame = 0; !form.IsDisposed; frame++)
            {
                // Taken before the move so the spot the ship leaves can be restored this frame.
                Rectangle old = ship.SpriteArea;
                // Keeps X in 0..320-24 = 0..296; e.g. X 295 with Right held gives min(296, 297) =
                // 296.
                ship.X = Math.Max(0, Math.Min(buffer.Width - ship.SpriteWidth, ship.X + Step(keys, Keys.Left, Keys.Right)));
                ship.Y = Math.Max(0, Math.Min(buffer.Height - ship.SpriteHeight, ship.Y + Step(keys, Keys.Up, Keys.Down)));
                // Every sixth frame steps one frame within the current frameset; at the last frame
                // the step returns false and leaves the frame unchanged, so resetting to 0 makes
                // the animation loop.
                if (frame % 6 == 0 && !ship.ForwardSingleFramesetAnimation())
                    ship.CurrentFrame = 0;
                // The sprite's old place gets its background back, and what stood there is drawn again.
                buffer.InvalidateBackgroundArea(old);
                // Restores the background only inside the invalidated areas; it must come before
                // the blits below, or the ship's old pixels would be painted over the redrawn rock
                // and button.
                buffer.ClearBackground();
                // Only the part of the old rectangle that falls on each object is kept
                // (ObjectTests shows the rectangle is clipped to the object's area), so objects
                // the ship never touched are not redrawn.
                rock.AddInvalidatedRectangle(old);
                button.AddInvalidatedRectangle(old);
                // The ship is invalidated whole every frame and blitted last, so it stays on top
                // of the rock and button.
                ship.InvalidateFullArea();
                buffer.BlitImageObject(rock);
                buffer.BlitImageObject(button);
                buffer.BlitSpriteObject(ship);
                if (form.Exposed)
                {
                    // A repaint may have wiped the window, so the whole buffer must be sent, not
                    // just this frame's changed rectangles.
                    buffer.AddUpdatedRectangle(buffer.BufferArea);
                    form.Exposed = false;
                }
                // {0:0} rounds the last frame time to whole milliseconds; the collision check uses
                // the ship's current frame and the rock's non-key pixels.
                string title = string.Format("NorveRo example - {0:0} ms{1}", buffer.LastLapse,
                                             detector.testCollission(ship, rock) ? " - touching the rock!" : "");
                // The title is assigned only when its text changes, not on every frame.
                if (form.Text != title)
                    form.Text = title;
                buffer.BufferToControl(form);
            }
            detector.Dispose();
            keys.Dispose();
            buffer.Dispose();
        }

        /// <summary>
        /// Yields -2, 0 or +2 per axis; holding both keys cancels out to 2 - 2 = 0.
        /// </summary>
        static int Step(KeybManager keys, Keys back, Keys forward)
        {
            return (keys.KeyStatus(forward) ? 2 : 0) - (keys.KeyStatus(back) ? 2 : 0);
        }

        /// <summary>
        /// A gradient with slate grid lines every 40 px (x = 0..280, y = 0..200), built at exactly
        /// the buffer's 320x240.
        /// </summary>
        static Bitmap Background()
        {
            Bitmap picture = new Bitmap(320, 240);
            using (Graphics g = Graphics.FromImage(picture))
            using (Brush sky = new LinearGradientBrush(new Rectangle(0, 0, 320, 240), Color.MidnightBlue, Color.SteelBlue, 90f))
            {
                g.FillRectangle(sky, 0, 0, 320, 240);
                for (int x = 0; x < 320; x += 40)
                    g.DrawLine(Pens.SlateGray, x, 0, x, 240);
                for (int y = 0; y < 240; y += 40)
                    g.DrawLine(Pens.SlateGray, 0, y, 320, y);
            }
            return picture;
        }

        /// <summary>
        /// Clears to the key colour before drawing, so anything the callback does not paint is
        /// transparent to key blits.
        /// </summary>
        static Bitmap Keyed(int width, int height, Action<Graphics> draw)
        {
            Bitmap picture = new Bitmap(width, height);
            using (Graphics g = Graphics.FromImage(picture))
            {
                g.Clear(Key);
                draw(g);
            }
            return picture;
        }

        static Bitmap Rock()
        {
            return Keyed(48, 48, g => { g.FillEllipse(Brushes.DimGray, 0, 4, 48, 40); g.FillEllipse(Brushes.DarkGray, 10, 10, 16, 12); });
        }

        static Bitmap Button()
        {
            return Keyed(32, 32, g => { g.FillEllipse(Brushes.DarkGreen, 0, 0, 32, 32); g.FillEllipse(Brushes.LimeGreen, 4, 4, 24, 24); });
        }

        /// <summary>Four frames of a pulsing ship in two colours (framesets), 24x24 each.</summary>
        static Bitmap Ship()
        {
            // Row = frameset (Gold, OrangeRed), column = frame; the white flame grows as 2 +
            // 2·frame = 2, 4, 6, 8 px, centred on y + 12 (frame 3 spans y + 8..y + 16).
            return Keyed(96, 48, g =>
            {
                Brush[] colours = { Brushes.Gold, Brushes.OrangeRed };
                for (int set = 0; set < 2; set++)
                    for (int frame = 0; frame < 4; frame++)
                    {
                        int x = frame * 24, y = set * 24, flame = 2 + frame * 2;
                        g.FillPolygon(colours[set], new[] { new Point(x + 2, y + 4), new Point(x + 22, y + 12), new Point(x + 2, y + 20) });
                        g.FillRectangle(Brushes.White, x, y + 12 - flame / 2, 3, flame);
                    }
            });
        }
    }
}
