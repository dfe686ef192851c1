namespace RenviRio.Communication.BluetoothClassic
{
    /// <summary>
    /// Interface for a wrapper representing a connection to a particular bluetooth device.
    /// </summary>
    public interface IBluetoothClassicConnection
    {

        /// <summary>
        /// Gets or sets the bluetooth name.
        /// </summary>
        string BluetoothName { get; set; }
        /// <summary>
        /// Gets or sets the mac address.
        /// </summary>
        string MacAddress { get; set; }

        /// <summary>
        /// Attempts to open a connection with the bluetooth device.
        /// </summary>
        /// <param name="args">The arguments to open the connection with.</param>
        /// <returns>True if the connection is opened, false otherwise.</returns>
        bool Open(object args);

        /// <summary>
        /// Attempts to close an open connection.
        /// </summary>
        void Close();

        /// <summary>
        /// Is this instance connected to a valid bluetooth device.
        /// </summary>
        bool Connected { get; }

        /// <summary>
        /// Attempts to receive data from the bluetooth interface.
        /// </summary>
        /// <returns>The number of bytes read if successful, -1 on an error.</returns>
        short Receive();

        /// <summary>
        /// Attempts to send data to the bluetooth interface.
        /// </summary>
        /// <param name="buffer">The byte array of data to send via bluetooth.</param>
        /// <param name="size">The number of bytes to send.</param>
        /// <returns>0 or greater representing the number of bytes sent, negative number on error.</returns>
        uint Send(byte[] buffer, uint size);
    }
}
