using System;

namespace NorveRo {
    using System.Runtime.InteropServices;

    /// <summary>
    /// Pack = 1 keeps the fields byte-aligned with no padding, so the layout is 40 bytes as the
    /// Windows BITMAPINFOHEADER expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct BITMAPINFOHEADER {
        public Int32 biSize;
        public Int32 biWidth;
        public Int32 biHeight;
        public Int16 biPlanes;
        public Int16 biBitCount;
        public Int32 biCompression;
        public Int32 biSizeImage;
        public Int32 biXPelsPerMeter;
        public Int32 biYPelsPerMeter;
        public Int32 biClrUsed;
        public Int32 biClrImportant;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct BITMAPINFO {
        /// <summary>
        /// The header comes first so the structure can be passed where a BITMAPINFO is expected.
        /// </summary>
        public BITMAPINFOHEADER header;
        /// <summary>
        /// Takes up space for a single color table entry.
        /// </summary>
        public Int32 notUsed;
    }

    /// <summary>
    /// A delegate for a mouse event fired by a ClickableImageObject or ClickableSpriteObject.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">A System.Windows.Forms.MouseEventArgs that contains the event data.</param>
    /// <param name="Locked">True when the object's pixels could not be read (open for drawing or disposed), so the pixel was not tested.</param>
    public delegate void GMouseEvent(object sender, System.Windows.Forms.MouseEventArgs e, bool Locked);
}
