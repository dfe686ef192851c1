/*
 * Holds a Bluetooth device's name, its address as Id, and a bound flag.
 */
using RenviRio.Communication;

namespace RenviRio.Communication.BluetoothClassic
{
	public class BTClassicDeviceInfo
	{
		public string Name { get; set; }
		public string Id { get; set; }
		public bool IsBound { get; set; }
	}
}
