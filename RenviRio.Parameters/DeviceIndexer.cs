/*
 * Assigns controller indexes to connected devices and keeps forward and reverse dictionaries
 * between the two. AddDevices rebuilds both dictionaries in two passes. In the first pass, each
 * device is tested against every DeviceIndexMap, by exact identifier string or, when that is
 * empty, by regex, and takes the first matching index that is still free. In the second pass,
 * unmatched devices get one past the highest index in use, or 0 if none is in use. GetIndex and
 * GetDevice read the dictionaries, and UpdateIndexNameMaps swaps in a new map list and rebuilds
 * them.
 */
using RenviRio.Communication;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.ComTypes;
using System.Text.RegularExpressions;
using Common.Logging;
using Common.Tools;
using System.Linq;

namespace RenviRio.Parameters
{
    public class DeviceIndexer : IDeviceIndexer
    {
        private readonly Dictionary<IDeviceConnection, uint> _deviceIndexLookUp;
        private readonly Dictionary<uint, IDeviceConnection> _deviceIndexReverseLookUp;
        private List<DeviceIndexMap> _indexNameMaps;
        private readonly ILog _log;
        

        public DeviceIndexer(List<DeviceIndexMap> indexNameMaps, ILogProvider logProvider)
        {
            _log = logProvider.GetLogger<DeviceIndexer>();
            _deviceIndexLookUp = new Dictionary<IDeviceConnection, uint>();
            _deviceIndexReverseLookUp = new Dictionary<uint, IDeviceConnection>();
            _indexNameMaps = indexNameMaps;

            
        }

        public void AddDevices(List<IDeviceConnection> devices)
        {
            // Both dictionaries are cleared, so each call reassigns every index from scratch, and
            // any device left out of the list loses its index.
            _deviceIndexLookUp.Clear();
            _deviceIndexReverseLookUp.Clear();

            foreach (var device in devices)
            {
                foreach(var indexMap in _indexNameMaps)
                {
                    bool isMatch;
                    if (!string.IsNullOrEmpty(indexMap.IdentifierString))
                    {
                        isMatch = GetDeviceIdentifierString(device, indexMap) == indexMap.IdentifierString;
                    }
                    else
                    {
                        // Used when IdentifierString is null or empty; the regex may match
                        // anywhere in the identifier, and a null IdentifierRegex makes
                        // Regex.IsMatch throw ArgumentNullException.
                        isMatch = Regex.IsMatch(GetDeviceIdentifierString(device, indexMap), indexMap.IdentifierRegex);
                    }

                    // Both checks keep the mapping one-to-one: a device keeps the first map that
                    // matched it, and an index claimed by an earlier device is skipped, so a later
                    // device matching the same map falls through to default numbering.
                    if (isMatch && !_deviceIndexLookUp.ContainsKey(device) && !_deviceIndexReverseLookUp.ContainsKey(indexMap.ControllerIndex))
                    {
                        _deviceIndexLookUp.Add(device, indexMap.ControllerIndex);
                        _deviceIndexReverseLookUp.Add(indexMap.ControllerIndex, device);

                        if (_log.IsInfoEnabled)
                        {
                            _log.Info($"Index {indexMap.ControllerIndex} mapped to {device.DeviceInformation.DeviceName} from DeviceMaps");
                        }
                    }
                }
            }

            // Runs only after every map has been applied, so a default index is handed out only
            // after all mapped devices have claimed theirs.
            foreach (var device in devices)
            {
                if (!_deviceIndexLookUp.ContainsKey(device))
                {
                    uint newIndex = 0;

                    // The count check keeps Max from running on an empty key set, where it would
                    // throw. Example: if maps assigned 2 and 5, the next unmatched device gets 6
                    // and the one after it gets 7.
                    if (_deviceIndexLookUp.Count > 0)
                    {
                        newIndex = _deviceIndexReverseLookUp.Keys.Max() + 1;
                    }

                    _deviceIndexLookUp.Add(device, newIndex);
                    _deviceIndexReverseLookUp.Add(newIndex, device);

                    if (_log.IsInfoEnabled)
                    {
                        _log.Info($"Index {newIndex} mapped to {device.DeviceInformation.DeviceName} by default");
                    }
                }
            }
        }

        private string GetDeviceIdentifierString(IDeviceConnection device, DeviceIndexMap map)
        {
            string resultString = string.Empty;

            // Any other IdentifierType yields the empty string, which can never equal a non-empty
            // IdentifierString.
            switch(map.IdentifierType)
            {
                case DeviceIdentifier.Address:
                    resultString = device.Address.ToString();
                    break;
                case DeviceIdentifier.DeviceName:
                    resultString = device.DeviceInformation.DeviceName;
                    break;
                case DeviceIdentifier.SerialNumber:
                    resultString = device.DeviceInformation.SerialNumber;
                    break;
                case DeviceIdentifier.SoftwarePartNumber:
                    resultString = device.DeviceInformation.PartNumber.ToString();
                    break;
            }

            return resultString;
        }

        /// <summary>
        /// Returns 0 for an unknown device, the same value as a device really assigned index 0, so
        /// the result alone cannot tell the two apart.
        /// </summary>
        public uint GetIndex(IDeviceConnection device)
        {
            uint index = 0;
            _deviceIndexLookUp.TryGetValue(device, out index);
            return index;
        }

        /// <summary>
        /// Returns null when no device holds the index.
        /// </summary>
        public IDeviceConnection GetDevice(uint index)
        {
            IDeviceConnection device = null;
            _deviceIndexReverseLookUp.TryGetValue(index, out device);
            return device;
        }

        /// <summary>
        /// Takes the new list in place of the old one, which is left as its holder has it, then
        /// remaps every connected device.
        /// </summary>
        public void UpdateIndexNameMaps(List<DeviceIndexMap> indexNameMaps, List<IDeviceConnection> connectedDevices)
        {
            _indexNameMaps = indexNameMaps;
            AddDevices(connectedDevices);
        }
    }
}
