#region using
using System;
using System.Drawing;
using System.Drawing.Imaging;

using System.Windows.Forms;
#endregion

namespace NorveRo
{
	/// <summary>
	/// Sprite que notifica los clics y movimientos del mouse sobre sus pixeles visibles.
	/// </summary>
	public class ClickableSpriteObject : SpriteObject, IDisposable
	{
		/// <summary>
		/// Campo utilizado para acceder al manejador de clics y toques. 
		/// </summary>
		internal ClickableArea clickArea;
		
		/// <summary>
		/// Campo para acceder al manejador de eventos del control "padre"
		/// </summary>
		internal Control target;
			
		/// <summary>
		/// Evento lanzado cuando el usuario hace clic sobre el sprite.
		/// </summary>
		public event GMouseEvent Click;
		
		public event GMouseEvent MouseMove;
		
		/// <summary>
		/// These setters hide the base members rather than override them. Only writes through a
		/// ClickableSpriteObject reference move the clickable area, and writes through an
		/// ImageObject or SpriteObject reference leave it at the old position.
		/// </summary>
		public new int X
		{
			get
			{
				return base.X;
			}
			set
			{
				base.X = value;
				// ClickableArea keeps a fixed rectangle, so it must be refreshed after each move.
				clickArea.Area = SpriteArea;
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
				clickArea.Area = SpriteArea;
			}
		}

		/// <summary>
		/// Constructor de la clase ClickableSpriteObject.
		/// </summary>
		/// <param name="Source"></param>
		/// <param name="X"></param>
		/// <param name="Y"></param>
		/// <param name="FrameCount"></param>
		/// <param name="FrameSetCount"></param>
		/// <param name="UseKeyColor"></param>
		/// <param name="KeyColor"></param>
		/// <param name="Target"></param>
		public ClickableSpriteObject(Bitmap Source, int X, int Y, int FrameCount, int FrameSetCount,
		                             bool UseKeyColor, Color KeyColor, Control Target) :
			base(Source, X, Y, FrameCount, FrameSetCount, UseKeyColor, KeyColor)
		{
			if(Target == null)
			{
				throw(new Exception("El control de destino no puede ser nulo."));
			}
			target = Target;
			clickArea = new ClickableArea(target, SpriteArea);
			clickArea.Click += new MouseEventHandler(clickArea_Click);
			clickArea.MouseMove += new MouseEventHandler(clickArea_MouseMove);
		}
		
		/// <summary>
		/// MouseMove event processor.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void clickArea_MouseMove(object sender, MouseEventArgs e)
		{
			// The current SpriteArea is checked again here, after ClickableArea has already
			// filtered by its own stored rectangle.
			if(!SpriteArea.Contains(e.X, e.Y))
			{
				return;
			}
			if(MouseMove == null)
			{
				return;
			}
			if(!visible)
			{
				return;
			}
			// Without a key colour, every point inside the cell counts, and the flag passed is
			// false.
			if(!useKeyColor)
			{
				MouseMove(this, e, false);
				return;
			}
			TestPixel(e, MouseMove);
		}
		
		/// <summary>
		/// Testea el pixel para determinar el color del mismo.
		/// </summary>
		/// <param name="e"></param>
		/// <param name="MouseEvent"></param>
		private unsafe void TestPixel(MouseEventArgs e, GMouseEvent MouseEvent)
		{
			// When pixel data is unavailable, the event is still raised, with the flag set to true
			// instead of testing the pixel.
			if((internalImageData == null) || graphicsLocked)
			{
				MouseEvent(this, e, true);
				return;
			}
			// The pointer sits inside the current frame cell. For example, e.X 110, x 100 and
			// blitX 64 give column 74, which is byte 296 of the row.
			int* src = (int*)(internalImageData.Scan0.ToInt32() + ((e.X - x + blitX) * 4) +
			                  ((e.Y - y + blitY) * internalImageData.Stride));
			// A pixel equal to the key colour is treated as transparent and raises nothing.
			if(*src != keyColor)
			{
				MouseEvent(this, e, false);
			}
		}

		/// <summary>
		/// Click event processor.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void clickArea_Click(object sender, MouseEventArgs e)
		{
			if(!SpriteArea.Contains(e.X, e.Y))
			{
				return;
			}
			if(Click == null)
			{
				return;
			}
			if(!visible)
			{
				return;
			}
			if(!useKeyColor)
			{
				Click(this, e, false);
				return;
			}
			TestPixel(e, Click);
		}		
		
		/// <summary>
		/// Destruye el objeto ClickableSpriteObject.
		/// </summary>
		public override void Dispose()
		{
			// This overrides ImageObject.Dispose, so every call, through any reference, detaches
			// the mouse handlers from the target.
			if(clickArea != null)
			{
				clickArea.Dispose();
				clickArea = null;
			}
			// ImageObject.Dispose releases the bitmap and its locked bits.
			base.Dispose();
		}
	}
}
