using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace CalmBlue
{
	/// <summary>
	/// The platform-independent side: keeps the devices the native side reports and raises their
	/// changes to the game. A platform implementation derives from it and feeds the handlers.
	/// </summary>
	public abstract class CalmBlueLib : MonoBehaviour
	{
		// The Java side sends its Unity messages to the GameObject of this name.
		private const string GameObjectName = "CalmBlue";
		
		private readonly Dictionary<string, BLEDevice> devices = new Dictionary<string, BLEDevice>();
		
		// Filled from native threads, emptied by Update on the main thread.
		private readonly ConcurrentQueue<BLEEvent> events = new ConcurrentQueue<BLEEvent>();
		
		public event Action<bool> BluetoothResponse;
		public event Action<BLEDevice> DeviceUpdated;
		public event Action<BLEDevice> DeviceRemoved;
		public event Action<BLEDevice, DeviceDataType, int, byte[]> DeviceDataReceived;
		public event Action<BLEDevice, DeviceShutdownType> DeviceShutdown;
		public event Action<bool> MultiModeStatus;
		
		public IEnumerable<BLEDevice> Devices
		{
			get { return this.devices.Values; }
		}
		
		/// <summary>
		/// Creates the implementation marked for the running platform on a new GameObject and
		/// initializes it; null where no implementation is marked for the platform.
		/// </summary>
		public static CalmBlueLib Create()
		{
			foreach ( Type type in typeof( CalmBlueLib ).Assembly.GetTypes() )
			{
				CalmBluePlatformImplAttribute impl = type.GetCustomAttribute<CalmBluePlatformImplAttribute>();
				if ( impl != null && impl.Platform == Application.platform )
				{
					GameObject gameObject = new GameObject( GameObjectName );
					CalmBlueLib calmBlue = (CalmBlueLib)gameObject.AddComponent( type );
					calmBlue.Initialize();
					return calmBlue;
				}
			}
			
			return null;
		}
		
		public abstract void Initialize();
		public abstract void Uninitialize();
		public abstract bool IsBluetoothSupported();
		public abstract bool IsBluetoothEnabled();
		public abstract bool ConnectDevice( BLEDevice device );
		public abstract void DisconnectDevice( BLEDevice device );
		public abstract void SetMultiMode( bool enabled );
		
		protected abstract void RequestEnableBluetooth();
		
		/// <summary>
		/// The answer arrives later as BluetoothResponse.
		/// </summary>
		public void EnableBluetooth()
		{
			this.RequestEnableBluetooth();
		}
		
		private protected void PushEvent( BLEEvent e )
		{
			this.events.Enqueue( e );
		}
		
		// Called by the engine once a frame: what native threads queued reaches the game here.
		private void Update()
		{
			BLEEvent e;
			while ( this.events.TryDequeue( out e ) )
			{
				e.Raise( this );
			}
		}
		
		// A device that was never registered, or was removed, is ignored.
		private void WithDevice( string id, Action<BLEDevice> action )
		{
			BLEDevice device;
			if ( this.devices.TryGetValue( id, out device ) )
			{
				action( device );
			}
		}
		
		private void UpdateDevice( string id, Action<BLEDevice> update )
		{
			this.WithDevice( id, device =>
			{
				update( device );
				this.DeviceUpdated?.Invoke( device );
			} );
		}
		
		internal void OnBluetoothResponse( bool enabled )
		{
			this.BluetoothResponse?.Invoke( enabled );
		}
		
		internal void OnDeviceAddress( string id, string address )
		{
			if ( !this.devices.ContainsKey( id ) )
			{
				this.devices.Add( id, new BLEDevice( id, address ) );
			}
		}
		
		internal void OnUpdateDeviceType( string id, BLEDeviceType type )
		{
			this.UpdateDevice( id, device => device.Type = type );
		}
		
		internal void OnUpdateDeviceBattery( string id, int battery )
		{
			this.UpdateDevice( id, device => device.Battery = battery );
		}
		
		internal void OnUpdateDeviceDistance( string id, float distance )
		{
			this.UpdateDevice( id, device => device.Distance = distance );
		}
		
		internal void OnUpdateDeviceConnected( string id, bool connected )
		{
			this.UpdateDevice( id, device => device.Connected = connected );
		}
		
		internal void OnUpdateDeviceConnecting( string id, bool connecting )
		{
			this.UpdateDevice( id, device => device.Connecting = connecting );
		}
		
		internal void OnUpdateDeviceFull( string id, BLEDeviceType type, int battery, float distance, bool connected, bool connecting )
		{
			this.UpdateDevice( id, device =>
			{
				device.Type = type;
				device.Battery = battery;
				device.Distance = distance;
				device.Connected = connected;
				device.Connecting = connecting;
			} );
		}
		
		internal void OnDeviceRemoved( string id )
		{
			this.WithDevice( id, device =>
			{
				this.devices.Remove( id );
				this.DeviceRemoved?.Invoke( device );
			} );
		}
		
		internal void OnDeviceDataReceived( string id, DeviceDataType type, int sequence, byte[] data )
		{
			this.WithDevice( id, device => this.DeviceDataReceived?.Invoke( device, type, sequence, data ) );
		}
		
		internal void OnMultiModeStatus( bool enabled )
		{
			this.MultiModeStatus?.Invoke( enabled );
		}
		
		internal void OnDeviceShutdown( string id, DeviceShutdownType type )
		{
			this.WithDevice( id, device => this.DeviceShutdown?.Invoke( device, type ) );
		}
	}
}
