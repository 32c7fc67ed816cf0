/*
 * Runs the library once with no real device: it creates the library, prints every one of its six
 * events, then plays two devices and a connect through the plugin's direct callback. Callback must
 * be read after Create, whose Initialize registers it. Direct callbacks only queue events, so each
 * step ends with an Update message that drains the queue and prints. EnableBluetooth's answer
 * prints at once because it arrives as a Unity message.
 */
using System;
using System.Linq;
using com.galdevel.calmblue;
using UnityEngine;

namespace CalmBlue.Example
{
	// Does the engine's part: starts the library, runs a frame after each step and prints what
	// reaches the game. The devices are played through the plugin stand-in's direct callback.
	internal static class Program
	{
		private static void Main()
		{
			CalmBlueLib calmBlue = CalmBlueLib.Create();
			calmBlue.BluetoothResponse += enabled => Console.WriteLine( "Bluetooth enabled: " + enabled );
			calmBlue.DeviceUpdated += device => Console.WriteLine( $"{device.Address}: type {(int)device.Type}, battery {device.Battery}, {device.Distance} m, connected {device.Connected}, connecting {device.Connecting}" );
			calmBlue.DeviceRemoved += device => Console.WriteLine( device.Address + " removed" );
			calmBlue.DeviceDataReceived += ( device, type, sequence, data ) => Console.WriteLine( $"{device.Address}: data {(int)type} #{sequence}, {data.Length} bytes" );
			calmBlue.DeviceShutdown += ( device, type ) => Console.WriteLine( $"{device.Address}: shutdown {(int)type}" );
			calmBlue.MultiModeStatus += enabled => Console.WriteLine( "Multi mode: " + enabled );
			
			AndroidJavaProxy devices = CalmBlueActivityPlugin.Current.Callback;
			calmBlue.EnableBluetooth();
			devices.Invoke( "onUpdateDeviceFull", "C4:7F:01", new JavaEnum( 1 ), 90, 1.5f, false, false );
			devices.Invoke( "onUpdateDeviceFull", "C4:7F:02", new JavaEnum( 2 ), 40, 3.25f, false, false );
			// Prints the two devices that the full updates registered.
			calmBlue.gameObject.SendMessage( "Update" );
			
			// Succeeds because EnableBluetooth left Bluetooth enabled; its three connection
			// updates print at the next Update.
			calmBlue.ConnectDevice( calmBlue.Devices.First() );
			calmBlue.SetMultiMode( true );
			calmBlue.gameObject.SendMessage( "Update" );
			
			calmBlue.Uninitialize();
		}
	}
}
