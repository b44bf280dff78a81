/*
 * Starts the Windows Forms app: it loads the embedded icon and runs a BluetoothWindow built on a
 * shared DesktopUsage. AudioSource holds a device's Id and display name.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Loopback;
using Windows.Devices.Enumeration;

[assembly: System.Reflection.AssemblyVersion("1.1.6.0")]

internal static class Program {
	[STAThread]
	static void Main() {
		Application.EnableVisualStyles();
		// Must run before any window is created, so it comes first.
		Application.SetCompatibleTextRenderingDefault(false);
		using(var usage = new DesktopUsage())
		using(var stream = typeof(Program).Assembly.GetManifestResourceStream("LoopPair.Desktop.ico"))
		using(var appIcon = new Icon(stream))
		using(var window = new BluetoothWindow(usage) { Icon = appIcon }) {
			Application.Run(window);
			// Runs only after the window's message loop ends, and before the using blocks dispose
			// usage.
			usage.OnClosed();
		}
	}
}

internal sealed class AudioSource
{
	internal readonly string Id;
	readonly string name;
	internal string Name {
		// A null or blank device name shows a translated placeholder instead.
		get { return string.IsNullOrWhiteSpace (name) ? Ui.Text ("Unknown Bluetooth device") : name; }
	}
	internal AudioSource(DeviceInformation device)
	{
		Id = device.Id;
		name = device.Name;
	}
	/// <summary>
	/// Lets list controls show the display name.
	/// </summary>
	public override string ToString() { return Name; }
}
