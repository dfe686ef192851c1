using System;

namespace RenviRio.Communication.BluetoothClassic
{
	/// <summary>
	/// Source and Destination address (Bluetooth MAC Address).
	/// This interface is to be implemented by classes that will implement communication
	/// methods for specific devices, for example handle Expo Vent communication methods.
	/// </summary>
	public interface IBTClassicComm
	{   /// <summary>
		/// Source address (Bluetooth paired device name)
		/// </summary>
		String PairedDevice { get; set; }
		/// <summary>
		/// Destination address (paired bluetooth device MAC address)
		/// </summary>
		String PairedAddress { get; set; }
		/// <summary>
		/// Open the bluetooth classic communication
		/// </summary>
		/// <param name="args"> PairedAddress: Destination address (paired bluetooth device MAC address)</param>
		/// <returns></returns>
		bool Open(object args);
		/// <summary>
		/// Close connection
		/// </summary>
		void Close();

		/// <summary>
		/// Checked before every send and receive; when false the receiver returns false and sends
		/// return false.
		/// </summary>
		bool Connected { get; }
		/// <summary>
		/// Receive data
		/// </summary>
		/// <returns></returns>
		short Receive();

		/// <summary>
		/// Send Data
		/// </summary>
		/// <param name="buffer"></param>
		/// <param name="size"></param>
		/// <returns></returns>
		uint Send(byte[] buffer, uint size);
		/// <summary>
		/// After a connection status change event is triggered the status can be checked via the Connected property
		/// </summary>
		event EventHandler<bool> ConnectionStatusChanged;
	}
}
