/*
 * Reports whether Wi-Fi is enabled and the connected SSID, with property-change notification.
 */
using System.ComponentModel;

namespace RenviRio.Communication
{
    public interface IWifiInfo : INotifyPropertyChanged
    {
        bool WifiEnabled { get; }
        string ConnectedSSID { get; }
    }
}
