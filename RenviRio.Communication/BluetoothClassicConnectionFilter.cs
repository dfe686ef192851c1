using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace RenviRio.Communication {
    /// <summary>
    /// Container for all bluetooth connection data including Bluetooth name, MacAddress  ect...
    /// </summary>
    public class BluetoothClassicConnectionFilter {
        /// <summary>
        /// This is a list of names to match devices against.  An empty string will not be used.  If a name partially 
        /// matches the beginning of the reported device name starts with will match. 
        /// </summary>
        public List<string> NameStartsWith { get; set; }
        
        /// <summary>
        /// This is the list of mac addresses to match device against.  An empty String will not be used.  If a name 
        /// also exists and matches the NameStartsWithList it will be used as well. 
        /// </summary>
        public List<string> MacAddress { get; set; }

        /// <summary>
        /// Shows if this filter has any valid entries and should be used to filter against.
        /// </summary>
        /// <returns>True if either the NameStartsWith or MacAddress properties have at least 1 valid string. False if
        /// neither do.</returns>
        public bool HasValidFilters() {
            // A list that is null, empty, or holds only empty strings counts as no filter. With
            // neither list valid, every device passes.
            return IsValidFilter(NameStartsWith) || IsValidFilter(MacAddress);
        }

        /// <summary>
        /// Validates the list of strings passed in has at least 1 string element that is not empty.
        /// </summary>
        /// <param name="filter">The list of strings to check</param>
        /// <returns>True if the list has at least 1 non-empty string element, false if otherwise</returns>
        public static bool IsValidFilter(List<string> filter) {
            // This is true when at least one entry is non-null and non-empty. A list such as {"",
            // null} is false.
            return filter != null && filter.Count(x => !string.IsNullOrEmpty(x)) > 0;
        }

        /// <summary>
        /// This function will filter the list of BluetoothClassicDeviceInfo objects down to the ones that match a valid filter
        /// </summary>
        /// <param name="inputList">The list of BluetoothClassicDeviceInfo to filter</param>
        /// <returns>A filtered list from the one passed in.</returns>
        public IList<BluetoothClassicDeviceInfo> FilterDevices(IList<BluetoothClassicDeviceInfo> inputList) { 
            // With no valid filter the same list instance is returned, not a copy.
            if (!HasValidFilters()) return inputList;

            List<BluetoothClassicDeviceInfo> matchingList = new List<BluetoothClassicDeviceInfo>();

            // Empty entries are passed over, as StartsWith("") would match every name; a device
            // without a name matches no name filter.
            if (IsValidFilter(NameStartsWith)) {
                foreach (string filter in NameStartsWith.Where(x => !string.IsNullOrEmpty(x)))
                    matchingList.AddRange(inputList.Where(x => x.Name?.StartsWith(filter) == true).ToList());
            }

            // MAC addresses use exact, case-sensitive string equality. "AA:BB" does not match
            // "aa:bb".
            if (IsValidFilter(MacAddress)) {
                foreach (string filter in MacAddress)
                    matchingList.AddRange(inputList.Where(x => x.MacAddress == filter).ToList());
            }
            
            // A device matched by both a name and a MAC filter is added twice. Distinct relies on
            // the Equals/GetHashCode override, which compares name and MAC.
            return matchingList.Distinct().ToList();
        }

        /// <summary>
        /// This function uses the valid filter objects to check against the passed in values.
        /// </summary>
        /// <param name="name">The bluetooth name to check</param>
        /// <param name="macAddress">The Mac Address to check</param>
        /// <returns>True if any of the valid filter parameters match, false if otherwise</returns>
        public bool DoesNameOrMacAddressMatchFilter(string name, string macAddress)
        {
            // Same rule as FilterDevices: with no valid filter, every name and address is
            // accepted.
            if (!HasValidFilters()) return true;

            // Empty entries and a null name match nothing, as in FilterDevices.
            if (IsValidFilter(NameStartsWith))
            {
                foreach (string filter in NameStartsWith.Where(x => !string.IsNullOrEmpty(x)))
                    if (name?.StartsWith(filter) == true) return true;
            }

            if (IsValidFilter(MacAddress))
            {
                foreach (string filter in MacAddress)
                    if (filter == macAddress) return true;
            }

            // This is reached only when valid filters exist and none of them matched.
            return false;
        }

        /// <summary>
        /// Displays the filters used as a string.
        /// </summary>
        /// <returns>A string containing the filter names used.</returns>
        public override string ToString() {
            // An invalid list prints as "None". A valid list is joined in full, including any
            // empty entries.
            string name = (IsValidFilter(NameStartsWith) ? string.Join(",", NameStartsWith) : "None");
            string macAddress = (IsValidFilter(MacAddress) ? string.Join(",", MacAddress) : "None");
            return "NameStartsWith: " + name + ", MacAddress: " + macAddress;
        }
    }
}
