/*
 * Defers each native callback as an object. The constructor captures its arguments in a lambda
 * that calls the matching internal CalmBlueLib handler, and Raise runs it against the instance
 * passed in. A platform implementation enqueues these through PushEvent from its own threads.
 * CalmBlueLib.Update dequeues and raises them in arrival order on the main thread, so device state
 * and game handlers change only there.
 */
using System;

namespace CalmBlue
{
	/// <summary>
	/// A native callback queued on its own thread and raised by CalmBlueLib.Update on the main
	/// thread; each event keeps the handler call it stands for.
	/// </summary>
	internal abstract class BLEEvent
	{
		/// <summary>
		/// Holds the arguments as they were when the callback arrived; the event keeps nothing
		/// else.
		/// </summary>
		private readonly Action<CalmBlueLib> raise;
		
		protected BLEEvent( Action<CalmBlueLib> raise )
		{
			this.raise = raise;
		}
		
		public void Raise( CalmBlueLib calmBlue )
		{
			this.raise( calmBlue );
		}
	}
	
	internal sealed class BLEDeviceAddressEvent : BLEEvent
	{
		/// <summary>
		/// Registers the device only if the id is new and raises no game event; an existing device
		/// keeps its address.
		/// </summary>
		public BLEDeviceAddressEvent( string id, string address )
			: base( calmBlue => calmBlue.OnDeviceAddress( id, address ) )
		{
		}
	}
	
	internal sealed class BLEDeviceTypeEvent : BLEEvent
	{
		public BLEDeviceTypeEvent( string id, BLEDeviceType type )
			: base( calmBlue => calmBlue.OnUpdateDeviceType( id, type ) )
		{
		}
	}
	
	internal sealed class BLEDeviceBatteryEvent : BLEEvent
	{
		public BLEDeviceBatteryEvent( string id, int battery )
			: base( calmBlue => calmBlue.OnUpdateDeviceBattery( id, battery ) )
		{
		}
	}
	
	internal sealed class BLEDeviceDistanceEvent : BLEEvent
	{
		public BLEDeviceDistanceEvent( string id, float distance )
			: base( calmBlue => calmBlue.OnUpdateDeviceDistance( id, distance ) )
		{
		}
	}
	
	internal sealed class BLEDeviceConnectedEvent : BLEEvent
	{
		public BLEDeviceConnectedEvent( string id, bool connected )
			: base( calmBlue => calmBlue.OnUpdateDeviceConnected( id, connected ) )
		{
		}
	}
	
	internal sealed class BLEDeviceConnectingEvent : BLEEvent
	{
		public BLEDeviceConnectingEvent( string id, bool connecting )
			: base( calmBlue => calmBlue.OnUpdateDeviceConnecting( id, connecting ) )
		{
		}
	}
	
	internal sealed class BLEDeviceFullEvent : BLEEvent
	{
		/// <summary>
		/// Sets all five fields at once, so the game sees one DeviceUpdated instead of five.
		/// </summary>
		public BLEDeviceFullEvent( string id, BLEDeviceType type, int battery, float distance, bool connected, bool connecting )
			: base( calmBlue => calmBlue.OnUpdateDeviceFull( id, type, battery, distance, connected, connecting ) )
		{
		}
	}
	
	internal sealed class BLEDeviceRemovedEvent : BLEEvent
	{
		public BLEDeviceRemovedEvent( string id )
			: base( calmBlue => calmBlue.OnDeviceRemoved( id ) )
		{
		}
	}
	
	internal sealed class BLEDeviceDataEvent : BLEEvent
	{
		/// <summary>
		/// The byte sequence widens to int for the handler, so this path carries only 0 to 255; the
		/// handler takes sequence before data.
		/// </summary>
		public BLEDeviceDataEvent( string id, DeviceDataType type, byte[] data, byte sequence )
			: base( calmBlue => calmBlue.OnDeviceDataReceived( id, type, sequence, data ) )
		{
		}
	}
	
	internal sealed class BLEMultiModeEvent : BLEEvent
	{
		public BLEMultiModeEvent( bool enabled )
			: base( calmBlue => calmBlue.OnMultiModeStatus( enabled ) )
		{
		}
	}
	
	internal sealed class BLEDeviceShutdownEvent : BLEEvent
	{
		public BLEDeviceShutdownEvent( string id, DeviceShutdownType type )
			: base( calmBlue => calmBlue.OnDeviceShutdown( id, type ) )
		{
		}
	}
}
