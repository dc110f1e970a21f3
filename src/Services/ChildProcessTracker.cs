/*
 * Puts processes into one Windows job object, created the first time the class is used and set to
 * end its members when the job's handle closes. Job is never closed here, so the handle lasts as
 * long as this process does.
 */
using System.Runtime.InteropServices;

namespace MT5TradeManager.Services;

/// <summary>
/// Ties every process handed to it to this program's lifetime.
/// Windows closes a job object's handle when the process that holds it goes away, including when it is killed,
/// and this job is set to end every process in it when that happens.
/// </summary>
public static class ChildProcessTracker
{
	/// <summary>The job every tracked process belongs to.</summary>
	private static readonly IntPtr Job = Create();

	private static IntPtr Create()
	{
		// No security attributes and no name are passed, so the job is unnamed and private to this
		// process. None of the native results here are checked.
		var job = CreateJobObject(IntPtr.Zero, null);
		var limits = new EXTENDED { Basic = { LimitFlags = 0x2000 } }; // KILL_ON_JOB_CLOSE.
		var size = Marshal.SizeOf(limits);
		// SetInformationJobObject takes a pointer, so the structure is copied into unmanaged
		// memory. The call reads the buffer only while it runs, so it is freed straight away.
		var pointer = Marshal.AllocHGlobal(size);
		Marshal.StructureToPtr(limits, pointer, false);
		SetInformationJobObject(job, 9 /* ExtendedLimitInformation */, pointer, (uint)size);
		Marshal.FreeHGlobal(pointer);
		return job;
	}

	/// <summary>
	/// Puts a started process under the same job so it ends with this one.
	/// </summary>
	/// <param name="p">The process to track.</param>
	public static void Add(System.Diagnostics.Process p)
	{
		// Errors are swallowed, for example when the process has already exited and Handle throws.
		// A false result from the assignment is also ignored.
		try { AssignProcessToJobObject(Job, p.Handle); }
		catch (Exception) { }
	}

	[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
	private static extern IntPtr CreateJobObject(IntPtr attrs, string? name);

	[DllImport("kernel32.dll")]
	private static extern bool SetInformationJobObject(IntPtr job, int infoClass, IntPtr info, uint length);

	[DllImport("kernel32.dll")]
	private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);

	/// <summary>
	/// Only LimitFlags is ever set. The other fields stay zero and are there to give the structure
	/// the size and offsets the native call expects.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	private struct BASIC
	{
		public long a;
		public long b;
		public uint LimitFlags;
		public nuint c, d;
		public uint e;
		public nuint f;
		public uint g, h;
	}

	[StructLayout(LayoutKind.Sequential)]
	private struct IO
	{
		public ulong a, b, c, d, e, f;
	}

	/// <summary>
	/// Basic must come first and Io second so that the extended structure's layout lines up.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	private struct EXTENDED
	{
		public BASIC Basic;
		public IO Io;
		public nuint p, j, pu, ju;
	}
}
