/*
 * Wraps the Windows calls WPF lacks: darkening a window's title bar, locking its resize edges,
 * flashing it, and showing or minimizing terminal64 windows. The window helpers need the native
 * handle, which does not exist until SourceInitialized, so UseDarkTitleBar and LockEdges defer
 * their work to that event. The terminal helpers walk every terminal64 process, read its main
 * module path (treating unreadable ones as null), match it ignoring case, and skip any that
 * AppPaths.Allows refuses.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using MT5TradeManager.Core;

namespace MT5TradeManager.Services;

/// <summary>
/// The pieces of the Windows API this program needs that .NET does not offer.
/// </summary>
public static class Win32
{
	/// <summary>
	/// Attribute ids passed to DwmSetWindowAttribute. Its result is never checked.
	/// </summary>
	private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
	private const int DWMWA_CAPTION_COLOR = 35;

	/// <summary>
	/// Sets a drawing attribute of a window's frame, used here to darken its title bar.
	/// </summary>
	[DllImport("dwmapi.dll")]
	private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

	/// <summary>Flashes a window's caption and taskbar button.</summary>
	[DllImport("user32.dll")]
	private static extern bool FlashWindowEx(ref FLASHWINFO info);

	/// <summary>Hands a message to Windows' default handling.</summary>
	[DllImport("user32.dll")]
	private static extern nint DefWindowProc(nint h, int msg, nint wp, nint lp);

	/// <summary>Shows, minimizes or restores a window.</summary>
	[DllImport("user32.dll")]
	private static extern bool ShowWindow(nint h, int cmd);

	/// <summary>True while a window is minimized.</summary>
	[DllImport("user32.dll")]
	private static extern bool IsIconic(nint h);

	/// <summary>Brings a window to the front.</summary>
	[DllImport("user32.dll")]
	private static extern bool SetForegroundWindow(nint h);

	public static void DarkTitleBar(Window w)
	{
		// The handle is only valid once the window has its native source, which is why callers
		// attach through SourceInitialized.
		var h = new WindowInteropHelper(w).Handle;
		var on = 1;
		DwmSetWindowAttribute(h, DWMWA_USE_IMMERSIVE_DARK_MODE, ref on, sizeof(int));
		var bar = 0x100C04;
		DwmSetWindowAttribute(h, DWMWA_CAPTION_COLOR, ref bar, sizeof(int));
	}

	/// <summary>
	/// Attached to the window before it draws anything, so the very first frame is already dark.
	/// </summary>
	public static void UseDarkTitleBar(Window w) => w.SourceInitialized += (_, _) => DarkTitleBar(w);

	/// <summary>
	/// Stops the window being resized by its edges: every edge and corner is reported to Windows as plain border.
	/// </summary>
	public static void LockEdges(Window w) =>
		w.SourceInitialized += (_, _) =>
			HwndSource.FromHwnd(new WindowInteropHelper(w).Handle)?
				.AddHook((nint h, int msg, nint wp, nint lp, ref bool handled) =>
				{
					// 0x0084 is the message Windows uses to find out what part of the window the mouse is over.
					if (msg != 0x0084) return nint.Zero;
					// Windows' default answer is kept unless it names an edge or corner, codes 10
					// to 17. Those are turned into plain border so no resize cursor appears, and
					// any other message is left unhandled for WPF.
					var hit = DefWindowProc(h, msg, wp, lp).ToInt32();
					if (hit is < 10 or > 17) return nint.Zero;
					handled = true;
					return 18; // HTBORDER
				});

	/// <summary>
	/// Brings <paramref name="terminalPath"/>'s window to the front and minimizes every other terminal's window.
	/// </summary>
	/// <returns>How many other terminal windows were just minimized, or -1 when it could not be found.</returns>
	public static int ShowOnlyTerminal(string terminalPath)
	{
		var target = IntPtr.Zero;
		var others = new List<IntPtr>();
		foreach (var process in Process.GetProcessesByName("terminal64"))
			using (process)
			{
				var window = process.MainWindowHandle;
				if (window == IntPtr.Zero) continue;
				string? file = null;
				try { file = process.MainModule?.FileName; }
				catch (Exception) { }
				if (file != null && string.Equals(file, terminalPath, StringComparison.OrdinalIgnoreCase))
					target = window;
				else if (AppPaths.Allows(file))
					others.Add(window);
			}
		// The permission check runs after the scan, so a confined copy asked for another terminal
		// returns -1 without minimizing anything. Other windows are collected only when allowed,
		// so this copy never touches terminals it may not use.
		if (target == IntPtr.Zero || !AppPaths.Allows(terminalPath)) return -1;
		var hidden = 0;
		// Windows already minimized are not counted. For example, with three other terminals, one
		// of them already minimized, the result is 2.
		foreach (var window in others)
			if (!IsIconic(window))
			{
				ShowWindow(window, 7); // SW_SHOWMINNOACTIVE - minimizes without activating.
				hidden++;
			}
		// The window is restored only when it is minimized, so a maximized terminal keeps its
		// size.
		if (IsIconic(target)) ShowWindow(target, 9); // SW_RESTORE
		SetForegroundWindow(target);
		return hidden;
	}

	/// <summary>
	/// Minimizes every terminal window this instance may use.
	/// </summary>
	/// <returns>How many terminal windows were just minimized.</returns>
	public static int MinimiseTerminals()
	{
		var count = 0;
		foreach (var process in Process.GetProcessesByName("terminal64"))
			using (process)
			{
				var window = process.MainWindowHandle;
				if (window == IntPtr.Zero || IsIconic(window)) continue;
				// Outside a sandbox Allows is always true, so the module path is read only when it
				// can change the outcome.
				if (AppPaths.IsSandbox)
				{
					string? file = null;
					try { file = process.MainModule?.FileName; }
					catch (Exception) { }
					if (!AppPaths.Allows(file)) continue;
				}
				ShowWindow(window, 7);
				count++;
			}
		return count;
	}

	/// <summary>
	/// Restores the terminal at this path and brings it to the front.
	/// </summary>
	/// <returns>True when the terminal was found and shown.</returns>
	public static bool ShowTerminal(string terminalPath)
	{
		foreach (var process in Process.GetProcessesByName("terminal64"))
			using (process)
			{
				var window = process.MainWindowHandle;
				if (window == IntPtr.Zero) continue;
				string? file = null;
				try { file = process.MainModule?.FileName; }
				catch (Exception) { }
				if (file == null || !string.Equals(file, terminalPath, StringComparison.OrdinalIgnoreCase))
					continue;
				// The first process whose path matches decides the result; if that path is not
				// allowed the search stops with false.
				if (!AppPaths.Allows(file)) return false;
				if (IsIconic(window)) ShowWindow(window, 9); // SW_RESTORE
				SetForegroundWindow(window);
				return true;
			}
		return false;
	}

	/// <summary>
	/// Flashes the taskbar button until this program is next in the front.
	/// </summary>
	public static void Flash(Window w)
	{
		var info = new FLASHWINFO
		{
			hwnd = new WindowInteropHelper(w).Handle,
			dwFlags = 0x0F // All: flash caption and taskbar button, until the window is foreground.
		};
		// Windows reads cbSize to know the structure's size, so it is filled in from the
		// marshalled size after construction. uCount and dwTimeout stay zero.
		info.cbSize = (uint)Marshal.SizeOf(info);
		FlashWindowEx(ref info);
	}

	/// <summary>
	/// The field order and types follow the native FLASHWINFO layout that FlashWindowEx expects.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	private struct FLASHWINFO
	{
		public uint cbSize;
		public nint hwnd;
		public uint dwFlags;
		public uint uCount;
		public uint dwTimeout;
	}
}
