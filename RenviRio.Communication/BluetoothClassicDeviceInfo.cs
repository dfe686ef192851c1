using System;
namespace RenviRio.Communication
{
    /// <summary>
    /// This class is used to store Bluetooth Classic default connection information.
    /// </summary>
    public class BluetoothClassicDeviceInfo
    {
        /// <summary>
        /// Bluetooth name value
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Bluetooth Mac Address
        /// </summary>
        public string MacAddress { get; set; }

        /// <summary>
        /// Bluetooth bonded boolean
        /// </summary>
        public bool IsBound { get; set; }

        /// <summary>
		/// Bluetooth Connected boolean
		/// </summary>
        public bool IsConnected { get; set; }

        /// <summary>
        /// Indicates whether this device matches the connection filter.
        /// </summary>
        public bool MatchesFilter { get; set; }

        /// <summary>
        /// Text Protocol terminal escape sequence.
        /// </summary>
        public string[] ProtocolStrings { get; set; }

        /// <summary>
        /// Equals override based on the == operator
        /// </summary>
        /// <param name="obj">Object being compared to</param>
        /// <returns>True if the objects are equal based on the '==' operator below</returns>
        public override bool Equals(object obj)
        {
            // The cast is to object so that the overloaded == below is not called with a null
            // operand.
            var other = obj as BluetoothClassicDeviceInfo;
            if((object)other == null) 
                return false;

            // Equality covers only MacAddress and Name. IsBound, IsConnected, MatchesFilter and
            // ProtocolStrings are ignored.
            return this == other;
        }

        /// <summary>
        /// This override compares the MacAddress and Name for equality.
        /// </summary>
        /// <param name="p1">First BluetoothClassicDevice to compare</param>
        /// <param name="p2">2nd BluetoothClassicDevice to compare</param>
        /// <returns>True if both MacAddress and Name are equal, or both operands are null</returns>
        public static bool operator ==(BluetoothClassicDeviceInfo p1, BluetoothClassicDeviceInfo p2)
        {
            // A null operand equals only another null.
            if ((object)p1 == null || (object)p2 == null)
                return (object)p1 == (object)p2;
            return p1.MacAddress == p2.MacAddress && p1.Name == p2.Name;
        }

        /// <summary>
        /// Not equals operator override
        /// </summary>
        /// <param name="p1">First BluetoothClassicDevice to compare</param>
        /// <param name="p2">2nd BluetoothClassicDevice to compare</param>
        /// <returns>False if the ==(BluetoothClassicDeviceInfo p1, BluetoothClassicDeviceInfo p2) is false</returns>
        public static bool operator !=(BluetoothClassicDeviceInfo p1, BluetoothClassicDeviceInfo p2)
        {
            return (!(p1 == p2));
        }

        /// <summary>
        /// Hash Code override based on MacAddress and Name.
        /// </summary>
        /// <returns>MacAddress and Name combined Hash Code</returns>
        public override int GetHashCode()
        {
            // This must stay consistent with == for Distinct and hashing to work. A null
            // MacAddress or Name counts as 0.
            return (this.MacAddress?.GetHashCode() ?? 0) ^ (this.Name?.GetHashCode() ?? 0);
        }

        /// <summary>
        /// This function will return all the relevant data about this object as a string
        /// </summary>
        /// <returns>This Objects data as a string</returns>
        public override string ToString()
        {
            // ProtocolStrings is left out of the text.
            return string.Format("Name:{0}, Address:{1}, IsBound:{2}, IsConnected: {3}, MatchesFilter:{4}",
                Name, MacAddress, IsBound, IsConnected, MatchesFilter);
        }
    }
}
