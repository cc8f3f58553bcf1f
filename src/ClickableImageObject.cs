/*
 * Wraps an image object in a clickable region on a target control and re-raises its clicks and
 * mouse moves as GMouseEvent events. The ClickableArea delivers raw mouse events, and each handler
 * passes them through the same filters: the point must be inside Area, a subscriber must exist and
 * the object must be visible. When a key colour is in use, TestPixel decides whether the pixel
 * under the cursor counts. Moving the object through X or Y keeps the click region's Area in step
 * with the image.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;

namespace NorveRo
{
    public class ClickableImageObject : ImageObject, IDisposable
    {
        internal ClickableArea clickArea;
        internal Control target;
        internal AsmFunction pixelTest;

        public new int X
        {
            get
            {
                return base.X;
            }
            set
            {
                base.X = value;
                // Without this resync, the click region would stay at the old position while the
                // image moved.
                this.clickArea.Area = this.Area;
            }
        }

        public new int Y
        {
            get
            {
                return base.Y;
            }
            set
            {
                base.Y = value;
                this.clickArea.Area = this.Area;
            }
        }

        public event GMouseEvent Click;
        public event GMouseEvent MouseMove;

        public ClickableImageObject(Bitmap Source, int X, int Y, bool UseKeyColor, Color KeyColor, Control Target) : base(Source, X, Y, UseKeyColor, KeyColor)
        {
            if (Target == null)
                throw new Exception("El control de destino no puede ser nulo.");

            this.target = Target;

            // The ClickableArea hooks the target control, so Dispose must release it.
            this.clickArea = new ClickableArea(this.target, this.area);

            this.clickArea.Click += new MouseEventHandler(clickArea_Click);
            this.clickArea.MouseMove += new MouseEventHandler(clickArea_MouseMove);
        }

        void clickArea_MouseMove(object sender, MouseEventArgs e)
        {
            if (!this.Area.Contains(e.X, e.Y))
                return;

            if (this.MouseMove == null)
                return;

            if (!this.visible)
                return;

            if (!this.useKeyColor)
            {
                this.MouseMove(this, e, false);
                return;
            }

            TestPixel(e, this.MouseMove);
        }

        /// <summary>
        /// The third event argument is true when the pixel could not be checked and false after a
        /// real test. The pixel is read as 32 bits at offset (e.X - x) * 4 + (e.Y - y) * Stride.
        /// For example, with x = 10, y = 20, a click at (13, 22) and a stride of 400, the offset is
        /// 3 * 4 + 2 * 400 = 812.
        /// </summary>
        private unsafe void TestPixel(MouseEventArgs e, GMouseEvent MouseEvent)
        {
            if (this.internalImageData == null || this.graphicsLocked)
            {
                MouseEvent(this, e, true);
                return;
            }

            int* pResult = (int*)(this.internalImageData.Scan0 +
                (e.X - this.x) * 4 + (e.Y - this.y) * internalImageData.Stride);

            // Only pixels that differ from the key colour raise the event, so clicks on
            // transparent parts are ignored.
            if (*pResult != keyColor)
                MouseEvent(this, e, false);
        }

        void clickArea_Click(object sender, MouseEventArgs e)
        {
            if (!this.Area.Contains(e.X, e.Y))
                return;

            if (this.Click == null)
                return;

            if (!this.visible)
                return;

            if (!this.useKeyColor)
            {
                this.Click(this, e, false);
                return;
            }

            TestPixel(e, this.Click);
        }

        #region IDisposable Members

        public override void Dispose()
        {
            if (this.clickArea != null)
            {
                this.clickArea.Dispose();
                // Clearing the field makes a second Dispose skip this step.
                this.clickArea = null;
            }

            if (this.pixelTest != null)
                this.pixelTest.Dispose();

            base.Dispose();
        }

        #endregion
    }
}
