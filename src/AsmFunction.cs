#region using
using System;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Windows.Forms;
#endregion


namespace NorveRo
{
	/// <summary>
	/// Permite invocar código máquina como si fuera un delegado.
	/// </summary>
	internal class AsmFunction : IDisposable
	{
		/// <summary>
		/// The delegate types and the foo methods exist only to give a delegate of the right
		/// signature. Their bodies are replaced by the copied code in the constructor.
		/// </summary>
		private delegate int fooDelegateThreeParam(int Param,int Param2,int Param3);
		
		private System.Delegate functionDelegate;

		[DllImport("kernel32.dll")]
		private static extern bool VirtualProtect(IntPtr lpAddress, UIntPtr dwSize, uint flNewProtect, out uint lpflOldProtect);

		private int fooNull()
		{
			return 0;
		}
		
		private int fooOneParam(int Param)
		{
			return 0;
		}
		
		private int fooTwoParam(int Param, int Param2)
		{
			return 0;
		}
				
		private int fooThreeParam(int Param,int Param2,int Param3)
		{
			return 0;
		}
		
		private int fooFourParam(int Param, int Param2, int Param3, int Param4)
		{
			return 0;
		}

		private int fooFiveParam(int Param, int Param2, int Param3, int Param4, int Param5)
		{
			return 0;
		}

		private int fooSixParam(int Param, int Param2, int Param3, int Param4, int Param5, int Param6)
		{
			return 0;
		}
		
		private int fooSevenParam(int Param, int Param2, int Param3, int Param4, int Param5, int Param6, int Param7)
		{
			return 0;
		}
		
		private int fooEightParam(int Param, int Param2, int Param3, int Param4, int Param5, int Param6, int Param7, int Param8)
		{
			return 0;
		}

		/// <summary>
		/// Memoria donde se copia el código de la función.
		/// </summary>
		private System.IntPtr functionMemory = System.IntPtr.Zero;

		/// <summary>
		/// Constructor del objeto AsmFunction:
		/// </summary>
		/// <param name="ASMCode">
		///		Arreglo de datos que serán copiados y utilizados por el objeto.
		/// </param>
		/// <param name="paramNumber">
		///		Número de parámetros que tendrá la función asociada a 
		///		la función invocada a la hora de ser invocada.
		///		El máximo número de parámetros es ocho (8) y el número mínimo
		///		es cero (0).
		/// </param>
		/// <exception cref="Exception"></exception>
		public AsmFunction(byte[] ASMCode, int paramNumber)
		{
			if(paramNumber > 8 || paramNumber < 0)
			{
				throw(new Exception("No se pueden utilizar funciones con más de cinco "+
					                "parámetros o menos de cero"));
			}
			switch(paramNumber)
			{
				case 0:
					functionDelegate= new fooDelegateNull(fooNull);
					break;
				case 1:
					functionDelegate= new fooDelegateOneParam(fooOneParam);
					break;
				case 2:
					functionDelegate= new fooDelegateTwoParam(fooTwoParam);
					break;
				case 3:
					functionDelegate= new fooDelegateThreeParam(fooThreeParam);
					break;
				case 4:
					functionDelegate= new fooDelegateFourParam(fooFourParam);
					break;
				case 5:
					functionDelegate= new fooDelegateFiveParam(fooFiveParam);
					break;
				case 6:
					functionDelegate= new fooDelegateSixParam(fooSixParam);
					break;
				case 7:
					functionDelegate= new fooDelegateSevenParam(fooSevenParam);
					break;
				case 8:
					functionDelegate= new fooDelegateEightParam(fooEightParam);
					break;
			}
			System.Reflection.FieldInfo methodPtrInfo;
			// This reads the private _methodPtr field of System.Delegate by reflection, so it
			// depends on the internal layout of the .NET Framework delegate.
			methodPtrInfo = typeof(System.Delegate).GetField("_methodPtr",
			BindingFlags.NonPublic|BindingFlags.Instance);		
			// The code bytes are copied to unmanaged memory, marked executable (PAGE_EXECUTE_READWRITE)
			// for data execution prevention, and the delegate's method pointer is set to that block.
			// The memory lives until Dispose.
			functionMemory = Marshal.AllocHGlobal(ASMCode.Length);
			Marshal.Copy(ASMCode, 0, functionMemory, ASMCode.Length);
			uint oldProtect;
			VirtualProtect(functionMemory, (UIntPtr)ASMCode.Length, 0x40, out oldProtect);
			if(methodPtrInfo == null)
			{
				// Without that field (Mono), the stand-in of stubs/ calls the code as the .NET Framework does.
				functionDelegate = DelegateCall.Bind(functionMemory, paramNumber, functionDelegate.GetType());
				return;
			}
			methodPtrInfo.SetValue(functionDelegate,functionMemory);
		}

		/// <summary>
		/// Invocaciones mediante ASM desde C# usando un delegado unmanaged
		/// para funciones con un parámetro.
		/// </summary>
		/// <param name="Param1">
		///		Primer parámetro de función.
		/// </param>
		/// <returns></returns>
		public int InvokeFunctionOneParameter(int Param1)
		{
			// The cast throws InvalidCastException when the constructor was given a different
			// parameter count.
			return ((fooDelegateOneParam)functionDelegate)(Param1);
		}
		
		/// <summary>
		/// Invocaciones mediante ASM desde C# usando un delegado unmanaged
		/// para funciones con dos parámetros.
		/// </summary>
		/// <param name="Param1">
		///		Primer parámetro de función.
		/// </param>
		/// <param name="Param2">
		///		Segundo parámetro de función.
		/// </param>
		/// <returns></returns>
		public int InvokeFunctionTwoParameter(int Param1, int Param2)
		{
			return ((fooDelegateTwoParam)functionDelegate)(Param1, Param2);
		}

		/// <summary>
		/// Invocaciones mediante ASM desde C# usando un delegado unmanaged
		/// para funciones con tres parámetros.
		/// </summary>
		/// <param name="Param1">
		///		Primer parámetro de función.
		/// </param>
		/// <param name="Param2">
		///		Segundo parámetro de función.
		/// </param>
		/// <param name="Param3">
		///		Tercer parámetro de función.
		/// </param>
		/// <returns></returns>
		public	int InvokeFunctionThreeParameter(int Param1, int Param2, int Param3)
		{
			return ((fooDelegateThreeParam)functionDelegate)(Param1, Param2, Param3);
		}
		
		/// <summary>
		///  Invocaciones mediante ASM desde C# usando un delegado unmanaged
		/// para funciones con cuatro parámetros.
		/// </summary>
		/// <param name="Param1">
		///		Primer parámetro de función.
		/// </param>
		/// <param name="Param2">
		///		Segundo parámetro de función.
		/// </param>
		/// <param name="Param3">
		///		Tercer parámetro de función.
		/// </param>
		/// <param name="Param4">
		///		Cuarto parámetro de función.
		/// </param>
		/// <returns></returns>
		public int InvokeFunctionFourParameter(int Param1, int Param2, int Param3, int Param4)
		{
			return ((fooDelegateFourParam)functionDelegate)
						(Param1, Param2, Param3, Param4);
		}
			
		/// <summary>
		/// Invocaciones mediante ASM desde C# usando un delegado unmanaged
		/// para funciones con cinco parámetros.
		/// </summary>
		/// <param name="Param1">
		///		Primer parámetro de función.
		/// </param>
		/// <param name="Param2">
		///		Segundo parámetro de función.
		/// </param>
		/// <param name="Param3">
		///		Tercer parámetro de función.
		/// </param>
		/// <param name="Param4">
		///		Cuarto parámetro de función.
		/// </param>
		/// <param name="Param5">
		///		Quinto parámetro de función.
		/// </param>
		/// <returns></returns>
		public int InvokeFunctionFiveParameter(int Param1, int Param2, int Param3, int Param4, int Param5)
		{
			return ((fooDelegateFiveParam)functionDelegate)
						(Param1, Param2, Param3, Param4, Param5);
		}

		/// <summary>
		/// Invocaciones mediante ASM desde C# usando un delegado unmanaged
		/// para funciones con seis parámetros.
		/// </summary>
		/// <param name="Param1">
		///		Primer parámetro de función.
		/// </param>
		/// <param name="Param2">
		///		Segundo parámetro de función.
		/// </param>
		/// <param name="Param3">
		///		Tercer parámetro de función.
		/// </param>
		/// <param name="Param4">
		///		Cuarto parámetro de función.
		/// </param>
		/// <param name="Param5">
		///		Quinto parámetro de función.
		/// </param>
		/// <param name="Param6">
		///		Sexto parámetro de función.
		/// </param>
		/// <returns></returns>
		public int InvokeFunctionSixParameter(int Param1, int Param2, int Param3, int Param4, int Param5, int Param6)
		{
			return ((fooDelegateSixParam)functionDelegate)
						(Param1, Param2, Param3, Param4, Param5, Param6);
		}
		
		/// <summary>
		/// Invocaciones mediante ASM desde C# usando un delegado unmanaged
		/// para funciones con siete parámetros.
		/// </summary>
		/// <param name="Param1">
		///		Primer parámetro de función.
		/// </param>
		/// <param name="Param2">
		///		Segundo parámetro de función.
		/// </param>
		/// <param name="Param3">
		///		Tercer parámetro de función.
		/// </param>
		/// <param name="Param4">
		///		Cuarto parámetro de función.
		/// </param>
		/// <param name="Param5">
		///		Quinto parámetro de función.
		/// </param>
		/// <param name="Param6">
		///		Sexto parámetro de función.
		/// </param>
		/// <param name="Param7">
		///		Séptimo parámetro de función.
		/// </param>
		/// <returns></returns>
		public int InvokeFunctionSevenParameter(int Param1, int Param2, int Param3, int Param4, int Param5,
		                                       int Param6, int Param7)
		{
			return ((fooDelegateSevenParam)functionDelegate)
						(Param1, Param2, Param3, Param4, Param5, Param6, Param7);
		}
		
		/// <summary>
		/// Invocaciones mediante ASM desde C# usando un delegado unmanaged
		/// para funciones con ocho parámetros.
		/// </summary>
		/// <param name="Param1">
		///		Primer parámetro de función.
		/// </param>
		/// <param name="Param2">
		///		Segundo parámetro de función.
		/// </param>
		/// <param name="Param3">
		///		Tercer parámetro de función.
		/// </param>
		/// <param name="Param4">
		///		Cuarto parámetro de función.
		/// </param>
		/// <param name="Param5">
		///		Quinto parámetro de función.
		/// </param>
		/// <param name="Param6">
		///		Sexto parámetro de función.
		/// </param>
		/// <param name="Param7">
		///		Séptimo parámetro de función.
		/// </param>
		/// <param name="Param8">
		///		Octavo parámetro de función.
		/// </param>
		/// <returns></returns>
		public int InvokeFunctionEightParameter(int Param1, int Param2, int Param3, int Param4, int Param5,
		                                       int Param6, int Param7, int Param8)
		{
			return ((fooDelegateEightParam)functionDelegate)
						(Param1, Param2, Param3, Param4, Param5, Param6, Param7, Param8);
		}
		
		/// <summary>
		/// Permite invocar a la función asociada mediante un array de argumentos.
		/// </summary>
		/// <param name="Params">
		///		Arreglo de parámetros para invocar la función.
		/// </param>
		/// <returns></returns>
		public	int InvokeFunction(int[] Params)
		{
			// DynamicInvoke needs an object array, so the ints are boxed into one. The number of
			// values must match the signature chosen in the constructor.
			object[] result = new object[Params.Length];
			Params.CopyTo(result, 0);
			return (int)functionDelegate.DynamicInvoke(result);
		}
		
		/// <summary>
		/// Libera la memoria utilizada por el código de la función.
		/// </summary>
		public void Dispose()
		{
			if(functionMemory != System.IntPtr.Zero)
			{
				// The delegate is dropped before the memory is freed, and a second Dispose finds
				// the pointer zero and does nothing.
				functionDelegate = null;
				Marshal.FreeHGlobal(functionMemory);
				functionMemory = System.IntPtr.Zero;
			}
		}

		private delegate int fooDelegateEightParam(int Param, int Param2, int Param3, int Param4,
		                                          int Param5, int Param6, int Param7, int Param8);

		private delegate int fooDelegateFiveParam(int Param, int Param2, int Param3, int Param4, int Param5);

		private delegate int fooDelegateFourParam(int Param, int Param2, int Param3, int Param4);

		private delegate int fooDelegateNull();

		private delegate int fooDelegateOneParam(int Param);

		private delegate int fooDelegateSevenParam(int Param, int Param2, int Param3, int Param4,
			                                      int Param5, int Param6, int Param7);

		private delegate int fooDelegateSixParam(int Param, int Param2, int Param3, int Param4,
		                                         int Param5, int Param6);

		private delegate int fooDelegateTwoParam(int Param, int Param2);
	}
}
