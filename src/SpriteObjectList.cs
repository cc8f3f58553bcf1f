using System;
using System.Collections.Generic;

using System.Drawing;
using System.Drawing.Imaging;

namespace NorveRo
{
    /// <summary>
    /// Like ImageObjectList, but the picture is a grid of FrameCount columns by FrameSetCount rows
    /// of equal frames.
    /// </summary>
    public class SpriteObjectList : IDisposable
    {
        // Variables internas:
        protected Bitmap internalImage = null;
        internal BitmapData internalImageData = null;
        internal Graphics internalGraphics = null;

        internal Dictionary<string, SpriteObject> spriteList = new Dictionary<string, SpriteObject>();
        internal bool graphicsLocked = true;

        internal int listFrameCount = 0;
        internal int listFrameSetCount = 0;

        internal Rectangle internalArea = Rectangle.Empty;

        // Propiedades públicas:
        public Rectangle BaseArea
        {
            // Size of a single frame, e.g. a 128x64 image with 4 frames and 2 sets gives 32x32.
            get { return new Rectangle(0, 0, internalArea.Width / listFrameCount, internalArea.Height / listFrameSetCount); }
        }

        public SpriteObject this[string Key]
        {
            get { return spriteList[Key]; }
            set { spriteList[Key] = value; }
        }

        public int ItemCount
        {
            get { return spriteList.Count; }
        }

        // Métodos:
        public SpriteObjectList(Bitmap SourceImage, int FrameCount, int FrameSetCount)
        {
            // Por alguna extraña razón, no tenemos un objeto bitmap listo para
            // manejar como nosotros queremos; o sea, bloquear sus bits, poder
            // dibujar en él, etc. Entonces hay que crear un nuevo bitmap de 32
            // bits, con transparencia, y dibujar la imagen de origen sobre él,
            // para que se adapte a lo que queremos.
            if (SourceImage == null) throw new Exception("La imagen de origen no puede ser nula");

            // Antes que nada, debemos comprobar que las imágenes tengan un
            // tamaño válido. Si la imagen es de 32x32 pixeles, no podemos
            // tener un sprite de 3x5 cuadros (no da un número entero de
            // pixeles por cuadro).
            float newW = (float)SourceImage.Width / FrameCount;
            // A zero FrameCount or FrameSetCount yields infinity or NaN here instead of throwing,
            // so the check below does not catch it.
            float newH = (float)SourceImage.Height / FrameSetCount;
            // Truncation toward zero; any fractional part left over makes the comparison below
            // fail.
            int iH = (int)newH;
            int iW = (int)newW;

            // E.g. width 100 with 3 frames gives 33.33 against 33 and throws; width 96 gives
            // exactly 32 and passes.
            if (newW != iW || newH != iH) throw new Exception("Relación de tamaño/frames/framesets incorrecta");
            
            // Crear la nueva imagen.
            internalImage = new Bitmap(SourceImage.Width, SourceImage.Height, PixelFormat.Format32bppArgb);
            
            // Obtener su objeto graphics.
            Graphics g = Graphics.FromImage(internalImage);
            
            // Dibujarle encima la imagen que recibimos.
            g.DrawImage(SourceImage, 0, 0, SourceImage.Width, SourceImage.Height);

            // Destruir el objeto gráfico
            g.Dispose();

            // Calcular el área total y colocarla en las estructuras
            internalArea = new Rectangle(0, 0, SourceImage.Width, SourceImage.Height);

            // Bloquear los bits de la imagen.
            internalImageData = internalImage.LockBits(
                internalArea,
                ImageLockMode.ReadOnly,
                PixelFormat.Format32bppArgb);

            // Guardar cantidad de frames y framesets de la lista:
            listFrameCount = FrameCount;
            // These must be nonzero, or BaseArea divides by zero.
            listFrameSetCount = FrameSetCount;
            
            // Afirmar que no se ha bloqueado la imagen para dibujarle encima.
            graphicsLocked = false;
        }
        public void AddItem(int X, int Y, bool UseKeyColor, Color KeyColor, string ItemKey)
        {
            // Only a disposed list reaches this; an open Graphics leaves the pixel data null.
            if (internalImage == null) throw new Exception("Lista de objetos no inicializada.");

            SpriteObject newItem;

            // Crear el nuevo objeto con la métrica que recibimos.
            newItem = new SpriteObject(internalImageData, X, Y, listFrameCount, listFrameSetCount, UseKeyColor, KeyColor);

            // Agregarlo a la lista de objetos.
            spriteList.Add(ItemKey, newItem);
        }
        /// <summary>
        /// Removing a key that is not present does nothing and throws nothing.
        /// </summary>
        public void RemoveItem(string ItemKey)
        {
            // Removemos el objeto pedido de la lista.
            spriteList.Remove(ItemKey);
        }

        /// <summary>
        /// Unlocks the image so it can be drawn on; the pixel data is null until DestroyGraphics
        /// relocks it.
        /// </summary>
        public Graphics CreateGraphics()
        {
            // A second call returns the same open Graphics instead of unlocking twice.
            if (internalGraphics != null) return internalGraphics;
            if (internalImageData == null || internalImage == null) return null;

            // Avisar que la imagen está a punto de ser dibujada.
            graphicsLocked = true;

            // Desbloqueamos la imagen para poder dibujarle encima.
            internalImage.UnlockBits(internalImageData);
            // Cleared so that Dispose does not unlock bits that are already unlocked.
            internalImageData = null;

            // Creamos el objeto.
            internalGraphics = Graphics.FromImage(internalImage);
            return internalGraphics;
        }
        /// <summary>
        /// Returns false when no Graphics is open.
        /// </summary>
        public bool DestroyGraphics()
        {
            // Si se pide destruir el objeto y ya existe
            if (internalGraphics != null)
            {
                // Destruir el objeto.
                internalGraphics.Dispose();
                internalGraphics = null;

                // Volver a bloquear los bits de la imagen.
                internalImageData = internalImage.LockBits(
                    internalArea,
                    ImageLockMode.ReadOnly,
                    PixelFormat.Format32bppArgb);

                // Set only after LockBits succeeds; if it throws, the flag stays true.
                graphicsLocked = false;
                return true;
            }
            return false;
        }
        #region IDisposable Members

        /// <summary>
        /// An open Graphics object from CreateGraphics is disposed with the image.
        /// </summary>
        public void Dispose()
        {
            if (internalGraphics != null)
            {
                internalGraphics.Dispose();
                internalGraphics = null;
            }
            if (internalImage != null)
            {
                // Desbloquear los bits de la imagen
                // (si no lo hacemos, la imagen será inestable como ella sola)
                if (internalImageData != null)
                {
                    // The bits must be unlocked before the bitmap is disposed.
                    internalImage.UnlockBits(internalImageData);
                    internalImageData = null;
                }

                internalImage.Dispose();
                internalImage = null;
            }
        }

        #endregion
    }
}
