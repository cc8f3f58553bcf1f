#region using
using System;
using System.Drawing;

using System.Drawing.Imaging;
#endregion

namespace NorveRo
{
	/// <summary>
	/// Imagen dividida en frames y framesets que permite animaciones.
	/// </summary>
	public class SpriteObject : ImageObject
	{
		#region Campos
		/// <summary>
		/// Coordenada X del origen del sprite.
		/// </summary>
		internal int blitX;
		
		/// <summary>
		/// Coordenada Y del origen del sprite.
		/// </summary>
		internal int blitY;
		
		/// <summary>
		/// Ancho de un Sprite de los utilizados en la imagen.
		/// </summary>
		internal int spriteWidth;
		
		/// <summary>
		/// Alto de un Sprite de los utilizados en la imagen.
		/// </summary>
		internal int spriteHeight;
		
		/// <summary>
		/// Campo que almacena el número de Frames existente.
		/// </summary>
		internal int frameCount;
		
		/// <summary>
		/// Campo que almacena el número de FrameSets existente.
		/// </summary>
		internal int frameSetCount;
		
		/// <summary>
		/// Campo que almacena el número de frame actual.
		/// </summary>
		internal int currentFrame;
		
		/// <summary>
		/// Campo que almacena el número del FrameSet actual.
		/// </summary>
		internal int currentFrameSet;
		#endregion
		
		#region Propiedades
		/// <summary>
		/// Ancho de un Sprite de los utilizados en la imagen.
		/// </summary>
		public int SpriteWidth
		{
			get
			{
				return spriteWidth;
			}
		}
		
		/// <summary>
		/// Alto de un Sprite de los utilizados en la imagen.
		/// </summary>
		public int SpriteHeight
		{
			get
			{
				return spriteHeight;
			}
		}
		
		/// <summary>
		/// Número de frames existentes de los sprites.
		/// </summary>
		public int FrameCount
		{
			get
			{
				return frameCount;
			}
		}
		
		/// <summary>
		/// Número de framsets existente de los sprites.
		/// </summary>
		public int FrameSetCount
		{
			get
			{
				return frameSetCount;
			}
		}
		
		/// <summary>
		/// Área que podría ocupar un sprite (pero no el total de ellos)
		/// </summary>
		public Rectangle SpriteArea
		{
			get
			{
				return new Rectangle(x, y, spriteWidth, spriteHeight);
			}
		}
		
		/// <summary>
		/// Devuelve o define el número de frame que está actualmente asignado al objeto.
		/// </summary>
		public int CurrentFrame
		{
			get
			{
				return currentFrame;
			}
			set
			{
				// An out-of-range value is ignored, but the blit origin is still recomputed from
				// the unchanged frame.
				if((value < frameCount) && (value > -1))
				{
					currentFrame = value;
				}
				updateBlitSpriteArea();
			}
		}
		
		/// <summary>
		/// Devuelve o define el número de frameset que está actualmente asignado al objeto.
		/// </summary>
		public int CurrentFrameSet
		{
			get
			{
				return currentFrameSet;
			}
			set
			{
				if((value < frameSetCount) && (value > -1))
				{
					currentFrameSet = value;
				}
				updateBlitSpriteArea();
			}
		}
		#endregion
		
		#region Constructor
		/// <summary>
		/// Constructor del objeto SpriteObject a partir de una imagen.
		/// </summary>
		/// <param name="Source">Imagen que contiene todos los frames.</param>
		/// <param name="X">Coordenada X del sprite.</param>
		/// <param name="Y">Coordenada Y del sprite.</param>
		/// <param name="FrameCount">Número de frames por frameset.</param>
		/// <param name="FrameSetCount">Número de framesets.</param>
		/// <param name="UseKeyColor">Determina si se usa el color de llave.</param>
		/// <param name="KeyColor">Color utilizado como llave de transparencia.</param>
		public SpriteObject(Bitmap Source, int X, int Y, int FrameCount, int FrameSetCount,
		                    bool UseKeyColor, Color KeyColor) : base(Source, X, Y, UseKeyColor, KeyColor)
		{
			// The sheet must divide exactly into cells. For example, 256x128 with 8 frames and 4
			// framesets gives 32x32 cells, while a width of 250 with 8 frames gives 31.25 and
			// throws.
			float spriteWidthFloat = (float)internalImage.Width / FrameCount;
			float spriteHeightFloat = (float)internalImage.Height / FrameSetCount;
			spriteHeight = (int)spriteHeightFloat;
			spriteWidth = (int)spriteWidthFloat;
			if((spriteWidthFloat != spriteWidth)||(spriteHeightFloat != spriteHeight))
			{
				throw(new Exception("Relación de tamaño/frames/framesets incorrecta"));
			}
			frameCount = FrameCount;
			frameSetCount = FrameSetCount;
		}
		
		/// <summary>
		/// Constructor interno del objeto SpriteObject a partir de datos de imagen.
		/// </summary>
		/// <param name="Source">Datos de la imagen que contiene todos los frames.</param>
		/// <param name="X">Coordenada X del sprite.</param>
		/// <param name="Y">Coordenada Y del sprite.</param>
		/// <param name="FrameCount">Número de frames por frameset.</param>
		/// <param name="FrameSetCount">Número de framesets.</param>
		/// <param name="UseKeyColor">Determina si se usa el color de llave.</param>
		/// <param name="KeyColor">Color utilizado como llave de transparencia.</param>
		internal SpriteObject(BitmapData Source, int X, int Y, int FrameCount, int FrameSetCount,
		                    bool UseKeyColor, Color KeyColor) : base(Source, X, Y, UseKeyColor, KeyColor)
		{
			// These are the same cell-size rules as the Bitmap constructor, applied to the width
			// and height of the locked data.
			float spriteWidthFloat = (float)internalImageData.Width / FrameCount;
			float spriteHeightFloat = (float)internalImageData.Height / FrameSetCount;
			spriteHeight = (int)spriteHeightFloat;
			spriteWidth = (int)spriteWidthFloat;
			if((spriteWidthFloat != spriteWidth)||(spriteHeightFloat != spriteHeight))
			{
				throw(new Exception("Relación de tamaño/frames/framesets incorrecta"));
			}
			frameCount = FrameCount;
			frameSetCount = FrameSetCount;
		}
		#endregion
		
		#region Métodos
		/// <summary>
		/// Mediante este método se marca como invalidada un área determinada de la imagen.
		/// Se puede alcanzar este área mediante la propiedad InvalidatedRectangle.
		/// Nota: Mediante el uso de este procedimiento el área se maniene intacta hasta
		/// que la misma es limpiada de modo automático o de forma manual, así que llame a
		/// ClearInvalidatedRectangle en caso de que haya cambiado la imagen.
		/// En caso de no ser limpiada la misma área la operación para limpia se realizara
		/// una y otra vez en ciclos sucesivos, en cambio si no se borra el área la operación
		/// sólo se ejecutará una vez.
		/// </summary>
		/// <param name="NewRectangle">
		///		Nuevo rectángulo que será utilizado como invalidado (el que será dibujado).
		///		Recuerde que siempre el área será interseccionada con el ídem del objeto para
		///		tener un área repesentativa, si el área a invalidar fuera mayor al
		///		siguiente dibujado el área se recortarpa al tamaño de tamaño final del objeto
		///		(o en parte).
		/// </param>
		public void AddInvalidatedRectangle(Rectangle NewRectangle)
		{
			// The area is clipped to SpriteArea, the size of one cell, rather than to the whole
			// sheet held in Area.
			Rectangle intersection = Rectangle.Intersect(SpriteArea, NewRectangle);
			if((intersection.Width > 0) && (intersection.Height > 0))
			{
				if((rectangleToClear.Width < 1) || (rectangleToClear.Height < 1))
				{
					rectangleToClear = intersection;
				}
				else
				{
					rectangleToClear = Rectangle.Union(rectangleToClear, intersection);
				}
			}
		}

		/// <summary>
		/// Marca como invalidado todo el área utilizada por la imagen.
		/// </summary>
		public void InvalidateFullArea()
		{
			rectangleToClear = SpriteArea;
		}
		
		/// <summary>
		/// Función para recalcular el rectángulo invalidado. Es usado internamente.
		/// </summary>
		protected override void recalculateInvalidated()
		{
			if(rectangleToClear == Rectangle.Empty)
			{
				return;
			}
			// The clip uses one cell, matching the area used for drawing and collisions.
			Rectangle intersection = Rectangle.Intersect(SpriteArea, rectangleToClear);
			if((intersection.Width > 0) && (intersection.Height > 0))
			{
				rectangleToClear = intersection;
			}
			else
			{
				rectangleToClear = Rectangle.Empty;
			}		
		}
		
		/// <summary>
		/// Interno: Actualiza el origen dentro de la imagen del sprite según el
		/// frame y frameset actuales.
		/// </summary>
		protected void updateBlitSpriteArea()
		{
			// For example, frame 3 in frameset 1 with 32x32 cells puts the origin at (96,32) in
			// the sheet.
			blitX = currentFrame * spriteWidth;
			blitY = currentFrameSet * spriteHeight;
		}
		
		/// <summary>
		/// Genera una animación haciendo que el objeto sprite pase a través de todos
		/// objetos de la línea que se encuentra almacenado en la imagen. Nota: Al llegar al
		/// final del frame el grafo se habrá de mover a la siguiente secuencia.
		/// Esta función funciona como un ciclo, de modo que al llegar al último frame/frameset
		/// el contador del frame/frameset reinicia al primer elemento y así sucesivamente. 
		/// </summary>
		public void ForwardLinearAnimation()
		{
			// The counter walks every frame of every frameset in order, and after the last cell it
			// wraps to (0,0).
			currentFrame ++;
			if(currentFrame >= frameCount)
			{
				currentFrame = 0;
				currentFrameSet ++;
				if(currentFrameSet >= frameSetCount)
				{
					currentFrameSet = 0;
				}
			}
			updateBlitSpriteArea();
		}
		
		/// <summary>
		/// Genera una animación haciendo que el objeto sprite pase a través de todos
		/// objetos de la línea que se encuentra almacenado en la iamgen de modo
		/// inverso. Nota: Al llegar al final del frame el grafo se deberá mover a la
		/// siguiente secuencia.
		/// Esta función funciona como un ciclo, de modo que al llegar al primer frame/frameset
		/// el contador del frame/frameset reinicia al último elemento y así sucesivamente. 
		/// </summary>
		public void BackwardLinearAnimation()
		{
			// This runs in reverse, and from (0,0) it wraps to the last frame of the last
			// frameset.
			currentFrame --;
			if(currentFrame < 0)
			{
				currentFrame = frameCount - 1;
				currentFrameSet --;
				if(currentFrameSet < 0)
				{
					currentFrameSet = frameSetCount - 1;
				}
			}
			updateBlitSpriteArea();
		}
		
		/// <summary>
		/// Avanza un frame pasando por todos los framesets, sin reiniciar al llegar al final.
		/// </summary>
		/// <returns>Devuelve "false" si ya se encontraba en el último frame del último frameset.</returns>
		public bool ForwardFullFramesetAnimation()
		{
			currentFrame ++;
			if(currentFrame >= frameCount)
			{
				currentFrame = 0;
				currentFrameSet ++;
				if(currentFrameSet >= frameSetCount)
				{
					// The position goes back to the last cell, which is already the current blit
					// origin, so no update is needed before returning false.
					currentFrameSet --;
					currentFrame = frameCount - 1;
					return false;
				}
			}
			updateBlitSpriteArea();
			return true;
		}
		
		/// <summary>
		/// Retrocede un frame pasando por todos los framesets, sin reiniciar al llegar al inicio.
		/// </summary>
		/// <returns>Devuelve "false" si ya se encontraba en el primer frame del primer frameset.</returns>
		public bool BackwardFullFramesetAnimation()
		{
			currentFrame --;
			if(currentFrame < 0)
			{
				currentFrame = frameCount - 1;
				currentFrameSet --;
				if(currentFrameSet < 0)
				{
					// The position is restored to (0,0) and false is returned. The blit origin
					// already points there.
					currentFrameSet ++;
					currentFrame = 0;
					return false;
				}
			}
			updateBlitSpriteArea();
			return true;
		}
		
		/// <summary>
		/// Avanza un frame dentro del frameset actual.
		/// </summary>
		/// <returns>Devuelve "false" si ya se encontraba en el último frame.</returns>
		public bool ForwardSingleFramesetAnimation()
		{
			currentFrame ++;
			if(currentFrame >= frameCount)
			{
				// The position stays on the last frame of the current frameset. The frameset never
				// changes in this mode.
				currentFrame --;
				return false;
			}
			updateBlitSpriteArea();
			return true;
		}
		
		/// <summary>
		/// Retrocede un frame dentro del frameset actual.
		/// </summary>
		/// <returns>Devuelve "false" si ya se encontraba en el primer frame.</returns>
		public bool BackwardSingleFramesetAnimation()
		{
			currentFrame --;
			if(currentFrame < 0)
			{
				// The position stays on frame 0 and no other frameset is entered.
				currentFrame = 0;
				return false;
			}
			updateBlitSpriteArea();
			return true;
		}
		#endregion
		
	}
}
