/*
 * Checks the Android implementation end to end against the Java-side plugin classes. Each test
 * gets a fresh library from Create and the plugin that Create made, and it subscribes handlers
 * that log every game event as a text line. The native side is driven two ways. Direct calls go
 * through the plugin's callback and only show after Frame runs Update; Unity messages go through
 * UnitySendMessage and show at once. Dispose uninitializes after every test.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using com.galdevel.calmblue;
using com.unity3d.player;
using Xunit;

// The plugin stand-in and the GameObjects are found through statics, so tests run one at a time.
[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace CalmBlue.Tests
{
	public sealed class CalmBlueTests : IDisposable
	{
		/// <summary>
		/// Current must be read after Create, which makes the plugin; the field order keeps that.
		/// </summary>
		private readonly CalmBlueLib calmBlue = CalmBlueLib.Create();
		private readonly CalmBlueActivityPlugin plugin = CalmBlueActivityPlugin.Current;
		
		// What reached the game, one line an event.
		private readonly List<string> raised = new List<string>();
		
		public CalmBlueTests()
		{
			this.calmBlue.BluetoothResponse += enabled => this.raised.Add( "response " + enabled );
			// Formats invariantly, so a distance prints as 1.5 whatever the culture, e.g. "AA 3 80
			// 1.5 False True" for type, battery, distance, connected, connecting.
			this.calmBlue.DeviceUpdated += device => this.raised.Add( FormattableString.Invariant(
				$"{device.Id} {(int)device.Type} {device.Battery} {device.Distance} {device.Connected} {device.Connecting}" ) );
			this.calmBlue.DeviceRemoved += device => this.raised.Add( "removed " + device.Id );
			this.calmBlue.DeviceDataReceived += ( device, type, sequence, data ) =>
				this.raised.Add( $"data {device.Id} {(int)type} {sequence} {BitConverter.ToString( data )}" );
			this.calmBlue.DeviceShutdown += ( device, type ) => this.raised.Add( $"shutdown {device.Id} {(int)type}" );
			this.calmBlue.MultiModeStatus += enabled => this.raised.Add( "multimode " + enabled );
		}
		
		public void Dispose()
		{
			this.calmBlue.Uninitialize();
		}
		
		/// <summary>
		/// Calls the callback method by name as the native thread would; the result stays queued
		/// until Frame.
		/// </summary>
		private void Direct( string method, params object[] args )
		{
			this.plugin.Callback.Invoke( method, args );
		}
		
		private void Message( string method, string message )
		{
			UnityPlayer.UnitySendMessage( "CalmBlue", method, message );
		}
		
		/// <summary>
		/// SendMessage walks base types, which is how the private CalmBlueLib.Update is reached.
		/// </summary>
		private void Frame()
		{
			this.calmBlue.gameObject.SendMessage( "Update" );
		}
		
		/// <summary>
		/// A connected update of "0" registers AA; the list is cleared so its DeviceUpdated line
		/// doesn't count in the test's asserts.
		/// </summary>
		private BLEDevice Register()
		{
			this.Message( "OnJavaUpdateDeviceConnected", "AA!0" );
			this.raised.Clear();
			return this.calmBlue.Devices.Single();
		}
		
		[Fact]
		public void CreateAttachesTheAndroidImplementationWithItsCallbackFirst()
		{
			Assert.Equal( "CalmBlueAndroid", this.calmBlue.GetType().Name );
			Assert.Same( UnityPlayer.currentActivity, this.plugin.Activity );
			Assert.NotNull( this.plugin.Callback );
			// The callback is set before the plugin is attached to the activity.
			Assert.Equal( new[] { "setDirectCallback", "attachPlugin" }, this.plugin.Calls );
		}
		
		[Fact]
		public void BluetoothStateComesFromTheNativeSide()
		{
			Assert.True( this.calmBlue.IsBluetoothSupported() );
			Assert.False( this.calmBlue.IsBluetoothEnabled() );
			
			// IsBluetoothEnabled reads the plugin each time, so the flag change shows without any
			// event.
			this.plugin.Enabled = true;
			Assert.True( this.calmBlue.IsBluetoothEnabled() );
		}
		
		[Theory]
		[InlineData( true )]
		[InlineData( false )]
		public void EnableBluetoothTurnsItOnWhereSupportedAndAnswers( bool supported )
		{
			this.plugin.Supported = supported;
			this.calmBlue.EnableBluetooth();
			
			Assert.Equal( supported, this.calmBlue.IsBluetoothEnabled() );
			Assert.Equal( new[] { "response " + supported }, this.raised );
		}
		
		[Fact]
		public void ConnectAndDisconnectAreHandedToTheNativeSide()
		{
			BLEDevice device = this.Register();
			
			// Bluetooth is off: the native side throws, which is logged and answered with false.
			Assert.False( this.calmBlue.ConnectDevice( device ) );
			
			this.plugin.Enabled = true;
			Assert.True( this.calmBlue.ConnectDevice( device ) );
			this.calmBlue.DisconnectDevice( device );
			// Traces connecting true, connected true and connecting false from connectDevice, then
			// connected false from disconnectDevice, each as one DeviceUpdated.
			this.Frame();
			Assert.Equal( new[]
			{
				"AA 0 0 0 False True",
				"AA 0 0 0 True True",
				"AA 0 0 0 True False",
				"AA 0 0 0 False False",
			}, this.raised );
			
			Assert.Throws<ArgumentNullException>( () => this.calmBlue.ConnectDevice( null ) );
			Assert.Throws<ArgumentNullException>( () => this.calmBlue.DisconnectDevice( null ) );
		}
		
		[Fact]
		public void SetMultiModeReachesTheNativeSideAndItsStatusComesBack()
		{
			this.calmBlue.SetMultiMode( true );
			Assert.True( this.plugin.MultiMode );
			
			// The plugin flag changes at once, but the status event waits for Update.
			this.Frame();
			Assert.Equal( new[] { "multimode True" }, this.raised );
		}
		
		[Fact]
		public void UninitializeClearsTheCallbackThenDetachesAndLaterCallsReachNothing()
		{
			BLEDevice device = this.Register();
			this.calmBlue.Uninitialize();
			
			// Skip(2) passes over the two calls Create made.
			Assert.Equal( new[] { "setDirectCallback", "detachPlugin" }, this.plugin.Calls.Skip( 2 ) );
			Assert.Null( this.plugin.Callback );
			Assert.Null( this.plugin.Activity );
			
			this.plugin.Enabled = true;
			Assert.False( this.calmBlue.IsBluetoothSupported() );
			Assert.False( this.calmBlue.IsBluetoothEnabled() );
			Assert.False( this.calmBlue.ConnectDevice( device ) );
			this.calmBlue.DisconnectDevice( device );
			this.calmBlue.SetMultiMode( true );
			this.calmBlue.EnableBluetooth();
			// Four calls means none of the later calls reached the plugin, even with Enabled set
			// to true.
			Assert.Equal( 4, this.plugin.Calls.Count );
		}
		
		[Fact]
		public void DirectUpdatesWaitForUpdateThenApplyInOrder()
		{
			// Not registered yet, so ignored.
			this.Direct( "onUpdateDeviceBattery", "AA", 10 );
			this.Direct( "onUpdateDeviceType", "AA", new JavaEnum( 3 ) );
			this.Direct( "onUpdateDeviceBattery", "AA", 80 );
			this.Direct( "onUpdateDeviceDistance", "AA", 1.5f );
			this.Direct( "onUpdateDeviceConnecting", "AA", true );
			this.Direct( "onUpdateDeviceConnected", "AA", true );
			// Even the registration is queued, so Devices stays empty until Frame.
			Assert.Empty( this.raised );
			Assert.Empty( this.calmBlue.Devices );
			
			this.Frame();
			// The ignored battery of 10 leaves no line; each later update adds to the last state,
			// e.g. battery 80 and then distance 1.5.
			Assert.Equal( new[]
			{
				"AA 3 0 0 False False",
				"AA 3 80 0 False False",
				"AA 3 80 1.5 False False",
				"AA 3 80 1.5 False True",
				"AA 3 80 1.5 True True",
			}, this.raised );
		}
		
		[Fact]
		public void DirectDataShutdownAndRemovalReachTheGame()
		{
			this.Register();
			this.Direct( "onDeviceData", "AA", new JavaEnum( 1 ), new DeviceData( new byte[] { 1, 2, 3 } ), (byte)200 );
			this.Direct( "onDeviceShutdown", "AA", new JavaEnum( 2 ) );
			this.Direct( "onRemoveDevice", "AA" );
			// Removed, so ignored.
			this.Direct( "onUpdateDeviceBattery", "AA", 5 );
			this.Frame();
			
			// Raised in queue order; the battery after removal leaves no line because the id is
			// gone.
			Assert.Equal( new[] { "data AA 1 200 01-02-03", "shutdown AA 2", "removed AA" }, this.raised );
			Assert.Empty( this.calmBlue.Devices );
		}
		
		[Fact]
		public void UnityMessagesReachTheGameAtOnce()
		{
			this.Message( "OnJavaUpdateDeviceType", "AA!3" );
			this.Message( "OnJavaUpdateDeviceBattery", "AA!80" );
			this.Message( "OnJavaUpdateDeviceDistance", "AA!1.5" );
			this.Message( "OnJavaUpdateDeviceConnecting", "AA!1" );
			// Only "1" counts as true.
			this.Message( "OnJavaUpdateDeviceConnected", "AA!true" );
			// A sequence above 255 only this path carries.
			this.Message( "OnJavaDeviceData", "AA!1!300!AQID" );
			this.Message( "OnJavaDeviceShutdown", "AA!2" );
			this.Message( "OnJavaMultiModeStatus", "1" );
			// "true" is not "1", so the answer is False, as with connected above.
			this.Message( "OnJavaBluetoothResponse", "true" );
			this.Message( "OnJavaRemoveDevice", "AA" );
			
			// The fifth line repeats the fourth: the connected update still raises, with Connected
			// left False.
			Assert.Equal( new[]
			{
				"AA 3 0 0 False False",
				"AA 3 80 0 False False",
				"AA 3 80 1.5 False False",
				"AA 3 80 1.5 False True",
				"AA 3 80 1.5 False True",
				"data AA 1 300 01-02-03",
				"shutdown AA 2",
				"multimode True",
				"response False",
				"removed AA",
			}, this.raised );
		}
		
		/// <summary>
		/// The cases are an extra field, a non-number battery, a non-number distance in a full
		/// update, and a payload that is not Base64. Register cleared the list, so Empty means none
		/// of them raised anything.
		/// </summary>
		[Theory]
		[InlineData( "OnJavaUpdateDeviceBattery", "AA!80!1" )]
		[InlineData( "OnJavaUpdateDeviceBattery", "AA!full" )]
		[InlineData( "OnJavaUpdateDeviceFull", "AA!2!50!far!1!0" )]
		[InlineData( "OnJavaDeviceData", "AA!1!2!not base64" )]
		public void UnityMessagesThatDoNotParseAreDropped( string method, string message )
		{
			this.Register();
			this.Message( method, message );
			
			Assert.Empty( this.raised );
		}
		
		[Fact]
		public void CommaDecimalDistanceIsReadThroughTheCurrentCulture()
		{
			CultureInfo culture = CultureInfo.CurrentCulture;
			// Set before Register so the distance message is parsed under it; restored in finally
			// so later tests keep the old culture.
			CultureInfo.CurrentCulture = new CultureInfo( "de-DE" );
			try
			{
				this.Register();
				this.Message( "OnJavaUpdateDeviceDistance", "AA!1,5" );
			}
			finally
			{
				CultureInfo.CurrentCulture = culture;
			}
			
			// The value was stored under de-DE, so it reads back 1.5 after the culture is
			// restored.
			Assert.Equal( 1.5f, this.calmBlue.Devices.Single().Distance );
		}
		
		[Theory]
		[InlineData( true )]
		[InlineData( false )]
		public void NewDeviceKeepsItsFirstFullUpdate( bool direct )
		{
			// Both paths must show the full update's values in the device's first line, not a line
			// of defaults.
			if ( direct )
			{
				this.Direct( "onUpdateDeviceFull", "AA", new JavaEnum( 2 ), 50, 2.5f, true, false );
				this.Frame();
			}
			else
			{
				this.Message( "OnJavaUpdateDeviceFull", "AA!2!50!2.5!1!0" );
			}
			
			Assert.Equal( "AA 2 50 2.5 True False", this.raised.First() );
		}
	}
}
