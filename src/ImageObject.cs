#region using
using System;
using System.Drawing;
using System.Drawing.Imaging;
#endregion

namespace NorveRo
{
	/// <summary>
	/// Imagen posicionable que puede ser dibujada y comprobada en colisiones.
	/// </summary>
	public class ImageObject : IDisposable
	{
		#region Campos Protegidos
		/// <summary>
		/// Campo que almacena la imagen interna.
		/// </summary>
		protected Bitmap internalImage;
		#endregion
		
		#region Campos
		/// <summary>
		/// Campo que almacena los datos asociados a la imagen interna.
		/// </summary>
		internal BitmapData internalImageData;
		
		/// <summary>
		/// Campo que almacena el acceso de escritura limitado de la imagen interna.
		/// </summary>
		internal Graphics internalGraphics;
		
		/// <summary>
		/// The key is stored as an ARGB int so it compares directly with a 32bpp pixel word.
		/// </summary>
		internal int keyColor;
		internal int x;
		internal int y;
		internal int width;
		internal int height;
		/// <summary>
		/// fX and fY keep the fractional position. x and y are the truncated values used for
		/// drawing, areas and collisions.
		/// </summary>
		internal float fX;
		internal float fY;
		internal bool arrayMember;
		internal bool useKeyColor;
		#endregion
		
		#region Propiedades
		public Rectangle InvalidatedRectangle
		{
			get
			{
				return rectangleToClear;
			}
		}
		
		public bool GraphicsLocked
		{
			get
			{
				return graphicsLocked;
			}
		}

		/// <summary>
		/// Devuelve el área que ocupa el objeto en pantalla.
		/// </summary>
		public Rectangle Area
		{
			get
			{
				// A new rectangle is built from x, y, width and height on every call, so it always
				// follows the current position.
				return new Rectangle(x, y, width, height);
			}
		}
		
		/// <summary>
		/// Coordenada X de la imagen.
		/// </summary>
		public int X
		{
			get
			{
				return x;
			}
			set
			{
				// The integer setter also overwrites the float copy, which drops any accumulated
				// fraction.
				x = value;
				fX = value;
				recalculateInvalidated();
			}
		}
		
		/// <summary>
		/// Coordenada Y de la imagen.
		/// </summary>
		public int Y
		{
			get
			{
				return y;
			}
			set
			{
				y = value;
				fY = value;
				recalculateInvalidated();
			}
		}
		
		/// <summary>
		/// Coordenada X de la imagen en precisión flotante.
		/// </summary>
		public float FloatX
		{
			get
			{
				return fX;
			}
			set
			{
				fX = value;
				// The cast truncates toward zero, so 3.9 becomes 3 and -0.5 becomes 0. The float
				// setters do not recalculate the invalidated rectangle.
				x = (int)value;
			}
		}
		
		/// <summary>
		/// Coordenada Y de la imagen en precisión flotante
		/// </summary>
		public float FloatY
		{
			get
			{
				return fY;
			}
			set
			{
				fY = value;
				y = (int)value;
			}
		}
		
		/// <summary>
		/// Alto de la imagen expresado en pixeles.
		/// </summary>
		public int Height
		{
			get
			{
				return height;
			}
		}
		
		/// <summary>
		/// Ancho de la imagen expresado en pixeles.
		/// </summary>
		public int Width
		{
			get
			{
				return width;
			}
		}
		
		/// <summary>
		/// Color llave de transparencia utilizada por el motor de representación
		/// para representar el objeto.
		/// </summary>
		public Color KeyColor
		{
			get
			{
				return Color.FromArgb(keyColor);
			}
			set
			{
				keyColor = value.ToArgb();
			}
		}
		
		/// <summary>
		/// Estado de utilización de la llave de color.
		/// </summary>
		public bool UseKeyColor
		{
			get
			{
				return useKeyColor;
			}
			set
			{
				useKeyColor = value;
			}
		}
		
		/// <summary>
		/// Determina si el objeto se dibu visible o invisible. En caso de que el
		/// objeto esté dibujado será limpiado del graphics buffer si es
		/// ocultado. En caso de que sea mostrado el objeto será agregado al
		/// graphics buffer.
		/// 
		/// Por defecto la propiedad es determinada como true en tiempo de
		/// ejecución (sólo por esta sesión). Si se desea guardar una serie de
		/// propiedades en el archivo de proyecto se puede hacer por medio de las
		/// utilidades Save/Load desde el gestor de objetos.
		/// </summary>
		public bool Visible
		{
			get
			{
				return visible;
			}
			set
			{
				visible = value;
			}
		}
		#endregion

		#region Campos Privados
		/// <summary>
		/// Rectángulo utilizado internamente para calcular el área.
		/// </summary>
		protected Rectangle area = Rectangle.Empty;
		
		/// <summary>
		/// Campo que indica que el acceso de escritura/dibujo a internalGraphics
		/// ha sido asignado exclusivamente y por ello el dibujo en la imagen está
		/// anulado temporalmente.
		/// </summary>
		internal bool graphicsLocked = true;
		
		/// <summary>
		/// Campo que contiene la información asociada con el área a ser redibujada,
		/// ya sea por estar alterada realizar una alteración.
		/// </summary>
		internal Rectangle rectangleToClear = Rectangle.Empty;
		
		/// <summary>
		/// Campo que determina si el gestor dibujara o no el objeto. 
		/// </summary>
		internal bool visible = true;
		#endregion
		
		#region Constructores
		/// <summary>
		/// Constructor del objeto ImageObject. El objeto será utilizado con normalidad en las listas.
		/// </summary>
		/// <param name="SourceImage">
		///		Imagen donde saldrán los datos utilizados para generar la imagen interna.
		/// </param>
		/// <param name="X">
		///		Posición en la coordenada X donde se comenzará a dibujar la imagen.
		/// </param>
		/// <param name="Y">
		///		Posición en la coordenada Y donde se comenzará a dibujar la imagen.
		/// </param>
		/// <param name="UseKeyColor">
		///		Determina si será usado o no el color de llave de la imagen. Si el
		///		valor es cero mediante el cuál se transparentará la imagen.
		/// </param>
		/// <param name="KeyColor">
		///		Color que será utilizado como llave a la hora de la transparencia.
		/// </param>
		public ImageObject(Bitmap SourceImage, int X, int Y, bool UseKeyColor, Color KeyColor)
		{
			if(SourceImage == null)
			{
				throw(new Exception("Se debe asignar una imagen de origen"));
			}
			// The source is copied into a new 32bpp ARGB bitmap so every pixel is 4 bytes whatever
			// the source format. The collision and click pixel reads rely on that layout.
			internalImage = new Bitmap(SourceImage.Width, SourceImage.Height, PixelFormat.Format32bppArgb);
			fX = x = X;
			fY = y = Y;
			width = SourceImage.Width;
			height = SourceImage.Height;
			{
				Graphics temp = Graphics.FromImage(internalImage);
				temp.DrawImage(SourceImage, 0, 0, width, height);
				temp.Dispose();
			}
			area = new Rectangle(0, 0, SourceImage.Width, SourceImage.Height);
			// The bits stay locked until CreateGraphics or Dispose, so Scan0 stays valid for pixel
			// reads.
			internalImageData = internalImage.LockBits(area, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
			// The rectangle is at the origin for LockBits and is only then moved to the screen
			// position.
			area.Offset(x, y);
			graphicsLocked = false;
			useKeyColor = UseKeyColor;
			keyColor = KeyColor.ToArgb();
		}
		
		/// <summary>
		/// Constructor interno del ImageObject. Usado por el sistema para generar los objetos.
		/// </summary>
		/// <param name="sourceData">
		///		Datos de la imagen a ser utilizada.
		/// </param>
		/// <param name="X">
		///		Posición en la coordenada X donde se comenzará a dibujar la imagen.
		/// </param>
		/// <param name="Y">
		///		Posición en la coordenada Y donde se comenzará a dibujar la imagen.
		/// </param>
		/// <param name="UseKeyColor">
		///		Determina si será usado o no el color de llave de la imagen. Si el
		///		valor es cero mediante el cuál se transparentará la imagen.
		/// </param>
		/// <param name="KeyColor">
		///		Color que será utilizado como llave a la hora de la transparencia.
		/// </param>
		internal ImageObject(BitmapData sourceData, int X, int Y, bool UseKeyColor, Color KeyColor)
		{
			if(sourceData == null)
			{
				throw(new Exception("Excepción interna E:901"));
			}
			fX = x = X;
			fY = y = Y;
			width = sourceData.Width;
			height = sourceData.Height;
			area = new Rectangle(x, y, sourceData.Width, sourceData.Height);
			// This constructor takes existing pixel data and leaves internalImage null, so
			// CreateGraphics returns null and Dispose does not unlock this data.
			internalImageData = sourceData;
			arrayMember = true;
			graphicsLocked = false;
			useKeyColor = UseKeyColor;
			keyColor = KeyColor.ToArgb();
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
			Rectangle intersection = Rectangle.Intersect(Area, NewRectangle);
			if((intersection.Width > 0) && (intersection.Height > 0))
			{
				// An empty rectangle is replaced outright, because a union with Rectangle.Empty
				// would stretch the result to the origin. For example, (0,0,10,10) joined with
				// (20,0,5,5) gives (0,0,25,10).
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
		/// Mediante esta función se limpia el rectángulo invalidado para que ya no se
		/// repinte automáticamente el área asociada al mismo.
		/// </summary>
		public void ClearInvalidatedRectangle()
		{
			rectangleToClear = Rectangle.Empty;
		}
		
		/// <summary>
		/// Marca como invalidado todo el área utilizada por la imagen.
		/// </summary>
		public void InvalidateFullArea()
		{
			rectangleToClear = Area;
		}
		
		/// <summary>
		/// Función para recalcular el rectángulo invalidado. Es usado internamente.
		/// </summary>
		protected virtual void recalculateInvalidated()
		{
			if(rectangleToClear == Rectangle.Empty)
			{
				return;
			}
			// After a move, the pending area is clipped to the new position, and it is dropped
			// when nothing overlaps.
			Rectangle intersection = Rectangle.Intersect(Area, rectangleToClear);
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
		/// Crea un objeto para dubujo de gráficos en relación con la imagen asociada con el objeto.
		/// </summary>
		/// <returns>
		///		Objeto Graphics donde se podrá dibujar en nuestra imagen.
		/// </returns>
		public Graphics CreateGraphics()
		{
			// Objects flagged as array members share data they do not own, so they are never drawn
			// on, unlocked or disposed here.
			if(arrayMember)
			{
				return null;
			}
			// Repeated calls return the same Graphics without unlocking the bits again.
			if(internalGraphics != null)
			{
				return internalGraphics;
			}
			if((internalImageData == null) || (internalImage == null))
			{
				return null;
			}
			// The bits must be unlocked before Graphics.FromImage can draw. While they are
			// unlocked, internalImageData is null and graphicsLocked tells pixel readers to skip
			// it.
			graphicsLocked = true;
			internalImage.UnlockBits(internalImageData);
			internalImageData = null;
			internalGraphics = Graphics.FromImage(internalImage);
			return internalGraphics;
		}
		
		/// <summary>
		/// Destruye el objeto Graphics creado anteriormente. Nota: No usar luego de 
		/// realizar la destrucción el objeto Graphics destruido. Es decir que cualquier
		/// operación Graphics relacionado con el destruido tendrá resultados inesperados.
		/// </summary>
		/// <returns>
		///		En caso de haberse destruido con éxito el Graphics devolverá el valor 
		///		verdadero, y en caso contrario devolverá falso.
		/// </returns>
		public bool DestroyGraphics()
		{
			if(arrayMember)
			{
				return false;
			}
			if(internalGraphics != null)
			{
				internalGraphics.Dispose();
				internalGraphics = null;
				// The bits are relocked with the same full rectangle and format so Scan0 is valid
				// again for pixel tests.
				internalImageData = internalImage.LockBits(new Rectangle(0, 0, width, height),
				                                           ImageLockMode.ReadOnly,
				                                           PixelFormat.Format32bppArgb);
				graphicsLocked = false;
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// Función para destruir la imagen y liberar los recursos de asociados.
		/// </summary>
		public virtual void Dispose()
		{
			if(arrayMember)
			{
				return;
			}
			if(internalGraphics != null)
			{
				internalGraphics.Dispose();
				internalGraphics = null;
			}
			if(internalImage != null)
			{
				if(internalImageData != null)
				{
					internalImage.UnlockBits(internalImageData);
					internalImageData = null;
				}
				internalImage.Dispose();
				internalImage = null;
			}
			// This stays true after disposal, so pixel reads treat the object as unavailable.
			graphicsLocked = true;
		}
		#endregion
	}
}
