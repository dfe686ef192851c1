using RenviRio.Protocol;
using Common.Tools.Background;

namespace RenviRio.Communication.BluetoothClassic

{
	/// <summary>
	/// This interface is to be implemented by classes that will use the IDeviceConnectionManager,
	/// for specific devices, for example Expo Vents.
	/// </summary>
	public interface IBTClassicDeviceConnection
	{
		/// <summary>
		/// Raised for packets from another source that no registered filter accepted.
		/// </summary>
		event PacketReceivedEventHandler UnroutedPacketReceived;

		/// <summary>
		/// The argument is the attempt number to reconnect with, already incremented.
		/// </summary>
		event System.EventHandler<short> OnConnectionLost;

		string PairedAddress { get; set; }

		/// <summary>
		/// Once true, the receiver closes the link instead of raising OnConnectionLost.
		/// </summary>
		bool DisconnectRequested { get; set; }
	}
}
