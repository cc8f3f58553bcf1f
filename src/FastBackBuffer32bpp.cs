/*
 * Keeps a 32-bit ARGB off-screen buffer locked in memory, copies images into it through native
 * routines built from the byte tables at the end, and pushes changed areas to a Graphics or a
 * window with SetDIBitsToDevice. Every successful blit or clear adds its clipped destination to
 * UpdatedRegion, and the flush methods send those rectangles and then empty the region. A second
 * region, BackgroundInvalidatedRegion, collects areas that ClearBackground later restores from a
 * background bitmap or hands to the clear routine with the back color. Each flush ends in doWait,
 * which pumps window messages and, when a maximum frame rate was given, sleeps to hold the frame
 * time. While CreateBufferGraphics has a Graphics out, the buffer is unlocked, so blits and
 * flushes return false until DestroyBufferGraphics.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace NorveRo
{
  public class FastBackBuffer32bpp : IDisposable
  {
    /// <summary>
    /// GetDC and ReleaseDC are used as a pair by the BufferToControl overloads to draw straight
    /// onto a control's window.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr ptr);
    [DllImport("user32.dll")]
    private static extern IntPtr ReleaseDC(IntPtr hWnd, IntPtr hDc);
    /// <summary>
    /// Used by doWait to give up time in 2, 1 and 0 millisecond steps.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern void Sleep(uint mSecs);
    /// <summary>
    /// Declared unsafe because it takes a BITMAPINFO pointer; the flush methods pass the address of
    /// a local copy of bi.
    /// </summary>
    [DllImport("gdi32")]
    private static unsafe extern int SetDIBitsToDevice(IntPtr hdc, int x, int y, int dx, int dy, int SrcX, int SrcY, int Scan, int NumScans, IntPtr Bits, BITMAPINFO* BitsInfo, int wUsage);
        
    private Rectangle minInvalidateRegion=new Rectangle(0,0,1,1);
    private Rectangle bufferArea=Rectangle.Empty;
    /// <summary>
    /// bmi and bi describe the buffer to GDI. They are built once in the constructor and never
    /// change, since the buffer size is fixed.
    /// </summary>
    private BITMAPINFOHEADER bmi;
    private BITMAPINFO bi;
    /// <summary>
    /// Colors are kept as 32-bit ARGB ints because that is the form the native routines receive.
    /// </summary>
    private int backColor=Color.Black.ToArgb();

    private Bitmap buffer=null;
    /// <summary>
    /// Private 32bpp copy of the background passed to the constructor. It is null when no
    /// background was given, and ClearBackground then uses the back color instead.
    /// </summary>
    private Bitmap backgroundImage=null;
    internal PerformanceTimer FPSControl=new PerformanceTimer();

    private AsmFunction fastBlit=null;
    private AsmFunction fastKeyBlit=null;
    private AsmFunction fastClear=null;
    private AsmFunction fastBlockBlit=null;
    private AsmFunction fastKeyBlockBlit=null;

    /// <summary>
    /// Lock data for buffer, held from construction to Dispose. It is null only while a Graphics
    /// from CreateBufferGraphics is open, and every blit and flush checks it first.
    /// </summary>
    private BitmapData bufferBmpData=null;
    /// <summary>
    /// Read-only lock on backgroundImage, kept for the object's lifetime and released in Dispose.
    /// </summary>
    private BitmapData backgroundBmpData=null;

    /// <summary>
    /// Union of buffer areas changed since the last flush. Blits and clears add to it; the BufferTo
    /// methods send it and empty it.
    /// </summary>
    private Region updatedRegion=new Region();
    /// <summary>
    /// Areas marked for restoring by InvalidateBackgroundArea and consumed by ClearBackground.
    /// </summary>
    private Region backgroundRegion=new Region();

    /// <summary>
    /// Identity matrix, so GetRegionScans returns the region's rectangles in buffer coordinates
    /// with no transform.
    /// </summary>
    private Matrix zeroMatrix=new Matrix();
    private Graphics bufferGraphics=null;


    public Region UpdatedRegion{ get{ return updatedRegion; } }
    public Region BackgroundInvalidatedRegion{ get{ return backgroundRegion; } }
    
    public Size BufferSize{ get{ return bufferArea.Size; } }
    public Rectangle BufferArea{ get{ return bufferArea; } }
    public int Width{ get{ return bufferArea.Width; } }
    public int Height{ get{ return bufferArea.Height; } }

    public Color BackgroundColor
    {
      get
      {
        return Color.FromArgb(backColor);
      }
      set
      {
        backColor=value.ToArgb();
      }
    }
    
    private int keyColor=Color.Transparent.ToArgb();
    public Color KeyColor
    {
      get
      {
        return Color.FromArgb(keyColor);
      }
      set
      {
        keyColor=value.ToArgb();
      }
    }

    public FastBackBuffer32bpp(Size bufferSize): this(bufferSize.Width, bufferSize.Height, null, Color.Black, Color.Transparent, 0)
    {
    }

    public FastBackBuffer32bpp(int Width, int Height): this(Width, Height, null, Color.Black, Color.Transparent, 0)
    {
    }

    public FastBackBuffer32bpp(int Width, int Height, Color BackColor): this(Width, Height, null, BackColor, Color.Transparent, 0)
    {
    }

    public FastBackBuffer32bpp(int Width, int Height, Color BackColor, Color KeyColor): this(Width, Height, null, BackColor,  KeyColor, 0)
    {
    }

    /// <summary>
    /// maxFPS of 0 leaves averageTime at 0, which turns off the frame wait in doWait. Throws if
    /// either size is below 1 or a background of a different size is given.
    /// </summary>
    public FastBackBuffer32bpp(int Width, int Height, Bitmap Background, Color BackColor, Color KeyColor, uint maxFPS)
    {
      if( (Height<1) || (Width<1) )
      {
        throw(new Exception("El buffer debe de ser de al menos 1x1 píxel"));
      }
      if(Background!=null)
      {
        if( (Background.Height!=Height) || (Background.Width!=Width) )
        {
          throw(new Exception("El buffer y la imagen de fondo deben de ser del mismo tamaño"));
        }
        // The background is redrawn into a new Format32bppArgb bitmap, so its locked rows have the
        // same pixel layout and byte width per pixel as the buffer.
        backgroundImage=new Bitmap(Width, Height, PixelFormat.Format32bppArgb);
        Graphics g=Graphics.FromImage(backgroundImage);
        g.DrawImage(Background, 0, 0, Width, Height);
        g.Dispose();
      }
      bufferArea=new Rectangle(0, 0, Width, Height);
      buffer=new Bitmap(Width, Height, PixelFormat.Format32bppArgb);
      // The buffer stays locked so the native routines can write to Scan0 directly between
      // flushes.
      bufferBmpData= buffer.LockBits(bufferArea, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
      bmi=new BITMAPINFOHEADER();
      // GDI reads biSize to tell which header layout it was given.
      bmi.biSize=Marshal.SizeOf(bmi);
      bmi.biWidth=bufferArea.Width;
      // A negative height marks a top-down DIB, whose first row is the top row. That matches the
      // row order of the locked Bitmap, so Scan0 can be handed to SetDIBitsToDevice unchanged.
      bmi.biHeight=-bufferArea.Height;
      bmi.biPlanes=1;
      bmi.biBitCount=32;
      // 0 is uncompressed RGB.
      bmi.biCompression=0;
      bmi.biSizeImage=0;
      bmi.biXPelsPerMeter=1;
      bmi.biYPelsPerMeter=1;
      bmi.biClrUsed=0;
      bmi.biClrImportant=0;
      bi=new BITMAPINFO();
      bi.header=bmi;
      bi.notUsed=0;
      // The second argument matches the number of values each routine later receives: three for
      // fastClear, six for fastBlockBlit and seven for fastKeyBlockBlit.
      fastBlit=new AsmFunction(fastBlitCode, 3);
      fastKeyBlit=new AsmFunction(fastKeyBlitCode, 4);
      fastClear=new AsmFunction(fastClearCode, 3);
      fastBlockBlit=new AsmFunction(fastBlockBlitCode, 6);
      fastKeyBlockBlit=new AsmFunction(fastKeyBlockBlitCode, 7);
      backColor=BackColor.ToArgb();
      keyColor=KeyColor.ToArgb();
      if(backgroundImage!=null)
      {
        backgroundBmpData=backgroundImage.LockBits(bufferArea, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
      }
      if(maxFPS!=0)
      {
        // Target frame time in milliseconds; for example, maxFPS 60 gives 1/60*1000 = 16.67.
        averageTime=1.0/maxFPS*1000;
      }
      FPSControl.SetResolution(1);
      FPSControl.Start();
    }

    public void InvalidateBackgroundArea()
    {
      InvalidateBackgroundArea(bufferArea);
    }

    /// <summary>
    /// Only the part inside the buffer is kept; empty or fully outside areas are ignored.
    /// </summary>
    public void InvalidateBackgroundArea(Rectangle Area)
    {
      if( (Area.Width<1) || (Area.Height<1) )
      {
        return;
      }
      Rectangle target=Rectangle.Intersect(Area, bufferArea);
      if( (target.Width<1) || (target.Height<1) )
      {
        return;
      }
      backgroundRegion.Union(target);

    }

    /// <summary>
    /// Works through the region's scan rectangles one by one, restores each from the background
    /// bitmap when there is one, and otherwise clears it with backColor.
    /// </summary>
    public void ClearBackground()
    {
      foreach(RectangleF r in backgroundRegion.GetRegionScans(zeroMatrix))
      {
        // Region scans come back as floats and are rounded to whole pixels.
        Rectangle rec=Rectangle.Round(r);
        if(backgroundBmpData==null)
        {
          ClearBits(rec);
        }
        else
        {
          // The background is the same size as the buffer, so the same X and Y serve as both
          // source and destination.
          MoveBackgroundImageBits(backgroundBmpData, bufferBmpData, rec.X, rec.Y, rec.Width, rec.Height);
        }
      }
      backgroundRegion.MakeEmpty();
    }

    /// <summary>
    /// Restores only the given area, clipped to the buffer, but then empties the whole background
    /// region, including any other areas marked in it.
    /// </summary>
    public void ClearBackground(Rectangle Area)
    {
      if( (Area.Width<1) || (Area.Height<1) )
      {
        return;
      }
      Rectangle target=Rectangle.Intersect(Area, bufferArea);
      if( (target.Width<1) || (target.Height<1) )
      {
        return;
      }
      if(backgroundBmpData==null)
      {
        ClearBits(target);
      }
      else
      {
        MoveBackgroundImageBits(backgroundBmpData, bufferBmpData, target.X, target.Y, target.Width, target.Height);
      }
      backgroundRegion.MakeEmpty();
    }

    public void ResetBackgroundInvalidation()
    {
      backgroundRegion.MakeEmpty();
    }

    /// <summary>
    /// Any exception from LockBits or UnlockBits, for example for a source rectangle that does not
    /// fit Source, reaches the caller; BlitImage catches these and returns false instead.
    /// </summary>
    public bool UnsafeBlitImage(Bitmap Source, int srcX, int srcY, int destX, int destY, int Width, int Height)
    {
      if( (bufferBmpData==null) || (Source==null) )
      {
        return false;
      }
      BitmapData Data=Source.LockBits(new Rectangle(srcX, srcY, Width, Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
      // The locked data already starts at (srcX, srcY), so the source offsets are 0 and clipping
      // is done only against the buffer.
      bool result=MoveImageBits(Data, bufferBmpData, 0, 0, destX, destY, Width, Height);
      Source.UnlockBits(Data);
      return result;
    }

    public bool BlitImage(Bitmap Source, int srcX, int srcY, int destX, int destY, int Width, int Height)
    {
      if( (bufferBmpData==null) || (Source==null) )
      {
        return false;
      }
      BitmapData Data=null;
      try
      {
        Data=Source.LockBits(new Rectangle(srcX, srcY, Width, Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
      }
      catch
      {
        return false;
      }
      bool result=MoveImageBits(Data, bufferBmpData, 0, 0, destX, destY, Width, Height);
      try
      {
        Source.UnlockBits(Data);
      }
      catch
      {
        // When this fails, the pixels have already been copied and UpdatedRegion already updated,
        // even though the result is false.
        return false;
      }
      return result;
    }

    public bool UnsafeBlitKeyImage(Bitmap Source, int srcX, int srcY, int destX, int destY, int Width, int Height)
    {
      if( (bufferBmpData==null) || (Source==null) )
      {
        return false;
      }
      BitmapData Data=Source.LockBits(new Rectangle(srcX, srcY, Width, Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
      // Uses the KeyColor property value; the overloads below take the key as a raw ARGB int or as
      // a Color.
      bool result=MoveImageKeyBits(Data, bufferBmpData, 0, 0, destX, destY, Width, Height, keyColor);
      Source.UnlockBits(Data);
      return result;
    }

    public bool UnsafeBlitKeyImage(Bitmap Source, int srcX, int srcY, int destX, int destY, int Width, int Height, int keyColor)
    {
      if( (bufferBmpData==null) || (Source==null) )
      {
        return false;
      }
      BitmapData Data=Source.LockBits(new Rectangle(srcX, srcY, Width, Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
      bool result=MoveImageKeyBits(Data, bufferBmpData, 0, 0, destX, destY, Width, Height, keyColor);
      Source.UnlockBits(Data);
      return result;
    }

    public bool UnsafeBlitKeyImage(Bitmap Source, int srcX, int srcY, int destX, int destY, int Width, int Height, Color keyColor)
    {
      if( (bufferBmpData==null) || (Source==null) )
      {
        return false;
      }
      BitmapData Data=Source.LockBits(new Rectangle(srcX, srcY, Width, Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
      bool result=MoveImageKeyBits(Data, bufferBmpData, 0, 0, destX, destY, Width, Height, keyColor.ToArgb());
      Source.UnlockBits(Data);
      return result;
    }

    public bool BlitKeyImage(Bitmap Source, int srcX, int srcY, int destX, int destY, int Width, int Height)
    {
      if( (bufferBmpData==null) || (Source==null) )
      {
        return false;
      }
      BitmapData Data=null;
      try
      {
        Data=Source.LockBits(new Rectangle(srcX, srcY, Width, Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
      }
      catch
      {
        return false;
      }
      bool result=MoveImageKeyBits(Data, bufferBmpData, 0, 0, destX, destY, Width, Height, keyColor);
      try
      {
        Source.UnlockBits(Data);
      }
      catch
      {
        return false;
      }
      return result;
    }

    public bool BlitKeyImage(Bitmap Source, int srcX, int srcY, int destX, int destY, int Width, int Height, int keyColor)
    {
      if( (bufferBmpData==null) || (Source==null) )
      {
        return false;
      }
      BitmapData Data=null;
      try
			{
        Data=Source.LockBits(new Rectangle(srcX, srcY, Width, Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
			}
			catch
			{
				return false;
			}
			bool result=MoveImageKeyBits(Data, bufferBmpData, 0, 0, destX, destY, Width, Height, keyColor);
			try
			{
				Source.UnlockBits(Data);
			}
			catch
			{
				return false;
			}
			return result;
		}

		public bool BlitKeyImage(Bitmap Source, int srcX, int srcY, int destX, int destY, int Width, int Height, Color keyColor)
		{
			if( (bufferBmpData==null) || (Source==null) )
			{
				return false;
			}
			BitmapData Data=null;
			try
			{
				Data=Source.LockBits(new Rectangle(srcX, srcY, Width, Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
			}
			catch
			{
				return false;
			}
			bool result=MoveImageKeyBits(Data, bufferBmpData, 0, 0, destX, destY, Width, Height, keyColor.ToArgb());
			try
			{
				Source.UnlockBits(Data);
			}
			catch
			{
				return false;
			}
			return result;
		}

    /// <summary>
    /// Works row by row: each row's byte width, start address and backColor go to fastClear.
    /// Returns false if the buffer is unlocked or the area misses the buffer.
    /// </summary>
    public bool ClearBits(Rectangle Area)
    {
      if(fastClear==null)
      {
        return false;
      }
      if(bufferBmpData==null)
      {
        return false;
      }
      Rectangle target=Rectangle.Intersect(bufferArea, Area);
      if( (target.Width<1) || (target.Height<1) )
      {
        return false;
      }
      for(int loop=0;loop<target.Height;loop++)
      {
        // Four bytes per pixel. For example, X=10, Y=20, loop 0 and a 2560-byte stride give
        // Scan0+40+51200.
        int dest=((int)bufferBmpData.Scan0)+target.X*4+(target.Y+loop)*bufferBmpData.Stride;
        int width=target.Width*4;
        fastClear.InvokeFunctionThreeParameter(width, dest, backColor);
      }
      updatedRegion.Union(target);
      return true;
    }

    /// <summary>
    /// Copies the same rectangle from bdsrc to bddest, clipped to bddest. Both bitmaps must share
    /// the buffer's size for the addresses to match.
    /// </summary>
    private bool MoveBackgroundImageBits(System.Drawing.Imaging.BitmapData bdsrc, System.Drawing.Imaging.BitmapData bddest, int srcX, int srcY, int width, int height)
    {
      if(fastBlit==null)
      {
        return false;
      }
      if(bufferBmpData==null)
      {
        return false;
      }
      if( (width<1) || (height<1) )
      {
        return false;
      }
      Rectangle destRec=new Rectangle(srcX, srcY, width, height);
      Rectangle bddestRec=new Rectangle(0, 0, bddest.Width, bddest.Height);
      destRec.Intersect(bddestRec);
      if( (destRec.Height<1) || (destRec.Width<1) )
      {
        return false;
      }
      // The arguments are the row width in bytes, the destination stride, the source stride, the
      // row count, and the start addresses in the destination and the source.
      fastBlockBlit.InvokeFunctionSixParameter(destRec.Width*4, bddest.Stride, bdsrc.Stride, destRec.Height, (int)bddest.Scan0+destRec.X*4+destRec.Y*bddest.Stride, (int)bdsrc.Scan0+destRec.X*4+destRec.Y*bdsrc.Stride);
      updatedRegion.Union(destRec);
      return true;
    }

    /// <summary>
    /// Copies a width by height block from (srcX, srcY) in bdsrc to (destX, destY) in bddest
    /// through fastBlockBlit. When the block overhangs either bitmap, it is clipped on both sides
    /// so that the source and destination rectangles stay aligned. Returns false when nothing is
    /// left to copy.
    /// </summary>
    private bool MoveImageBits(System.Drawing.Imaging.BitmapData bdsrc, BitmapData bddest, int srcX, int srcY, int destX, int destY, int width, int height)
    {
      if(fastBlit==null)
      {
        return false;
      }
      if(bufferBmpData==null)
      {
        return false;
      }
      if( (width<1) || (height<1) )
      {
        return false;
      }
      Rectangle clippedRec=new Rectangle(destX, destY, width, height);
      // Fast path: the whole block lies inside both bitmaps, so no clipping is done.
      if( (width+srcX>bdsrc.Width) || (width+destX>bddest.Width) || (height+srcY>bdsrc.Height) || (height+destY>bddest.Height) || (srcX<0) || (srcY<0) || (destX<0) || (destY<0) )
      {
        Rectangle bdsrcRec=new Rectangle(0, 0, bdsrc.Width, bdsrc.Height);
        Rectangle bddestRec=new Rectangle(0, 0, bddest.Width, bddest.Height);
        Rectangle rawRec=new Rectangle(srcX, srcY, width, height);
        // rectangleToMove is the source block clipped to the source; clippedRec is the destination
        // block clipped to the destination.
        Rectangle rectangleToMove=Rectangle.Intersect(rawRec, bdsrcRec);
        clippedRec=Rectangle.Intersect(clippedRec, bddestRec);
        Rectangle rectangleToMoveAux=clippedRec;
        // For a negative destination, the columns cut off the left edge are skipped in the source.
        // Example: srcX 0, destX -10, width 30, on a 640-wide destination give clippedRec X 0 and
        // width 20, and source X 0+(0+10) = 10.
        if(destX<0)
        {
          rectangleToMoveAux.X=rectangleToMove.X+(clippedRec.X-destX);
        }
        else
        {
          rectangleToMoveAux.X=rectangleToMove.X;
        }
        if(destY<0)
        {
          rectangleToMoveAux.Y=rectangleToMove.Y+(clippedRec.Y-destY);
        }
        else
        {
          rectangleToMoveAux.Y=rectangleToMove.Y;
        }
        // Clipping again against rectangleToMove drops any source columns or rows the destination
        // clip did not remove. In the example the result is (10,0,20,20).
        rectangleToMoveAux=Rectangle.Intersect(rectangleToMoveAux, rectangleToMove);
        Rectangle clippedRecAux=rectangleToMoveAux;
        if(destX<0)
        {
          // Maps the source start back to the destination. In the example this gives
          // 0-(10-0)+(0+10) = 0, so source columns 10 to 29 land on destination columns 0 to 19.
          clippedRecAux.X=clippedRec.X-(rectangleToMoveAux.X-rectangleToMove.X)+(clippedRec.X-destX);
        }
        else
        {
          clippedRecAux.X=clippedRec.X-(rectangleToMoveAux.X-rectangleToMove.X);
        }
        if(destY<0)
        {
          clippedRecAux.Y=clippedRec.Y-(rectangleToMoveAux.Y-rectangleToMove.Y)+(clippedRec.Y-destY);
        }
        else
        {
          clippedRecAux.Y=clippedRec.Y-(rectangleToMoveAux.Y-rectangleToMove.Y);
        }
        if( (rectangleToMoveAux.Width<1) || (rectangleToMoveAux.Height<1) || (clippedRecAux.Width<1) || (clippedRecAux.Height<1) )
        {
          return false;
        }
        // The argument order is the same as in the unclipped call below, but the sizes and
        // addresses come from the clipped rectangles.
        fastBlockBlit.InvokeFunctionSixParameter(rectangleToMoveAux.Width*4, bddest.Stride, bdsrc.Stride, rectangleToMoveAux.Height, (int)bddest.Scan0+clippedRecAux.X*4+clippedRecAux.Y*bddest.Stride, (int)bdsrc.Scan0+rectangleToMoveAux.X*4+rectangleToMoveAux.Y*bdsrc.Stride);
        updatedRegion.Union(clippedRecAux);
      }
      else
      {
        fastBlockBlit.InvokeFunctionSixParameter(width*4, bddest.Stride, bdsrc.Stride, height, (int)bddest.Scan0+destX*4+destY*bddest.Stride, (int)bdsrc.Scan0+srcX*4+srcY*bdsrc.Stride);
        updatedRegion.Union(clippedRec);
      }
      return true;
    }
    
    /// <summary>
    /// Redraws only the object's rectangleToClear. The source offset is that rectangle's position
    /// minus the object's position. Returns true without drawing when the object is hidden or the
    /// rectangle is empty, and false when the object's graphics are locked.
    /// </summary>
    public bool BlitImageObject(ImageObject source)
    {
      if(source==null)
      {
        return false;
      }
      if(!source.Visible)
      {
        return true;
      }
      if(source.graphicsLocked)
      {
        return false;
      }
      if( (source.rectangleToClear.Height<1) || (source.rectangleToClear.Width<1) )
      {
        return true;
      }
      bool result=false;
      if(source.useKeyColor)
      {
        result=MoveImageKeyBits(source.internalImageData, bufferBmpData, source.rectangleToClear.X-source.x, source.rectangleToClear.Y-source.Y, source.rectangleToClear.X, source.rectangleToClear.Y, source.rectangleToClear.Width, source.rectangleToClear.Height, source.keyColor);
      }
      else
      {
        result=MoveImageBits(source.internalImageData, bufferBmpData, source.rectangleToClear.X-source.x, source.rectangleToClear.Y-source.Y, source.rectangleToClear.X, source.rectangleToClear.Y, source.rectangleToClear.Width, source.rectangleToClear.Height);
      }
      // Clears the object's pending rectangle after the attempt, whether or not the copy
      // succeeded.
      source.ClearInvalidatedRectangle();
      return result;
    }

    /// <summary>
    /// Each object in the list is drawn as in BlitImageObject, and every object's pending rectangle
    /// is cleared, including hidden ones. Individual copy results are ignored, so the method
    /// returns true unless the list is null or locked.
    /// </summary>
    public bool BlitImageObjectList(ImageObjectList source)
    {
      if(source==null)
      {
        return false;
      }
      if(source.graphicsLocked)
      {
        return false;
      }
      foreach(ImageObject s in source.imageList.Values)
      {
        if( (s.visible) && (s.rectangleToClear.Height>0) && (s.rectangleToClear.Width>0) )
        {
          if(s.useKeyColor)
          {
            MoveImageKeyBits(s.internalImageData, bufferBmpData, s.rectangleToClear.X-s.x, s.rectangleToClear.Y-s.y, s.rectangleToClear.X, s.rectangleToClear.Y, s.rectangleToClear.Width, s.rectangleToClear.Height, s.keyColor);
          }
          else
          {
            MoveImageBits(s.internalImageData, bufferBmpData, s.rectangleToClear.X-s.x, s.rectangleToClear.Y-s.y, s.rectangleToClear.X, s.rectangleToClear.Y, s.rectangleToClear.Width, s.rectangleToClear.Height);
          }
        }
        s.ClearInvalidatedRectangle();
      }
      return true;
    }

    /// <summary>
    /// Same as BlitImageObject, except the source offset is shifted by the sprite's blitX and blitY
    /// within internalImageData.
    /// </summary>
    public bool BlitSpriteObject(SpriteObject source)
    {
      if(source==null)
      {
        return false;
      }
      if(!source.Visible)
      {
        return true;
      }
      if(source.graphicsLocked)
      {
        return false;
      }
      if( (source.rectangleToClear.Height<1) || (source.rectangleToClear.Width<1) )
      {
        return true;
      }
      bool result=false;
      if(source.useKeyColor)
      {
        result=MoveImageKeyBits(source.internalImageData, bufferBmpData, source.rectangleToClear.X-source.x+source.blitX, source.rectangleToClear.Y-source.y+source.blitY, source.rectangleToClear.X, source.rectangleToClear.Y, source.rectangleToClear.Width, source.rectangleToClear.Height, source.keyColor);
      }
      else
      {
        result=MoveImageBits(source.internalImageData, bufferBmpData, source.rectangleToClear.X-source.x+source.blitX, source.rectangleToClear.Y-source.y+source.blitY, source.rectangleToClear.X, source.rectangleToClear.Y, source.rectangleToClear.Width, source.rectangleToClear.Height);
      }
      source.ClearInvalidatedRectangle();
      return result;
    }

    /// <summary>
    /// Same as BlitImageObjectList, applied to sprites with their blitX and blitY offsets; all
    /// pending rectangles are cleared and individual results are ignored.
    /// </summary>
    public bool BlitSpriteObjectList(SpriteObjectList source)
    {
      if(source==null)
      {
        return false;
      }
      if(source.graphicsLocked)
      {
        return false;
      }
      foreach(SpriteObject s in source.spriteList.Values)
      {
        if( (s.visible) && (s.rectangleToClear.Height>0) && (s.rectangleToClear.Width>0) )
        {
          if(s.useKeyColor)
          {
            MoveImageKeyBits(s.internalImageData, bufferBmpData, s.rectangleToClear.X-s.x+s.blitX, s.rectangleToClear.Y-s.y+s.blitY, s.rectangleToClear.X, s.rectangleToClear.Y, s.rectangleToClear.Width, s.rectangleToClear.Height, s.keyColor);
          }
          else
          {
            MoveImageBits(s.internalImageData, bufferBmpData, s.rectangleToClear.X-s.x+s.blitX, s.rectangleToClear.Y-s.y+s.blitY, s.rectangleToClear.X, s.rectangleToClear.Y, s.rectangleToClear.Width, s.rectangleToClear.Height);
          }
        }
        s.ClearInvalidatedRectangle();
      }
      return true;
    }

    /// <summary>
    /// Uses the same clipping as MoveImageBits, but copies through fastKeyBlockBlit, which also
    /// receives the key color as an ARGB int.
    /// </summary>
    private bool MoveImageKeyBits(System.Drawing.Imaging.BitmapData bdsrc, BitmapData bddest, int srcX, int srcY, int destX, int destY, int width, int height, int key)
    {
      if(fastBlit==null)
      {
        return false;
      }
      if(bufferBmpData==null)
      {
        return false;
      }
      if( (width<1) || (height<1) )
      {
        return false;
      }
      Rectangle clippedRec=new Rectangle(destX, destY, width, height);
      if( (width+srcX>bdsrc.Width) || (width+destX>bddest.Width) || (height+srcY>bdsrc.Height) || (height+destY>bddest.Height) || (srcX<0) || (srcY<0) || (destX<0) || (destY<0) )
      {
        Rectangle bdsrcRec=new Rectangle(0, 0, bdsrc.Width, bdsrc.Height);
        Rectangle bddestRec=new Rectangle(0, 0, bddest.Width, bddest.Height);
        Rectangle rawRec=new Rectangle(srcX, srcY, width, height);
        Rectangle rectangleToMove=Rectangle.Intersect(rawRec, bdsrcRec);
        clippedRec=Rectangle.Intersect(clippedRec, bddestRec);
        Rectangle rectangleToMoveAux=clippedRec;
        if(destX<0)
        {
          rectangleToMoveAux.X=rectangleToMove.X+(clippedRec.X-destX);
        }
        else
        {
          rectangleToMoveAux.X=rectangleToMove.X;
        }
        if(destY<0)
        {
          rectangleToMoveAux.Y=rectangleToMove.Y+(clippedRec.Y-destY);
        }
        else
        {
          rectangleToMoveAux.Y=rectangleToMove.Y;
        }
        rectangleToMoveAux=Rectangle.Intersect(rectangleToMoveAux, rectangleToMove);
        Rectangle clippedRecAux=rectangleToMoveAux;
        if(destX<0)
        {
          clippedRecAux.X=clippedRec.X-(rectangleToMoveAux.X-rectangleToMove.X)+(clippedRec.X-destX);
        }
        else
        {
          clippedRecAux.X=clippedRec.X-(rectangleToMoveAux.X-rectangleToMove.X);
        }
        if(destY<0)
        {
          clippedRecAux.Y=clippedRec.Y-(rectangleToMoveAux.Y-rectangleToMove.Y)+(clippedRec.Y-destY);
        }
        else
        {
          clippedRecAux.Y=clippedRec.Y-(rectangleToMoveAux.Y-rectangleToMove.Y);
        }
        if( (rectangleToMoveAux.Width<1) || (rectangleToMoveAux.Height<1) || (clippedRecAux.Width<1) || (clippedRecAux.Height<1) )
        {
          return false;
        }
        if( (rectangleToMoveAux.Width<1) || (rectangleToMoveAux.Height<1) || (clippedRecAux.Width<1) || (clippedRecAux.Height<1) )
        {
          return false;
        }
        // The key is the second argument, ahead of the strides, which differs from the
        // fastBlockBlit call order.
        fastKeyBlockBlit.InvokeFunctionSevenParameter(rectangleToMoveAux.Width*4, key, bddest.Stride, bdsrc.Stride, rectangleToMoveAux.Height, (int)bddest.Scan0+clippedRecAux.X*4+clippedRecAux.Y*bddest.Stride, (int)bdsrc.Scan0+rectangleToMoveAux.X*4+rectangleToMoveAux.Y*bdsrc.Stride);
        updatedRegion.Union(clippedRecAux);
      }
      else
      {
        fastKeyBlockBlit.InvokeFunctionSevenParameter(width*4, key, bddest.Stride, bdsrc.Stride, height, (int)bddest.Scan0+destX*4+destY*bddest.Stride, (int)bdsrc.Scan0+srcX*4+srcY*bdsrc.Stride);
        updatedRegion.Union(clippedRec);
      }
      return true;
    }

    /// <summary>
    /// Sends each rectangle of UpdatedRegion from the buffer to Destination's device context, then
    /// empties the region. With nothing changed, it only waits for the frame time.
    /// </summary>
    public unsafe bool BufferToGraphics(Graphics Destination)
    {
      if( (bufferBmpData==null) || (Destination==null) )
      {
        return false;
      }
      System.Drawing.RectangleF[] rects=updatedRegion.GetRegionScans(zeroMatrix);
      if(rects.Length<1)
      {
        doWait();
        return true;
      }
      // A local copy is used because the address of a field in a class object cannot be taken
      // without pinning it.
      BITMAPINFO newBi=bi;
      IntPtr hdc=Destination.GetHdc();
      for(int loop=0;loop<rects.Length;loop++)
      {
        Rectangle r=Rectangle.Round(rects[loop]);
        // The source y is measured from the image's bottom edge. For a 480-row buffer and a
        // rectangle whose Bottom is 100, it is 380. All rows, from scan 0 to the full height, are
        // passed on each call; usage 0 means RGB colors.
        SetDIBitsToDevice(hdc,        r.X, r.Y, r.Width, r.Height,        r.X, bufferArea.Height-r.Bottom, 0, bufferArea.Height,        bufferBmpData.Scan0,        &newBi,        0);
      }
      // Each GetHdc must be matched by ReleaseHdc before Destination is used again through GDI+.
      Destination.ReleaseHdc();
      updatedRegion.MakeEmpty();
      doWait();
      return true;
    }

    /// <summary>
    /// Copies only ClipRectangle, but still empties the whole UpdatedRegion, so changes outside it
    /// are not sent later.
    /// </summary>
    public unsafe bool BufferToGraphics(Graphics Target, Rectangle ClipRectangle)
    {
      if( (bufferBmpData==null) || (Target==null) )
      {
        return false;
      }
      if( (ClipRectangle.Height<1) || (ClipRectangle.Width<1) )
      {
        doWait();
        return true;
      }
      BITMAPINFO newBi=bi;
      IntPtr hdc=Target.GetHdc();
      SetDIBitsToDevice(hdc,      ClipRectangle.X, ClipRectangle.Y,
                                   ClipRectangle.Width, ClipRectangle.Height,
                                   ClipRectangle.X, bufferArea.Height-ClipRectangle.Bottom,
                                   0, bufferArea.Height,
                                   bufferBmpData.Scan0,
                                   &newBi,
                                   0);
      Target.ReleaseHdc();
      updatedRegion.MakeEmpty();
      doWait();
      return true;
    }

    /// <summary>
    /// Like the Graphics overload, but it draws on the control's window DC from GetDC. It returns
    /// false for a control that is disposed or being disposed, before its Handle is read.
    /// </summary>
    public unsafe bool BufferToControl(Control Target, Rectangle ClipRectangle)
    {
      if( (bufferBmpData==null) || (Target==null) )
      {
        return false;
      }
      if( (ClipRectangle.Height<1) || (ClipRectangle.Width<1) )
      {
        doWait();
        return true;
      }
      if( (Target.Disposing) || (Target.IsDisposed) )
      {
        return false;
      }
      BITMAPINFO newBi=bi;
      IntPtr hdc=GetDC(Target.Handle);
      SetDIBitsToDevice(hdc,      ClipRectangle.X, ClipRectangle.Y,
                                   ClipRectangle.Width, ClipRectangle.Height,
                                   ClipRectangle.X, bufferArea.Height-ClipRectangle.Bottom,
                                   0, bufferArea.Height,
                                   bufferBmpData.Scan0,
                                   &newBi,
                                   0);
      // The DC must be released to the same window it was taken from.
      ReleaseDC(Target.Handle, hdc);
      updatedRegion.MakeEmpty();
      doWait();
      return true;
    }

    /// <summary>
    /// Target milliseconds per frame; 0 when no maximum frame rate was given.
    /// </summary>
    double averageTime;
    /// <summary>
    /// How far the last frame went past the target. It is added to the next measurement so that an
    /// overshoot shortens the following wait.
    /// </summary>
    double skew=0;
    /// <summary>
    /// Measured length of the last frame in milliseconds, with the carried skew taken out.
    /// </summary>
    public double LastLapse=0;
    /// <summary>
    /// Processes pending window messages, then sleeps until the time accumulated from
    /// FPSControl.Lapse readings reaches averageTime. It uses coarse sleeps first and finer ones
    /// near the target. Example: target 16.67 with 10 ms elapsed uses Sleep(2) until at least
    /// 12.67, Sleep(1) until at least 14.67, and Sleep(0) until at least 16.62.
    /// </summary>
    private void doWait()
    {
      // Lets the form handle input and painting between frames, because this thread is otherwise
      // kept busy or asleep.
      Application.DoEvents();
      double lapse=FPSControl.Lapse()+skew;
      // If the frame already took longer than the target, there is no wait and the overshoot
      // becomes the next skew.
      if(averageTime>lapse)
      {
        while(lapse<averageTime-4)
        {
          Sleep(2);
          lapse+=FPSControl.Lapse();
        }
        while(lapse<averageTime-2)
        {
          Sleep(1);
          lapse+=FPSControl.Lapse();
        }
        while(lapse<averageTime-.05)
        {
          Sleep(0);
          lapse+=FPSControl.Lapse();
        }
      }
      LastLapse=lapse-skew;
      // For example, finishing at 16.80 against 16.67 stores a skew of 0.13 for the next frame.
      skew=lapse-averageTime;
    }

    /// <summary>
    /// Clears the carried skew and LastLapse so that earlier frames do not shorten the next wait;
    /// FPSControl itself keeps running.
    /// </summary>
    public void ResetTimer()
    {
      LastLapse=0;
      skew=0;
    }

    public unsafe bool BufferToControl(Control Target)
    {
      if( (bufferBmpData==null) || (Target==null) )
      {
        return false;
      }
      // An empty UpdatedRegion skips the disposed check and the drawing, and only waits.
      System.Drawing.RectangleF[] rects=updatedRegion.GetRegionScans(zeroMatrix);
      if(rects.Length<1)
      {
        doWait();
        return true;
      }
      if( (Target.Disposing) || (Target.IsDisposed) )
      {
        return false;
      }
      BITMAPINFO newBi=bi;
      IntPtr hdc=GetDC(Target.Handle);
      for(int loop=0;loop<rects.Length;loop++)
      {
        Rectangle r=Rectangle.Round(rects[loop]);
        SetDIBitsToDevice(hdc,        r.X, r.Y, r.Width, r.Height,        r.X, bufferArea.Height-r.Bottom, 0, bufferArea.Height,        bufferBmpData.Scan0,        &newBi,        0);
      }
      ReleaseDC(Target.Handle, hdc);
      updatedRegion.MakeEmpty();
      doWait();
      return true;
    }
        
    /// <summary>
    /// Marks an area as changed so the next flush sends it; it is clipped to the buffer, and empty
    /// or outside areas are ignored. This is needed for drawing done through CreateBufferGraphics,
    /// which does not touch UpdatedRegion.
    /// </summary>
    public void AddUpdatedRectangle(System.Drawing.Rectangle rect)
    {
      if( (rect.Height>0) && (rect.Width>0) )
      {
        Rectangle r=Rectangle.Intersect(rect, bufferArea);
        if( (r.Width<1) || (r.Height<1) )
        {
          return;
        }
        updatedRegion.Union(r);
      }
    }
        
    /// <summary>
    /// Unlocks the buffer so GDI+ can draw on it, and returns the same Graphics on repeated calls.
    /// Until DestroyBufferGraphics, bufferBmpData stays null, so every blit and flush returns
    /// false.
    /// </summary>
    public Graphics CreateBufferGraphics()
    {
      if(bufferGraphics!=null)
      {
        return bufferGraphics;
      }
      if(bufferBmpData!=null)
      {
        buffer.UnlockBits(bufferBmpData);
        bufferBmpData=null;
      }
      bufferGraphics=Graphics.FromImage(buffer);
      return bufferGraphics;
    }

    /// <summary>
    /// Returns false if no Graphics is open. Otherwise it disposes the Graphics and locks the
    /// buffer again, which gives the native routines a fresh Scan0.
    /// </summary>
    public bool DestroyBufferGraphics()
    {
      if(bufferGraphics==null)
      {
        return false;
      }
      bufferGraphics.Dispose();
      bufferGraphics=null;
      bufferBmpData= buffer.LockBits(bufferArea, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
      return true;
    }
        
    /// <summary>
    /// Each bitmap is unlocked before it is disposed, and an open buffer Graphics is disposed first.
    /// </summary>
    public void Dispose()
    {
      // The Graphics must go before the buffer is unlocked and disposed, because it draws on that
      // bitmap.
      if(bufferGraphics!=null)
      {
        bufferGraphics.Dispose();
        bufferGraphics=null;
      }
      if(buffer!=null)
      {
        if(bufferBmpData!=null)
        {
          buffer.UnlockBits(bufferBmpData);
          bufferBmpData=null;
        }
        buffer.Dispose();
        buffer=null;
      }
      if(backgroundImage!=null)
      {
        if(backgroundBmpData!=null)
        {
          backgroundImage.UnlockBits(backgroundBmpData);
          backgroundBmpData=null;
        }
        backgroundImage.Dispose();
        backgroundImage=null;
      }
      // The native routines are released only after both bitmaps, so no lock data that they write
      // to is left behind.
      if(fastBlit!=null)
      {
        fastBlit.Dispose();
        fastBlit=null;
      }
      if(fastKeyBlit!=null)
      {
        fastKeyBlit.Dispose();
        fastKeyBlit=null;
      }
      if(fastClear!=null)
      {
        fastClear.Dispose();
        fastClear=null;
      }
      if(fastBlockBlit!=null)
      {
        fastBlockBlit.Dispose();
        fastBlockBlit=null;
      }
      if(fastKeyBlockBlit!=null)
      {
        fastKeyBlockBlit.Dispose();
        fastKeyBlockBlit=null;
      }
      // Stops the frame timer started in the constructor.
      FPSControl.Stop();
    }
    
    
    // Código nativo x86 generado con fasm
    private static byte[] fastKeyBlitCode=    {0x55, 0x8B, 0xEC, 0x8B, 0x4D, 0x10, 0x8B, 0x45, 0x0C, 0x8B, 0x75, 0x08, 0x53, 0x8B, 0x5C, 0x32, 0xFC, 0x3B, 0xD9, 0x74, 0x04, 0x89, 0x5C, 0x02, 0xFC, 0x83, 0xEA, 0x04, 0x83, 0xFA, 0x00, 0x75, 0xEC, 0x5B, 0x8B, 0xE5, 0x5D, 0xC2, 0x0C, 0x00};
    /// <summary>
    /// The constructor wraps each table in an AsmFunction and passes the parameter count used for
    /// it.
    /// </summary>
    private static byte[] fastBlitCode=       {0x55, 0x8B, 0xEC, 0x8B, 0x45, 0x0C, 0x8B, 0x75, 0x08, 0x53, 0x8B, 0x5C, 0x32, 0xFC, 0x89, 0x5C, 0x02, 0xFC, 0x83, 0xEA, 0x04, 0x83, 0xFA, 0x00, 0x75, 0xF0, 0x5B, 0x8B, 0xE5, 0x5D, 0xC2, 0x08, 0x00};
    private static byte[] fastClearCode=      {0x55, 0x8B, 0xEC, 0x8B, 0x45, 0x0C, 0x8B, 0x4D, 0x08, 0x89, 0x4C, 0x02, 0xFC, 0x83, 0xEA, 0x04, 0x83, 0xFA, 0x00, 0x75, 0xF4, 0x8B, 0xE5, 0x5D, 0xC2, 0x08, 0x00};
    private static byte[] fastBlockBlitCode={0x55, 0x8B, 0xEC, 0x53, 0x8B, 0xC2, 0x8B, 0x4D, 0x10, 0x8B, 0x55, 0x0C, 0x8B, 0x75, 0x08, 0x50, 0x8B, 0x5C, 0x30, 0xFC, 0x89, 0x5C, 0x10, 0xFC, 0x83, 0xE8, 0x04, 0x83, 0xF8, 0x00, 0x75, 0xF0, 0x49, 0x83, 0xF9, 0x00, 0x74, 0x0A, 0x03, 0x75, 0x14, 0x03, 0x55, 0x18, 0x58, 0x50, 0xEB, 0xE0, 0x58, 0x5B, 0x8B, 0xE5, 0x5D, 0xC2, 0x14, 0x00};
    private static byte[] fastKeyBlockBlitCode={0x55, 0x8B, 0xEC, 0x53, 0x8B, 0xC2, 0x8B, 0x4D, 0x10, 0x8B, 0x55, 0x0C, 0x8B, 0x75, 0x08, 0x50, 0x8B, 0x5C, 0x30, 0xFC, 0x3B, 0x5D, 0x1C, 0x74, 0x04, 0x89, 0x5C, 0x10, 0xFC, 0x83, 0xE8, 0x04, 0x83, 0xF8, 0x00, 0x75, 0xEB, 0x49, 0x83, 0xF9, 0x00, 0x74, 0x0A, 0x03, 0x75, 0x14, 0x03, 0x55, 0x18, 0x58, 0x50, 0xEB, 0xDB, 0x58, 0x5B, 0x8B, 0xE5, 0x5D, 0xC2, 0x18, 0x00};
  }
}
