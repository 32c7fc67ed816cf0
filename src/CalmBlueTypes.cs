using System;
using UnityEngine;

namespace CalmBlue
{
	// The values are the native side's ids, cast as they arrive.
	public enum BLEDeviceType
	{
	}
	
	public enum DeviceDataType
	{
	}
	
	public enum DeviceShutdownType
	{
	}
	
	/// <summary>
	/// Marks the implementation that CalmBlueLib.Create picks on the given platform.
	/// </summary>
	[AttributeUsage( AttributeTargets.Class )]
	internal sealed class CalmBluePlatformImplAttribute : Attribute
	{
		public RuntimePlatform Platform { get; private set; }
		
		public CalmBluePlatformImplAttribute( RuntimePlatform platform )
		{
			this.Platform = platform;
		}
	}
}
