namespace CalmBlue
{
	/// <summary>
	/// A device the native side has reported; its state is what the last update said.
	/// </summary>
	public sealed class BLEDevice
	{
		public string Id { get; private set; }
		public string Address { get; private set; }
		public BLEDeviceType Type { get; internal set; }
		public int Battery { get; internal set; }
		public float Distance { get; internal set; }
		public bool Connected { get; internal set; }
		public bool Connecting { get; internal set; }
		
		internal BLEDevice( string id, string address )
		{
			this.Id = id;
			this.Address = address;
		}
	}
}
