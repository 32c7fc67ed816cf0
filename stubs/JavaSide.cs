// Stand-in for the Java side: Unity's player class and the native Bluetooth plugin, under their
// Java names so that the bridge in UnityEngine.cs finds them. No Bluetooth device is behind it:
// tests and the example play the devices by raising the plugin's direct callbacks themselves.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace com.unity3d.player
{
	public static class UnityPlayer
	{
		public static readonly object currentActivity = new object();
		
		public static void UnitySendMessage( string gameObjectName, string methodName, string message )
		{
			GameObject.Find( gameObjectName ).SendMessage( methodName, message );
		}
	}
}

namespace com.galdevel.calmblue
{
	using com.unity3d.player;
	
	public sealed class CalmBlueActivityPlugin
	{
		// The name CalmBlueLib.Create gives its GameObject.
		private const string GameObjectName = "CalmBlue";
		
		/// <summary>
		/// The plugin made last, so that a test or the example reaches the one Initialize made.
		/// </summary>
		public static CalmBlueActivityPlugin Current { get; private set; }
		
		public readonly List<string> Calls = new List<string>();
		
		public bool Supported = true;
		public bool Enabled = false;
		public bool MultiMode = false;
		
		public object Activity { get; private set; }
		public AndroidJavaProxy Callback { get; private set; }
		
		public CalmBlueActivityPlugin()
		{
			Current = this;
		}
		
		private void Log( [CallerMemberName] string method = null )
		{
			this.Calls.Add( method );
		}
		
		public void setDirectCallback( AndroidJavaProxy callback )
		{
			this.Log();
			this.Callback = callback;
		}
		
		public void attachPlugin( object activity )
		{
			this.Log();
			this.Activity = activity;
		}
		
		public void detachPlugin()
		{
			this.Log();
			this.Activity = null;
			this.Callback = null;
		}
		
		public bool isBluetoothSupported()
		{
			this.Log();
			return this.Supported;
		}
		
		public bool isBluetoothEnabled()
		{
			this.Log();
			return this.Enabled;
		}
		
		public void requestEnableBluetooth()
		{
			this.Log();
			this.Enabled = this.Supported;
			UnityPlayer.UnitySendMessage( GameObjectName, "OnJavaBluetoothResponse", this.Enabled ? "1" : "0" );
		}
		
		public void connectDevice( string address )
		{
			this.Log();
			if ( !this.Enabled )
			{
				throw new InvalidOperationException( "Bluetooth is off" );
			}
			
			this.Callback.Invoke( "onUpdateDeviceConnecting", address, true );
			this.Callback.Invoke( "onUpdateDeviceConnected", address, true );
			this.Callback.Invoke( "onUpdateDeviceConnecting", address, false );
		}
		
		public void disconnectDevice( string address )
		{
			this.Log();
			this.Callback.Invoke( "onUpdateDeviceConnected", address, false );
		}
		
		public void setMultiMode( bool enabled )
		{
			this.Log();
			this.MultiMode = enabled;
			this.Callback.Invoke( "onMultiModeStatus", enabled );
		}
	}
	
	/// <summary>
	/// Any of the plugin's Java enums: the device type, data type and shutdown type.
	/// </summary>
	public sealed class JavaEnum
	{
		private readonly int id;
		
		public JavaEnum( int id )
		{
			this.id = id;
		}
		
		public int getId()
		{
			return this.id;
		}
	}
	
	public sealed class DeviceData
	{
		public byte[] data;
		
		public DeviceData( byte[] data )
		{
			this.data = data;
		}
	}
}
