#region using
using System.Runtime.InteropServices;
using System.ComponentModel;
#endregion

namespace NorveRo
{
	/// <summary>
	/// Timer de alta resolución para medir períodos de tiempo.
	/// </summary>
	public class PerformanceTimer
	{
		#region Campos Privados
		/// <summary>
		/// Iniciador del timer.
		/// </summary>
		private long startTime;
		
		/// <summary>
		/// Marca de tiempo del momento detenido el timer.
		/// </summary>
		private long stopTime;
		
		/// <summary>
		/// Frecuencia a la que pulsa el timer.
		/// </summary>
		private long freq;
		
		/// <summary>
		/// Determina si el timer ya se encuentra en ejecución.
		/// </summary>
		private bool started;
		
		/// <summary>
		/// Resolución de los timers internos de Windows, en milisegundos.
		/// </summary>
		private uint resolution = 10;
		#endregion
		
		#region QueryPerformance
		/// <summary>
		/// Función para obtener el valor actual del timer interno.
		/// </summary>
		/// <param name="lpPerformanceCount">
		///		Variable donde se almacenará el valor de la cuenta actual.
		/// </param>
		/// <returns>
		///		Devuelve "true" si se obtiene la información, o "false"
		///		en caso contrario. 
		/// </returns>
	    [DllImport("Kernel32.dll")]
	    private static extern bool QueryPerformanceCounter(out long lpPerformanceCount);
	
		/// <summary>
		/// Función para obtener la frecuencia de funcionamiento del timer.
		/// </summary>
		/// <param name="lpFrequency">
		///		Variable donde se almacenará el valor de la frecuencia.
		/// </param>
		/// <returns>
		///		Devuelve "true" si se obtiene la información, o "false"
		///		en caso contrario. 
		/// </returns>
	    [DllImport("Kernel32.dll")]
	    private static extern bool QueryPerformanceFrequency(out long lpFrequency);
		
		/// <summary>
		/// Función para establecer la resolución de funcionamiento de los timers
		/// internos de Windows para multimedia.
		/// </summary>
		/// <param name="period">
		///		Período para el cual se establecerá la resolución de pulsación.
		///		El argumento debe ser menor o igual que 16.
		///		Un valor de 10 o 5 dependerá del hardware del PC.
		///		10 es un muy común entre los PCs actuales.
		/// </param>
		/// <returns>
		///		Devuelve un cero si se ejecuta todo correctamente, o un número mayor
		///		que cero si hubo un error.
		/// </returns>
		[DllImport("winmm.dll")]
		internal static extern uint timeBeginPeriod(uint period);
		
		/// <summary>
		/// Función para establecer la revolución de funcionamiento de los timers
		/// internos de Windows para multimedia.
		/// </summary>
		/// <param name="period">
		///		Período que se había utilizado con timeBeginPeriod para establecer
		///		la resolución de los timers.
		///		El valor debe ser el mismo que se utilizó previamente con timeBeginPeriod
		///		para abrir la nueva resolución.
		/// </param>
		/// <returns>
		///		Devuelve un cero si se ejecuta correctamente todo, o un número mayor
		///		a cero en caso de que haya habido un error.
		/// </returns>
		[DllImport("winmm.dll")]
		internal static extern uint timeEndPeriod(uint period);
		#endregion
		
		/// <summary>
		/// Constructor por defecto, valores de pulsación por defecto, 10 milisegundos.
		/// </summary>
		public PerformanceTimer()
		{
			startTime = 0;
			stopTime = 0;
			// Frequency is read once per instance and every tick difference is divided by it, so a
			// failed query throws here instead of leaving freq at zero.
			if(!QueryPerformanceFrequency(out freq))
			{
				throw new Win32Exception();
			}
		}
		
		/// <summary>
		/// Constructor con valores de pulsación a medida.
		/// </summary>
		public PerformanceTimer(uint Resolution)
		{
			// A uint can only be below 1 when it is 0, so this clamp keeps a period of 0 from ever
			// reaching timeBeginPeriod.
			if(Resolution < 1)
			{
				resolution = 1;
			}
			else
			{
				resolution = Resolution;
			}
			startTime = 0;
			stopTime = 0;
			if(!QueryPerformanceFrequency(out freq))
			{
				throw new Win32Exception();
			}
		}
		
		/// <summary>
		/// Arranca el timer.
		/// </summary>
		public bool Start()
		{
			// A second Start while running returns false without calling timeBeginPeriod again, so
			// each begin is matched by exactly one end in Stop.
			if(started)
			{
				return false;
			}
			started = true;
			unsafe
			{
				// The period is raised before the first counter read, so the start mark is taken
				// under the requested resolution.
				timeBeginPeriod(resolution);
				QueryPerformanceCounter(out startTime);
			}
			return true;
		}
		
		/// <summary>
		/// Detiene el timer.
		/// </summary>
		public bool Stop()
		{
			if(!started)
			{
				return false;
			}
			started = false;
			unsafe
			{
				// The stop mark is read before the period is released, and Duration then uses
				// stopTime minus startTime.
				QueryPerformanceCounter(out stopTime);
				timeEndPeriod(resolution);
			}
			return true;
		}
		
		/// <summary>
		/// Permite modificar la resolución de los Timers internos de Windows
		/// </summary>
		/// <param name="NewResolution">
		///		Nuevo valor de resolución que será asignado.
		/// </param>
		public void SetResolution(uint NewResolution)
		{
			if(NewResolution < 1)
			{
				NewResolution = 1;
			}
			// While running, the old period must be ended with the same value it was begun with,
			// so the field changes only between the end and the begin calls.
			if(started)
			{
				timeEndPeriod(resolution);
			}
			resolution = NewResolution;
			if(started)
			{
				timeBeginPeriod(resolution);
			}
		}
		
		/// <summary>
		/// Determina el período de tiempo transcurrido desde que se obtuvo
		/// la última referencia del período (o desde el arranque del
		/// timer).
		/// </summary>
		/// <returns>
		/// Devuelve el período en milisegundos.
		/// </returns>
		public double Lapse()
		{
			double result;
			QueryPerformanceCounter(out stopTime);
			// The result is in milliseconds. For example, freq 10,000,000 ticks per second and a
			// difference of 166,667 ticks gives 166,667 / 10,000 = 16.67 ms.
			result = (stopTime - startTime) / ((double)freq / 1000);
			// The start mark is reset so the next Lapse measures from here. After this, stopTime
			// precedes the new startTime, so Duration no longer reports this lapse.
			QueryPerformanceCounter(out startTime);
			return result;
		}
		
		/// <summary>
		/// Determina la duración del último período.
		/// </summary>
		/// <returns>
		/// Devuelve el período en segundos.
		/// </returns>
		public double Duration
		{
			get
			{
				// The result is in seconds, unlike Lapse. For example, 20,000,000 ticks at
				// 10,000,000 Hz gives 2.0.
				return (double)(stopTime - startTime) / freq;
			}
		}
	}
}
