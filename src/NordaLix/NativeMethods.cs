/*
 * Declares Win32 entry points in winmm, kernel32, ole32 and user32: playing a sound, reading the
 * native thread id, setting process-wide COM security and showing a Unicode message box. It also
 * declares the flag and level enums that these calls take as arguments. The declarations hold no
 * state and do not depend on each other.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace NordaLix
{
	static class NativeMethods
	{
		/// <summary>
		/// With SetLastError set, the Win32 error code behind a false return can be read with
		/// Marshal.GetLastWin32Error.
		/// </summary>
		[DllImport("winmm.dll", SetLastError = true, CharSet = CharSet.Unicode, ThrowOnUnmappableChar = true)]
		public static extern bool PlaySound(string szSound, IntPtr hMod, PlaySoundFlags flags);

		/// <summary>
		/// Members are bit flags and combine with the OR operator, for example SND_FILENAME |
		/// SND_ASYNC.
		/// </summary>
		[Flags]
		public enum PlaySoundFlags : int
		{
			SND_SYNC = 0x0000,
			SND_ASYNC = 0x0001,
			SND_NODEFAULT = 0x0002,
			SND_MEMORY = 0x0004,
			SND_LOOP = 0x0008,
			SND_NOSTOP = 0x0010,
			SND_NOWAIT = 0x00002000,
			SND_ALIAS = 0x00010000,
			SND_ALIAS_ID = unchecked((int)0x00110000), // 0x00110000
			SND_FILENAME = 0x00020000,
			SND_RESOURCE = 0x00040004,
			SND_PURGE = 0x0040,
			SND_APPLICATION = 0x0080,
			SND_SENTRY = 0x00080000,
			SND_RING = 0x00100000,
			SND_SYSTEM = 0x00200000,
		}

		[DllImport("kernel32.dll")]
		public static extern uint GetCurrentThreadId();

		/// <summary>
		/// The result is an HRESULT, so negative values mean failure, and COM accepts this call
		/// only once per process.
		/// </summary>
		[DllImport("ole32.dll")]
		public static extern int CoInitializeSecurity(IntPtr pVoid, int cAuthSvc, IntPtr asAuthSvc, IntPtr pReserved1, RpcAuthnLevel level, RpcImpLevel impers, IntPtr pAuthList, EoAuthnCap dwCapabilities, IntPtr pReserved3);

		public enum RpcAuthnLevel
		{
			Default = 0,
			None = 1,
			Connect = 2,
			Call = 3,
			Pkt = 4,
			PktIntegrity = 5,
			PktPrivacy = 6
		}

		public enum RpcImpLevel
		{
			Default = 0,
			Anonymous = 1,
			Identify = 2,
			Impersonate = 3,
			Delegate = 4
		}

		public enum EoAuthnCap
		{
			None = 0x00,
			MutualAuth = 0x01,
			StaticCloaking = 0x20,
			DynamicCloaking = 0x40,
			AnyAuthority = 0x80,
			MakeFullSIC = 0x100,
			Default = 0x800,
			SecureRefs = 0x02,
			AccessControl = 0x04,
			AppID = 0x08,
			Dynamic = 0x10,
			RequireFullSIC = 0x200,
			AutoImpersonate = 0x400,
			NoCustomMarshal = 0x2000,
			DisableAAA = 0x1000
		}

		/// <summary>
		/// The type argument takes the MB_ style and button flags, and the return value is the id
		/// of the button pressed.
		/// </summary>
		[DllImport("user32.dll", CharSet=CharSet.Unicode)]
		public static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);
	}
}
