#region using
using System;
using System.Drawing.Imaging;
using System.Drawing;
#endregion

namespace NorveRo
{
	/// <summary>
	/// Detecta colisiones entre objetos ImageObject y SpriteObject.
	/// </summary>
	public class CollissionDetector : IDisposable
	{
		#region ASM code
		/// <summary>
		/// Código ASM en 32-bits para ejecutar la prueba de pixeles únicos.
		/// </summary>
		static byte[] asmTestCollission =
		{
			0x55,0x8B,0xEC,0x8B,0x7D,0x0C,0x8B,0x75,0x08,
			0x8B,0x44,0x3A,0xFC,0x33,0x45,0x14,0x83,0xF8,
			0x00,0x74,0x0C,0x8B,0x4C,0x32,0xFC,0x33,0x4D,
			0x10,0x83,0xF9,0x00,0x75,0x0A,0x83,0xEA,0x04,
			0x83,0xFA,0x00,0x75,0xE0,0x33,0xC0,0x8B,0xE5,
			0x5D,0xC2,0x10,0x00
		};
		
		/// <summary>
		/// Código ASM en 32-bits para ejecutar la prueba de bloque de pixeles
		/// a la vez.
		/// </summary>
		static byte[] asmBlockTestCollission =
		{
			0x55,	0x8B,	0xEC,	0x53,	0x8B,	0xC2,	0x8B,	0x4D,
			0x10,	0x8B,	0x55,	0x0C,	0x8B,	0x75,	0x08,	0x50,
			0x8B,	0x5C,	0x30,	0xFC,	0x33,	0x5D,	0x1C,	0x83,
			0xFB,	0x00,	0x74,	0x19,	0x8B,	0x5C,	0x10,	0xFC,
			0x33,	0x5D,	0x20,	0x83,	0xFB,	0x00,	0x74,	0x0D,
			0x58,	0x5B,	0xB8,	0x01,	0x00,	0x00,	0x00,	0x8B,
			0xE5,	0x5D,	0xC2,	0x1C,	0x00,	0x83,	0xE8,	0x04,
			0x83,	0xF8,	0x00,	0x75,	0xD3,	0x49,	0x83,	0xF9,
			0x00,	0x74,	0x0A,	0x03,	0x75,	0x14,	0x03,	0x55,
			0x18,	0x58,	0x50,	0xEB,	0xC3,	0x58,	0x5B,	0xB8,
			0x00,	0x00,	0x00,	0x00,	0x8B,	0xE5,	0x5D,	0xC2,
			0x1C,	0x00
		};
		#endregion
		
		/// <summary>
		/// Objeto AsmFunction donde estará el código asm utilizado para la
		/// detección de colisiones.
		/// </summary>
		private AsmFunction testFunction;
		
		/// <summary>
		/// Objeto AsmFunction donde estará el código asm utilizado para la 
		/// detección de colisiones entre bloques.
		/// </summary>
		private AsmFunction testBlockFunction;
		
		/// <summary>
		/// Constructor de la clase CollissionDetector
		/// </summary>
		public CollissionDetector()
		{
			// The second argument fixes the delegate signature, and it must equal the number of
			// arguments later passed. doPixelTest only ever calls the eight-argument function.
			testFunction = new AsmFunction(asmTestCollission, 5);
			testBlockFunction = new AsmFunction(asmBlockTestCollission, 8);
		}
		
		/// <summary>
		/// Permite comprobar si dos objetos ImageObject se solapan.
		/// </summary>
		/// <param name="obj1">
		/// 	Primer objeto para comprobar la colisión.
		/// </param>
		/// <param name="obj2">
		/// 	Segundo objeto para comprobar la colisión.
		/// </param>
		/// <returns>
		/// Devuelve "true" si hubo colisión, "false" si no lo hubo.
		/// </returns>
		public bool testCollission(ImageObject obj1, ImageObject obj2)
		{
			if((obj1 == null)|| (obj2 == null))
			{
				return false;
			}
			// Hidden objects never collide, whatever their pixels.
			if(!obj1.visible || !obj2.visible)
			{
				return false;
			}
			// This is a cheap rejection made before any rectangle intersection is built.
			if((obj1.x > obj2.Area.Right) || (obj1.Y > obj2.Area.Bottom))
			{
				return false;
			}
			if(!obj1.Area.IntersectsWith(obj2.Area))
			{
				return false;
			}
			// When neither side uses a key colour, any overlap of the rectangles counts as a
			// collision and no pixels are read.
			if(!obj1.useKeyColor && !obj2.useKeyColor)
			{
				return true;
			}
			// The intersection is converted from screen space into each image's own pixel space.
			// For example, obj1 at (10,10) and obj2 at (15,12), both 20x20, intersect at
			// (15,12,15,18), which gives offsets (5,2) in obj1 and (0,0) in obj2.
			Rectangle intersection = Rectangle.Intersect(obj1.Area, obj2.Area);
			return doPixelTest(obj1.internalImageData, obj2.internalImageData,
			                   intersection.X - obj1.x, intersection.Y - obj1.y,
			                   intersection.X - obj2.x, intersection.Y - obj2.y,
			                   intersection.Width, intersection.Height,
			                   obj1.keyColor, obj2.keyColor);
		}
		
		/// <summary>
		/// Permite comprobar si un objeto SpriteObject se solapa con un objeto
		/// ImageObject.
		/// </summary>
		/// <param name="obj1">
		/// 	Primer objeto para comprobar la colisión.
		/// </param>
		/// <param name="obj2">
		/// 	Segundo objeto para comprobar la colisión.
		/// </param>
		/// <returns>
		/// Devuelve "true" si hubo colisión, "false" si no lo hubo.
		/// </returns>
		public bool testCollission(SpriteObject obj1, ImageObject obj2)
		{
			if((obj1 == null)|| (obj2 == null))
			{
				return false;
			}
			if(!obj1.visible || !obj2.visible)
			{
				return false;
			}
			if(!obj1.SpriteArea.IntersectsWith(obj2.Area))
			{
				return false;
			}
			if(!obj1.useKeyColor && !obj2.useKeyColor)
			{
				return true;
			}
			Rectangle intersection = Rectangle.Intersect(obj1.SpriteArea, obj2.Area);
			// For a sprite, blitX and blitY are added so the test reads the current frame cell of
			// the sheet. With 32-pixel frames, frame 2 adds 64 to the X offset.
			return doPixelTest(obj1.internalImageData, obj2.internalImageData,
			                   intersection.X - obj1.x + obj1.blitX, intersection.Y - obj1.Y + obj1.blitY,
			                   intersection.X - obj2.x, intersection.Y - obj2.y,
			                   intersection.Width, intersection.Height,
			                   obj1.keyColor, obj2.keyColor);
		}
		
		/// <summary>
		/// Permite comprobar si un objeto ImageObject se solapa con un objeto
		/// SpriteObject.
		/// </summary>
		/// <param name="obj1">
		/// 	Primer objeto para comprobar la colisión.
		/// </param>
		/// <param name="obj2">
		/// 	Segundo objeto para comprobar la colisión.
		/// </param>
		/// <returns>
		/// Devuelve "true" si hubo colisión, "false" si no lo hubo.
		/// </returns>
		public bool testCollission(ImageObject obj1, SpriteObject obj2)
		{
			if((obj1 == null)|| (obj2 == null))
			{
				return false;
			}
			if(!obj1.visible || !obj2.visible)
			{
				return false;
			}
			if(!obj2.SpriteArea.IntersectsWith(obj1.Area))
			{
				return false;
			}
			if(!obj1.useKeyColor && !obj2.useKeyColor)
			{
				return true;
			}
			if(obj1.x > (obj2.x + obj2.spriteWidth) || obj1.y > (obj2.y + obj2.spriteHeight))
			{
				return false;
			}
			Rectangle intersection = Rectangle.Intersect(obj1.Area, obj2.SpriteArea);
			return doPixelTest(obj1.internalImageData, obj2.internalImageData,
			                   intersection.X - obj1.x, intersection.Y - obj1.Y,
			                   intersection.X - obj2.x + obj2.blitX, intersection.Y - obj2.y + obj2.blitY,
			                   intersection.Width, intersection.Height,
			                   obj1.keyColor, obj2.keyColor);
		}

		/// <summary>
		/// Permite comprobar si dos objetos SpriteObject se solapan.
		/// </summary>
		/// <param name="obj1">
		/// 	Primer objeto para comprobar la colisión.
		/// </param>
		/// <param name="obj2">
		/// 	Segundo objeto para comprobar la colisión.
		/// </param>
		/// <returns>
		/// Devuelve "true" si hubo colisión, "false" si no lo hubo.
		/// </returns>
		public bool testCollission(SpriteObject obj1, SpriteObject obj2)
		{
			if((obj1 == null)|| (obj2 == null))
			{
				return false;
			}
			if(!obj1.visible || !obj2.visible)
			{
				return false;
			}
			if(!obj1.SpriteArea.IntersectsWith(obj2.SpriteArea))
			{
				return false;
			}
			if(!obj1.useKeyColor && !obj2.useKeyColor)
			{
				return true;
			}
			Rectangle intersection = Rectangle.Intersect(obj1.SpriteArea, obj2.SpriteArea);
			return doPixelTest(obj1.internalImageData, obj2.internalImageData,
			                   intersection.X - obj1.x + obj1.blitX, intersection.Y - obj1.Y + obj1.blitY,
			                   intersection.X - obj2.x + obj2.blitX, intersection.Y - obj2.y + obj2.blitY,
			                   intersection.Width, intersection.Height,
			                   obj1.keyColor, obj2.keyColor);
		}
		
		/// <summary>
		/// Función que verifica si el pixel está solapado en los datos asociados a la
		/// imagen.
		/// </summary>
		/// <param name="src">
		/// 	Datos de la imagen (BitmapData) del objeto origen. Este BitmapData
		/// 	puede ser obtenido cuando se llama al método Bitmap.LockBits.
		/// </param>
		/// <param name="dst">
		/// 	Datos de la imagen (BitmapData) del objeto destino. Este BitmapData
		/// 	puede ser obtenido cuando se llama al método Bitmap.LockBits.
		/// </param>
		/// <param name="srcX">
		/// 	Coordenada X del origen que será verificada con el destino.
		/// </param>
		/// <param name="srcY">
		/// 	Coordenada Y del origen que será verificada con el destino.
		/// </param>
		/// <param name="dstX">
		/// 	Coordenada X del destino que será verificada con el origen.
		/// </param>
		/// <param name="dstY">
		/// 	Coordenada Y del destino que será verificada con el origen.
		/// </param>
		/// <param name="width">
		/// 	Ancho del sector que debe ser comprobado en ambos objetos.
		/// </param>
		/// <param name="height">
		/// 	Alto del sector que debe ser comprobado en ambos objetos.
		/// </param>
		/// <param name="key1">
		/// 	Color RGB que será utilizado como clave de transparencia del objeto
		/// 	origen.
		/// </param>
		/// <param name="key2">
		/// 	Color RGB que será utilizado como llave de transparencia del objeto destino.
		/// </param>
		/// <returns>
		/// Devuelve "true" si se encontraron pixeles solapados que no tienen el color
		/// de llave, y "false" en caso contrario.
		/// </returns>
		public bool doPixelTest(BitmapData src, BitmapData dst, int srcX, int srcY,
		                           int dstX, int dstY, int width, int height, int key1, int key2)
		{
			// After Dispose this field is null, and the method then returns false.
			if(testFunction == null)
			{
				return false;
			}
			// Pixels are 4 bytes (32bpp ARGB), so a row spans width*4 bytes and a pixel sits at
			// Scan0 + x*4 + y*Stride. For example, srcX 5, srcY 2 and Stride 80 give Scan0 + 20 +
			// 160. IntPtr.ToInt32 throws OverflowException when an address does not fit in 32
			// bits.
			return (testBlockFunction.InvokeFunctionEightParameter(width * 4, key1, key2, src.Stride, dst.Stride, height,
			                                                       src.Scan0.ToInt32() + (srcX * 4) + (srcY * src.Stride),
			                                                       dst.Scan0.ToInt32() + (dstX * 4) + (dstY * dst.Stride)) != 0);
		}

		/// <summary>
		/// Función que libera los recursos utilizados cuando se destruye el objeto.
		/// </summary>
		public void Dispose()
		{
			testFunction.Dispose();
			testFunction = null;
			testBlockFunction.Dispose();
			testBlockFunction = null;
		}
	}
}
