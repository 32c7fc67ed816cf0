/*
 * Connects the CalmBlue library to a Java Bluetooth plugin on Android through Unity's Java bridge.
 * Initialize gets Unity's current activity, creates the plugin, registers a proxy object for typed
 * callbacks and then attaches the plugin. Uninitialize undoes these steps in reverse. Commands
 * become Java method calls; a Java exception is logged and turned into false or no action. Device
 * updates come back two ways: string handlers split a '!'-separated message and call the base
 * handlers, while the proxy forwards typed arguments to methods that queue events with PushEvent.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace CalmBlue.Android
{
	/// <summary>
	/// An empty menu path keeps this component out of Unity's Add Component menu.
	/// </summary>
	[AddComponentMenu("")]
	[CalmBluePlatformImpl( RuntimePlatform.Android )]
	internal sealed class CalmBlueAndroid : CalmBlueLib
	{
		/// <summary>
		/// Unity's current activity, read in Initialize and disposed in Uninitialize.
		/// </summary>
		private AndroidJavaObject activity				= null;
		/// <summary>
		/// Null before Initialize and after Uninitialize; every command checks it first and does
		/// nothing or returns false while it is null.
		/// </summary>
		private AndroidJavaObject bluetoothPlugin		= null;
		
		/// <summary>
		/// Proxy handed to the plugin through setDirectCallback; the field is cleared only after
		/// the plugin has been told to drop it.
		/// </summary>
		private AndroidBLEProxy directCallback			= null;
		
		public override void Initialize()
		{
			// Only the activity is kept; the UnityPlayer class handle is disposed as soon as
			// currentActivity has been read.
			AndroidJavaClass clsUnityPlayer = new AndroidJavaClass( "com.unity3d.player.UnityPlayer" );
			this.activity = clsUnityPlayer.GetStatic<AndroidJavaObject>( "currentActivity" );
			clsUnityPlayer.Dispose();
			clsUnityPlayer = null;
			
			this.directCallback = new AndroidBLEProxy( this );
			
			// create the plugin instance
			this.bluetoothPlugin = new AndroidJavaObject( "com.galdevel.calmblue.CalmBlueActivityPlugin" );
			
			// The callback is registered before the plugin is attached to the activity;
			// Uninitialize clears the callback before detaching, the reverse order.
			this.bluetoothPlugin.Call( "setDirectCallback", this.directCallback );
			this.bluetoothPlugin.Call( "attachPlugin", this.activity );
		}
		
		public override void Uninitialize()
		{
			if ( this.bluetoothPlugin != null )
			{
				// Passing null clears the callback on the Java side before detach and before
				// Dispose releases this side's reference to the plugin.
				this.bluetoothPlugin.Call( "setDirectCallback", null );
				this.bluetoothPlugin.Call( "detachPlugin" );
				
				this.bluetoothPlugin.Dispose();
				this.bluetoothPlugin = null;
			}
			
			if ( this.activity != null )
			{
				this.activity.Dispose();
				this.activity = null;
			}
			
			this.directCallback = null;
		}
		
		/// <summary>
		/// Returns false both when the plugin is not created and when the Java call throws; only
		/// AndroidJavaException is caught, so other exceptions still reach the caller.
		/// </summary>
		public override bool IsBluetoothSupported()
		{
			if ( this.bluetoothPlugin != null )
			{
				try
				{
					return this.bluetoothPlugin.Call<bool>( "isBluetoothSupported" );
				}
				catch ( AndroidJavaException ex )
				{
					Debug.LogException( ex );
				}
			}
			
			return false;
		}
		
		public override bool IsBluetoothEnabled()
		{
			if ( this.bluetoothPlugin != null )
			{
				try
				{
					return this.bluetoothPlugin.Call<bool>( "isBluetoothEnabled" );
				}
				catch ( AndroidJavaException ex )
				{
					Debug.LogException( ex );
				}
			}
			
			return false;
		}
		
		protected override void RequestEnableBluetooth()
		{
			if ( this.bluetoothPlugin != null )
			{
				try
				{
					this.bluetoothPlugin.Call( "requestEnableBluetooth" );
				}
				catch ( AndroidJavaException ex )
				{
					Debug.LogException( ex );
				}
			}
		}
		
		/// <summary>
		/// True only means the Java call returned without throwing, not that a connection exists.
		/// </summary>
		public override bool ConnectDevice( BLEDevice device )
		{
			// The null check runs before the plugin check, so a null device throws even before
			// Initialize.
			if ( device == null )
			{
				throw new ArgumentNullException( "device" );
			}
			
			if ( this.bluetoothPlugin != null )
			{
				try
				{
					this.bluetoothPlugin.Call( "connectDevice", device.Id );
					return true;
				}
				catch ( AndroidJavaException ex )
				{
					Debug.LogException( ex );
				}
			}
			
			return false;
		}
		
		public override void DisconnectDevice( BLEDevice device )
		{
			if ( device == null )
			{
				throw new ArgumentNullException( "device" );
			}
			
			if ( this.bluetoothPlugin != null )
			{
				try
				{
					this.bluetoothPlugin.Call( "disconnectDevice", device.Id );
				}
				catch ( AndroidJavaException ex )
				{
					Debug.LogException( ex );
				}
			}
		}
		
		public override void SetMultiMode( bool enabled )
		{
			if ( this.bluetoothPlugin != null )
			{
				try
				{
					this.bluetoothPlugin.Call( "setMultiMode", enabled );
				}
				catch ( AndroidJavaException ex )
				{
					Debug.LogException( ex );
				}
			}
		}
		
		#region Unity callback functions
		
		/// <summary>
		/// Only the exact string "1" means enabled; any other value, including null, gives false.
		/// </summary>
		private void OnJavaBluetoothResponse( string argsStr )
		{
			try
			{
				bool enabled = string.Equals( argsStr, "1" );
				
				this.OnBluetoothResponse( enabled );
			}
			catch ( Exception ex )
			{
				Debug.LogException( ex );
			}
		}

		/// <summary>
		/// Expects "address!typeId", for example "AA:BB!2", which registers AA:BB as its own
		/// address and reports type 2. The integer is cast to BLEDeviceType without a range check.
		/// A wrong field count or a non-integer type drops the message without logging.
		/// </summary>
		private void OnJavaUpdateDeviceType( string argsStr )
		{
			try
			{
				// A null message throws here; the catch below logs it.
				string[] args = argsStr.Split( '!' );
				if ( args.Length == 2 )
				{
					string address = args[0];
					int typeId;
					if ( int.TryParse( args[1], out typeId ) )
					{
						BLEDeviceType type = (BLEDeviceType)typeId;
						
						this.OnDeviceAddress( address, address );
						this.OnUpdateDeviceType( address, type );
					}
				}
			}
			catch ( Exception ex )
			{
				Debug.LogException( ex );
			}
		}

		private void OnJavaUpdateDeviceBattery( string argsStr )
		{
			try
			{
				string[] args = argsStr.Split( '!' );
				if ( args.Length == 2 )
				{
					string address = args[0];
					int battery;
					if ( int.TryParse( args[1], out battery ) )
					{
						this.OnUpdateDeviceBattery( address, battery );
					}
				}
			}
			catch ( Exception ex )
			{
				Debug.LogException( ex );
			}
		}
		
		private void OnJavaUpdateDeviceDistance( string argsStr )
		{
			try
			{
				string[] args = argsStr.Split( '!' );
				if ( args.Length == 2 )
				{
					string address = args[0];
					float distance;
					// Invariant culture is tried first, then the current one. "1.5" parses as 1.5
					// under invariant culture. "1,5" fails there, because NumberStyles.Float has
					// no thousands separator, and gives 1.5 only where the current culture uses a
					// comma decimal.
					if ( float.TryParse( args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out distance ) ||
						 float.TryParse( args[1], NumberStyles.Float, CultureInfo.CurrentCulture, out distance ) )
					{
						this.OnUpdateDeviceDistance( address, distance );
					}
				}
			}
			catch ( Exception ex )
			{
				Debug.LogException( ex );
			}
		}

		private void OnJavaUpdateDeviceConnected( string argsStr )
		{
			try
			{
				string[] args = argsStr.Split( '!' );
				if ( args.Length == 2 )
				{
					string address = args[0];
					// "1" means connected; anything else, including an empty field, means not
					// connected.
					bool connected = string.Equals( args[1],  "1" );
					
					this.OnDeviceAddress( address, address );
					this.OnUpdateDeviceConnected( address, connected );
				}
			}
			catch ( Exception ex )
			{
				Debug.LogException( ex );
			}
		}
		
		private void OnJavaUpdateDeviceConnecting( string argsStr )
		{
			try
			{
				string[] args = argsStr.Split( '!' );
				if ( args.Length == 2 )
				{
					string address = args[0];
					bool connecting = string.Equals( args[1],  "1" );
					
					this.OnDeviceAddress( address, address );
					this.OnUpdateDeviceConnecting( address, connecting );
				}
			}
			catch ( Exception ex )
			{
				Debug.LogException( ex );
			}
		}

		private void OnJavaUpdateDeviceFull( string argsStr )
		{
			try
			{
				string[] args = argsStr.Split( '!' );
				// Expects "address!type!battery!distance!connected!connecting", for example
				// "AA!1!80!2.5!1!0". If type, battery or distance fails to parse, nothing is
				// reported at all, even though the two flags were already read.
				if ( args.Length == 6 )
				{
					string address = args[0];
					int typeId, battery;
					float distance;
					bool connected	= string.Equals( args[4], "1" );
					bool connecting = string.Equals( args[5], "1" );
					
					if ( int.TryParse( args[1], out typeId ) &&
						 int.TryParse( args[2], out battery ) &&
					     ( float.TryParse( args[3], NumberStyles.Float, CultureInfo.InvariantCulture, out distance ) ||
					       float.TryParse( args[3], NumberStyles.Float, CultureInfo.CurrentCulture, out distance ) ) )
					{
						BLEDeviceType type = (BLEDeviceType)typeId;
						
						// The address is registered before the full update, as in the type,
						// connected and connecting handlers, so that a device first seen here keeps
						// it; keep the order the same as OnDirectUpdateDeviceFull.
						this.OnDeviceAddress( address, address );
						this.OnUpdateDeviceFull( address, type, battery, distance, connected, connecting );
					}
				}
			}
			catch ( Exception ex )
			{
				Debug.LogException( ex );
			}
		}

		/// <summary>
		/// The whole message is the address; it is not split.
		/// </summary>
		private void OnJavaRemoveDevice( string address )
		{
			try
			{
				this.OnDeviceRemoved( address );
			}
			catch ( Exception ex )
			{
				Debug.LogException( ex );
			}
		}
		
		private void OnJavaDeviceData( string argsStr )
		{
			try
			{
				string[] args = argsStr.Split( '!' );
				// Expects "address!dataType!sequence!base64". Sequence is parsed as a full int
				// here, while the typed path receives a byte. A malformed base64 field throws
				// FormatException, which the catch logs.
				if ( args.Length == 4 )
				{
					string address = args[0];
					int typeId, sequence;
					if ( int.TryParse( args[1], out typeId ) &&
						 int.TryParse( args[2], out sequence ) )
					{
						byte[] data = Convert.FromBase64String( args[3] );
						
						DeviceDataType type = (DeviceDataType)typeId;
						
						this.OnDeviceDataReceived( address, type, sequence, data );
					}
				}
			}
			catch ( Exception ex )
			{
				Debug.LogException( ex );
			}
		}
		
		private void OnJavaMultiModeStatus( string argsStr )
		{
			try
			{
				bool enabled = string.Equals( argsStr, "1" );
				
				this.OnMultiModeStatus( enabled );
			}
			catch ( Exception ex )
			{
				Debug.LogException( ex );
			}
		}
	    
		private void OnJavaDeviceShutdown( string argsStr )
		{
			try
			{
				string[] args = argsStr.Split( '!' );
				if ( args.Length == 2 )
				{
					string address = args[0];
					int typeId;
					if ( int.TryParse( args[1], out typeId ) )
					{
						DeviceShutdownType type = (DeviceShutdownType)typeId;
						
						this.OnDeviceShutdown( address, type );
					}
				}
			}
			catch ( Exception ex )
			{
				Debug.LogException( ex );
			}
		}
		
		#endregion
		
		
		#region Direct Thread Callbacks
		
		/// <summary>
		/// Queues the address event before the type event so the queue holds the address mapping
		/// first, the same order the string handler uses.
		/// </summary>
		public void OnDirectUpdateDeviceType( string address, BLEDeviceType type )
		{
			this.PushEvent( new BLEDeviceAddressEvent( address, address ) );
			this.PushEvent( new BLEDeviceTypeEvent( address, type ) );
		}
		
		/// <summary>
		/// Battery and distance updates queue no address event, unlike the type, connected,
		/// connecting and full updates.
		/// </summary>
		public void OnDirectUpdateDeviceBattery( string address, int battery )
		{
			this.PushEvent( new BLEDeviceBatteryEvent( address, battery ) );
		}
		
		public void OnDirectUpdateDeviceDistance( string address, float distance )
		{
			this.PushEvent( new BLEDeviceDistanceEvent( address, distance ) );
		}
		
		public void OnDirectUpdateDeviceConnected( string address, bool connected )
		{
			this.PushEvent( new BLEDeviceAddressEvent( address, address ) );
			this.PushEvent( new BLEDeviceConnectedEvent( address, connected ) );
		}
		
		public void OnDirectUpdateDeviceConnecting( string address, bool connecting )
		{
			this.PushEvent( new BLEDeviceAddressEvent( address, address ) );
			this.PushEvent( new BLEDeviceConnectingEvent( address, connecting ) );
		}
		
		public void OnDirectUpdateDeviceFull( string address, BLEDeviceType type, int battery,
		                                      float distance, bool connected, bool connecting )
		{
			// Address mapping is queued before the full update, matching OnJavaUpdateDeviceFull.
			this.PushEvent( new BLEDeviceAddressEvent( address, address ) );
			this.PushEvent( new BLEDeviceFullEvent( address, type, battery, distance, connected, connecting ) );
		}
		
		public void OnDirectDeviceRemoved( string address )
		{
			this.PushEvent( new BLEDeviceRemovedEvent( address ) );
		}
		
		/// <summary>
		/// The event constructor takes the data before the sequence, the reverse of this method's
		/// parameter order.
		/// </summary>
		public void OnDirectDeviceDataReceived( string address, DeviceDataType dataType, byte sequence, byte[] data )
		{
			this.PushEvent( new BLEDeviceDataEvent( address, dataType, data, sequence ) );
		}
		
		public void OnDirectMultiModeStatus( bool enabled )
		{
			this.PushEvent( new BLEMultiModeEvent( enabled ) );
		}
	    
		public void OnDirectDeviceShutdown( string address, DeviceShutdownType type )
		{
			this.PushEvent( new BLEDeviceShutdownEvent( address, type ) );
		}
		
		#endregion
		
		
		/// <summary>
		/// Unity's AndroidJavaProxy dispatches Java interface calls to methods by name and
		/// signature. These private methods are reached only that way, so renaming them or changing
		/// their parameters breaks delivery without a compile error.
		/// </summary>
		private sealed class AndroidBLEProxy : AndroidJavaProxy
		{
			/// <summary>
			/// Owning backend; every callback forwards to one of its Direct methods.
			/// </summary>
			private CalmBlueAndroid calmBlue = null;
			
			public AndroidBLEProxy( CalmBlueAndroid calmBlue )
				   : base( "com.galdevel.calmblue.IDirectCallback")
			{
				this.calmBlue = calmBlue;
			}

			private void onUpdateDeviceType( string address, AndroidJavaObject type )
			{
				// Java passes an object for the type; its getId value is cast to the C# enum
				// without validation.
				int typeId = type.Call<int>( "getId" );
				this.calmBlue.OnDirectUpdateDeviceType( address, (BLEDeviceType)typeId );
			}
	
			private void onUpdateDeviceBattery( string address, int battery )
			{
				this.calmBlue.OnDirectUpdateDeviceBattery( address, battery );
			}
	
			private void onUpdateDeviceDistance( string address, float distance )
			{
				this.calmBlue.OnDirectUpdateDeviceDistance( address, distance );
			}
	
			private void onUpdateDeviceConnected( string address, bool connected )
			{
				this.calmBlue.OnDirectUpdateDeviceConnected( address, connected );
			}
			
			private void onUpdateDeviceConnecting( string address, bool connecting )
			{
				this.calmBlue.OnDirectUpdateDeviceConnecting( address, connecting );
			}
			
			private void onUpdateDeviceFull( string address, AndroidJavaObject type, int battery,
			                                 float distance, bool connected, bool connecting )
			{
				int typeId = type.Call<int>( "getId" );
				this.calmBlue.OnDirectUpdateDeviceFull( address, (BLEDeviceType)typeId, battery, distance, connected, connecting );
			}

			private void onRemoveDevice( string address )
			{
				this.calmBlue.OnDirectDeviceRemoved( address );
			}

			private void onDeviceData( string address, AndroidJavaObject dataType, AndroidJavaObject deviceData, byte sequence )
			{
				int typeId = dataType.Call<int>( "getId" );

				// Reads the Java field named "data" as the payload bytes.
				byte[] data = deviceData.Get<byte[]>( "data" );
				
				this.calmBlue.OnDirectDeviceDataReceived( address, (DeviceDataType)typeId, sequence, data );
			}

			private void onMultiModeStatus( bool enabled )
			{
				this.calmBlue.OnDirectMultiModeStatus( enabled );
			}

			private void onDeviceShutdown( string address, AndroidJavaObject shutdownType )
			{
				int typeId = shutdownType.Call<int>( "getId" );
				this.calmBlue.OnDirectDeviceShutdown( address, (DeviceShutdownType)typeId );
			}
		}
	}
}
