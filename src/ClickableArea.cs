#region using
using System;
using System.Drawing;
using System.Windows.Forms;
#endregion

namespace NorveRo
{
	/// <summary>
	/// Comprueba si el usuario hizo clic en un área determinada
	/// </summary>
	internal class ClickableArea : IDisposable
	{
		/// <summary>
		/// Campo privado que contiene la referencia al Control que se monitorea. 
		/// </summary>
		private Control parent;
		
		/// <summary>
		/// Manejador para el eventhandler mouseup para cuando el evento suceda
		/// se pueda realizar un dispose del objeto atado.
		/// </summary>
		private MouseEventHandler upHandler;
		
		/// <summary>
		/// Manejador para el eventhadler mousemove para cuando el evento suceda
		/// se pueda realizar una limpieza del objeto atado.
		/// </summary>
		private MouseEventHandler moveHandler;
		
		/// <summary>
		/// Objeto de almacenaje libre
		/// </summary>
		private object tag;
				
		/// <summary>
		/// Campo del objeto destinado a almacenar información de uso
		/// libre para ser utilizada por operaciones asociadas.
		/// </summary>
		public object Tag
		{
			get
			{
				return tag;
			}
			set
			{
				tag = value;
			}
		}
		
		/// <summary>
		/// Evento que será lanzado cuando el usuario haga clic sobre
		/// el área monitoreada.
		/// </summary>
		public event MouseEventHandler Click;
		
		/// <summary>
		/// Evento que será lanzado cuando el usuario mueva el mouse y este
		/// se encuentre dentro del área monitoreada.
		/// </summary>
		public event MouseEventHandler MouseMove;
		
		/// <summary>
		/// Área que será monitoreada para interpretar los clics.
		/// </summary>
		public Rectangle Area
		{
			get
			{
				return area;
			}
			set
			{
				// Zero or negative sizes are rejected here under the same rule the constructor
				// applies.
				if((value.Width <= 0)|| (value.Height <= 0))
				{
					throw(new Exception("El área debe ser mayor a cero"));
				}
				area = value;
			}
		}
		
		/// <summary>
		/// Campo privado que almacena los valores del área monitoreada.
		/// </summary>
		private Rectangle area = Rectangle.Empty;
		
		/// <summary>
		/// Constructor de la clase ClickableArea.
		/// </summary>
		/// <param name="Parent">
		///		Control que será sean monitoreados.
		/// </param>
		/// <param name="ClickArea">
		///		Área que será monitoreada.
		/// </param>
		public ClickableArea(Control Parent, Rectangle ClickArea)
		{
			if(Parent == null)
			{
				throw(new Exception("El control padre no puede ser nulo."));
			}
			if((ClickArea.Width < 1) || (ClickArea.Height < 1))
			{
				throw(new Exception("El área debe ser mayor a cero"));
			}
			area = ClickArea;
			parent = Parent;
			// The handlers are kept in fields so Dispose can detach the very same delegates. Until
			// then the parent control keeps this object reachable and keeps calling it.
			upHandler = new MouseEventHandler(parent_MouseUp);
			parent.MouseUp += upHandler;
			moveHandler = new MouseEventHandler(parent_MouseMove);
			parent.MouseMove += moveHandler;
		}
		
		/// <summary>
		/// Manejador EventHandler de control asociado a la notificación de evento
		/// cuando el usuario mueve el mouse con el cursor encima del
		/// control monitoreado.
		/// </summary>
		/// <param name="sender">
		///		Objeto que lanzó la notificación de evento.
		/// </param>
		/// <param name="e">
		///		Argumentos de evento asociado con el evento.
		/// </param>
		private void parent_MouseMove(object sender, MouseEventArgs e)
		{
			// Coordinates are in the parent's client space. Rectangle.Contains excludes the right
			// and bottom edges, so a width of 32 at X 0 accepts 0 to 31.
			if(area.Contains(e.X, e.Y))
			{
				if(MouseMove != null)
				{
					MouseMove(this, e);
				}
			}
		}

		/// <summary>
		/// Manejador EventHandler de control asociado a la notificación de evento
		/// cuando el usuario sube un botón del mouse con el cursor encima del
		/// control monitoreado.
		/// </summary>
		/// <param name="sender">
		///		Objeto que lanzó la notificación de evento.
		/// </param>
		/// <param name="e">
		///		Argumentos de evento asociado con el evento.
		/// </param>
		private void parent_MouseUp(object sender, MouseEventArgs e)
		{
			if(area.Contains(e.X, e.Y))
			{
				if(Click != null)
				{
					Click(this, e); 
				}
			}
		}
		
		/// <summary>
		/// Metodo público utilizado por el diseñador de dispose para limpiar
		/// los objetos internos del ClickableArea
		/// </summary>
		public void Dispose()
		{
			// Parent is set to null afterwards, so a second call to Dispose does nothing.
			if(parent == null)
			{
				return;
			}
			parent.MouseUp -= upHandler;
			parent.MouseMove -= moveHandler;
			parent = null;
		}
	}
}
