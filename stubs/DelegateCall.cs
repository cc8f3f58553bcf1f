// Stand-in for the .NET Framework's call through a delegate whose _methodPtr AsmFunction sets:
// where System.Delegate has no such field (Mono), AsmFunction binds its delegate here, to the
// bridge of delegate_call.c in front of the copied machine code.
using System;
using System.Runtime.InteropServices;

namespace NorveRo
{
	internal static class DelegateCall
	{
		[DllImport("norvero_stubs")]
		private static extern IntPtr NorveRoDelegateBridge(IntPtr code, int paramNumber);

		internal static Delegate Bind(IntPtr code, int paramNumber, Type delegateType)
		{
			return Marshal.GetDelegateForFunctionPointer(NorveRoDelegateBridge(code, paramNumber), delegateType);
		}
	}
}
