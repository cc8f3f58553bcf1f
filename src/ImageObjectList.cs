using System;
using System.Collections.Generic;

using System.Drawing;
using System.Drawing.Imaging;

namespace NorveRo
{
    /// <summary>
    /// Holds a 32-bit ARGB copy of the source picture that stays locked read-only between drawing
    /// sessions, so items built by AddItem read from the locked pixel data.
    /// </summary>
    public class ImageObjectList : IDisposable
    {
        // Variables internas.
        protected Bitmap internalImage = null;
        internal BitmapData internalImageData = null;
        internal Graphics internalGraphics = null;

        /// <summary>
        /// Keys are case-sensitive and unique; adding an existing key throws, while the indexer
        /// setter replaces the existing entry.
        /// </summary>
        internal Dictionary<string, ImageObject> imageList = new Dictionary<string, ImageObject>();
        /// <summary>
        /// True from construction until the first lock succeeds, and again while a Graphics object
        /// is open on the image.
        /// </summary>
        internal bool graphicsLocked = true;

        internal Rectangle internalArea = Rectangle.Empty;

        // Propiedades públicas.
        public Rectangle BaseArea
        {
            get { return internalArea; }
        }

        public ImageObject this[string Key]
        {
            get { return imageList[Key]; }
            set { imageList[Key] = value; }
        }
        
        public int ItemCount
        {
            get { return imageList.Count; }
        }

        // Constructor.
        public ImageObjectList(Bitmap SourceImage)
        {
            // Por alguna extraña razón, no tenemos un objeto bitmap listo para
            // manejar como nosotros queremos; o sea, bloquear sus bits, poder
            // dibujar en él, etc. Entonces hay que crear un nuevo bitmap de 32
            // bits, con transparencia, y dibujar la imagen de origen sobre él,
            // para que se adapte a lo que queremos.
            if (SourceImage == null) throw new Exception("La imagen de origen no puede ser nula");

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

            // Afirmar que no se ha bloqueado la imagen para dibujarle encima.
            graphicsLocked = false;
        }
        // Métodos:
        public void AddItem(int X, int Y, bool UseKeyColor, Color KeyColor, string ItemKey)
        {
            // Only a disposed list reaches this; after a CreateGraphics call without
            // DestroyGraphics the image is still set but its pixel data is null.
            if (internalImage == null) throw new Exception("Lista de objetos no inicializada.");

            ImageObject newItem;

            // Crear el nuevo objeto con la métrica que recibimos.
            newItem = new ImageObject(internalImageData, X, Y, UseKeyColor, KeyColor);

            // Agregarlo a la lista de objetos.
            imageList.Add(ItemKey, newItem);
        }
        /// <summary>
        /// Removing a key that is not present does nothing and throws nothing.
        /// </summary>
        public void RemoveItem(string ItemKey)
        {
            // Removemos el objeto pedido de la lista.
            imageList.Remove(ItemKey);
        }

        /// <summary>
        /// Unlocks the image so it can be drawn on; until DestroyGraphics is called the pixel data
        /// is null, so AddItem passes null to new items.
        /// </summary>
        public Graphics CreateGraphics()
        {
            // A second call hands back the same open Graphics instead of unlocking twice.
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
        /// Returns false when no Graphics is open, leaving the lock state as it is.
        /// </summary>
        public bool DestroyGraphics()
        {
            // Si se pide destruir el objeto y ya existe
            if (internalGraphics != null)
            {
                // Destruir el objeto.
                internalGraphics.Dispose();
                // Cleared before relocking so that the next CreateGraphics builds a fresh Graphics
                // object.
                internalGraphics = null;

                // Volver a bloquear los bits de la imagen.
                internalImageData = internalImage.LockBits(
                    internalArea,
                    ImageLockMode.ReadOnly,
                    PixelFormat.Format32bppArgb);

                graphicsLocked = false;
                return true;
            }
            return false;
        }
        #region IDisposable Members

        /// <summary>
        /// An open Graphics object from CreateGraphics is disposed here, so it does not outlive the
        /// image.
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
