/*
 * Loads a native module chosen by process bitness, resolves its functions by ordinal and by id,
 * and routes its callbacks to one Callback implementation. SysEnter must succeed before ProbeEx or
 * SysExit do anything. It resolves the query function at ordinal 1, uses it to fetch the enter,
 * exit, probe and command functions by id, and then registers the user-info and detection
 * callbacks through commands 200 and 201. If any step fails, the module is unloaded and x3_ is
 * reset to zero, and the other public methods test x3_ first. The Callback sits in a static field,
 * so the most recently constructed instance's callback receives events from all the static
 * callback methods.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using AOT;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Evretro
{
	public class System
	{
        /// <summary>
        /// Handle of the loaded module; zero means not entered, and while it is zero ProbeEx and
        /// SysExit return false.
        /// </summary>
        private IntPtr x3_;
		/// <summary>
		/// Static because the static callback methods have no instance to reach; each constructor
		/// call replaces it for every instance.
		/// </summary>
		private static Evretro.Callback xcb_;
		// Static so the collector never takes a delegate that the module still holds.
		private static readonly OnGetUserInfoWFn userInfoFn_ = OnGetUserInfoW;
		private static readonly OnHackDetectedWFn hackDetectedFn_ = OnHackDetectedW;

		public delegate uint OnGetUserInfoWFn(
			uint    iid,
			IntPtr  buffer,
			uint    size,
			IntPtr  ctx);

		public delegate void OnProbeCompleteFn(
			IntPtr  cbox,
			IntPtr  rpkt,
			IntPtr  buffer,
			uint    size,
			IntPtr  ctx);

		public delegate void OnHackDetectedWFn(
			uint    code,
			uint    wp,
			[MarshalAs(UnmanagedType.LPWStr)]
			string  path,
			IntPtr  ctx);

		/// <summary>
		/// OnGetUserInfoW returns ACCESS_DENIED for any iid other than 1; ZCWAVE_OK is the success
		/// value every resolve and enter step checks for.
		/// </summary>
		public const  uint ZCWAVE_E_USER_INFO_IS_NOT_READY = 0xE0A00001;
		public const  uint ZCWAVE_E_USER_INFO_ACCESS_DENIED = 0xE0A00002;
		public const  uint ZCWAVE_OK                       = 0x00000000;

		[StructLayout(LayoutKind.Sequential)]
		public struct UserInfo
		{
			public OnGetUserInfoWFn fn;
			public IntPtr context;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct HackDetectedInfo
		{
			public OnHackDetectedWFn fn;
			public IntPtr context;
		}

		/// <summary>
		/// Both command delegates wrap the same function pointer (id 26) and differ only in the
		/// struct type passed by reference.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate bool SendCommandVa(
			uint     type,
			ref UserInfo  info);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate bool SendHackDetectedCommandVa(
			uint     type,
			ref HackDetectedInfo  info);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate uint QueryFunctionFn(
			ref IntPtr  fn,
			uint   fid);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate uint SysEnterWFn(
			[MarshalAs(UnmanagedType.LPWStr)]
			string license,
			[MarshalAs(UnmanagedType.LPWStr)]
			string path,
			uint flag);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate uint SysExitFn();

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate uint ProbeExFn(
			[MarshalAs(UnmanagedType.LPArray)]
			byte[]  buffer,
			uint    size,
			OnProbeCompleteFn cb,
			IntPtr context);

		private QueryFunctionFn QueryFunction_;
		private SysEnterWFn     SysEnterW_;
		private SysExitFn       SysExit_;
		private ProbeExFn       ProbeEx_;


		private SendCommandVa SendCommandVa_;
		private SendHackDetectedCommandVa SendHackDetectedCommandVa_;

		[DllImport("kernel32.dll", CharSet = CharSet.Auto)]
		public static extern void OutputDebugString(string message);

		[DllImport("kernel32.dll")]
		private static extern IntPtr LoadLibraryW(
			[MarshalAs(UnmanagedType.LPWStr)]
			string path);

		[DllImport("kernel32.dll")]
		private static extern bool FreeLibrary(IntPtr module);

		[DllImport("kernel32.dll")]
		private static extern IntPtr GetProcAddress(
			IntPtr mod,
			int ordinal);


		[DllImport("ntdll.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr memcpy(IntPtr dest, IntPtr src, uint count);


		[MonoPInvokeCallback(typeof(OnProbeCompleteFn))]
		private static void OnProbeComplete(IntPtr cbox, IntPtr rpkt, IntPtr buffer, uint size, IntPtr ctx)
		{
			// Copies exactly size bytes from the native buffer into a managed array before handing
			// it to the callback.
			byte[] data = new byte[size];
			Marshal.Copy(buffer, data, 0, (int)size);
			xcb_.OnSend(data);
		}
		[MonoPInvokeCallback(typeof(OnGetUserInfoWFn))]
		private static uint OnGetUserInfoW(uint iid, IntPtr buffer, uint size, IntPtr ctx)
		{
			if (iid != 1)
			{
				return ZCWAVE_E_USER_INFO_ACCESS_DENIED;
			}
			
				// Starts as 80 null characters, which the callback may replace through ref.
				string id = new string(new char[80]);
				uint retVal = xcb_.OnGetUserInfo(ref id);
				IntPtr newid = Marshal.StringToCoTaskMemUni(id);
				// Byte count is the UTF-16 length plus terminator, capped at the buffer size: for
				// "abc" that is (3+1)*2 = 8 bytes, or 6 if size is 6; the default 80-character
				// string gives 162.
				uint count = Math.Min(size, (uint)((id.Length + 1) * 2));
				memcpy(buffer, newid, count);
				// The co-task copy exists only for the memcpy and is released right after it.
				Marshal.FreeCoTaskMem(newid);
			return retVal;
		}
		[MonoPInvokeCallback(typeof(OnHackDetectedWFn))]
		private static void OnHackDetectedW(uint code, uint wp, string path, IntPtr ctx)
		{
			xcb_.OnHackDetected(code, wp, path);
		}

		public System(Evretro.Callback xcb)
		{
			x3_ = IntPtr.Zero;
			xcb_ = xcb;
		}

		public bool SysEnter(string license, string dir, uint flags)
		{
			// An 8-byte pointer means a 64-bit process, which loads the x64 module file instead.
			if (IntPtr.Size == 8)
			{
				x3_ = LoadLibraryW(dir + "/x3_x64.xem");
			}
			else
			{
				x3_ = LoadLibraryW(dir + "/x3.xem");
			}

			if (x3_ == IntPtr.Zero)
			{
				return false;
			}

			// The ordinal 1 export is the query function through which every other function is
			// obtained by id.
			IntPtr proc = GetProcAddress(x3_, 1);
			QueryFunction_ = (QueryFunctionFn)Marshal.GetDelegateForFunctionPointer(
				proc, typeof(QueryFunctionFn));

			IntPtr fn = IntPtr.Zero;
			if (QueryFunction_(ref fn, 1) != Evretro.System.ZCWAVE_OK)
			{
				FreeLibrary(x3_);
				x3_ = IntPtr.Zero;
				return false;
			}
			SysEnterW_ = (SysEnterWFn)Marshal.GetDelegateForFunctionPointer(fn, typeof(SysEnterWFn));
			if (SysEnterW_(license, dir, flags) != Evretro.System.ZCWAVE_OK)
			{
				FreeLibrary(x3_);
				x3_ = IntPtr.Zero;
				return false;
			}

			if (QueryFunction_(ref fn, 2) != Evretro.System.ZCWAVE_OK)
			{
				FreeLibrary(x3_);
				x3_ = IntPtr.Zero;
				return false;
			}
			SysExit_ = (SysExitFn)Marshal.GetDelegateForFunctionPointer(fn, typeof(SysExitFn));

			// From this point SysExit_ is resolved, so each failure calls it before unloading the
			// module.
			if (QueryFunction_(ref fn, 6) != Evretro.System.ZCWAVE_OK)
			{
				SysExit_();
				FreeLibrary(x3_);
				x3_ = IntPtr.Zero;
				return false;
			}
			ProbeEx_ = (ProbeExFn)Marshal.GetDelegateForFunctionPointer(fn, typeof(ProbeExFn));

			if (QueryFunction_(ref fn, 26) != Evretro.System.ZCWAVE_OK)
			{
				SysExit_();
				FreeLibrary(x3_);
				x3_ = IntPtr.Zero;
				return false;
			}
			SendCommandVa_ = (SendCommandVa)Marshal.GetDelegateForFunctionPointer(
				fn, typeof(SendCommandVa));
			SendHackDetectedCommandVa_ = (SendHackDetectedCommandVa)Marshal.GetDelegateForFunctionPointer(
				fn, typeof(SendHackDetectedCommandVa));

			// Registration calls the command delegates, so it must come after they are resolved.
			if (!SetUserInfoCallback() || !SetHackDetectedCallback())
			{
				SysExit_();
				FreeLibrary(x3_);
				x3_ = IntPtr.Zero;
				return false;
			}

			return true;
		}

		public bool SysExit()
		{
			if (x3_ == IntPtr.Zero)
			{
				return false;
			}

			// Exit runs before FreeLibrary because the function lives in the module being
			// unloaded.
			SysExit_();
			FreeLibrary(x3_);

			x3_ = IntPtr.Zero;

			return true;
		}

		public bool ProbeEx(byte[] buffer)
		{
			if (x3_ == IntPtr.Zero)
			{
				return false;
			}

			// A zero result from the native probe is reported as false and any other value as
			// true; output is delivered through OnProbeComplete to Callback.OnSend.
			if (ProbeEx_(buffer, (uint)buffer.Length,
								new OnProbeCompleteFn(OnProbeComplete),
								IntPtr.Zero) == 0)
			{
				return false;
			}

			return true;
		}

		public bool SetUserInfoCallback()
		{
			UserInfo info = new UserInfo();
			// Command 200 registers OnGetUserInfoW; context is zero, and none of the callback
			// methods read ctx.
			info.fn = userInfoFn_;
			info.context = IntPtr.Zero;
			if (!SendCommandVa_(200, ref info))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Registers OnHackDetectedW with the module through command 201.
		/// </summary>
		public bool SetHackDetectedCallback()
		{
			HackDetectedInfo info = new HackDetectedInfo();
			info.fn = hackDetectedFn_;
			info.context = IntPtr.Zero;
			return SendHackDetectedCommandVa_(201, ref info);
		}
	}
}
