using System;
using System.Runtime.InteropServices;

namespace Zalritia.Common.Util
{
	/// <summary>
	/// Small Win32 helpers. The P/Invoke calls work on Windows only.
	/// </summary>
	public static class Win32Util
	{
		[DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool NativeSetForegroundWindow(IntPtr hWnd);

		/// <summary>
		/// Brings the window to the foreground; false when Windows refuses.
		/// </summary>
		public static bool SetForegroundWindow(IntPtr hWnd)
		{
			return NativeSetForegroundWindow(hWnd);
		}

		/// <summary>
		/// The HRESULT carried by the exception, e.g. 0x80070015 (HRESULT_FROM_WIN32(ERROR_NOT_READY))
		/// for an IOException on a drive that is not ready; null when there is no exception or it
		/// carries none.
		/// </summary>
		public static int? GetHResult(Exception e)
		{
			if (e == null || e.HResult == 0)
				return null;
			return e.HResult;
		}
	}
}
