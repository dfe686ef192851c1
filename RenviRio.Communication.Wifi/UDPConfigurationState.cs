/*
 * States of a UDP configuration request, from unrequested to confirmed or denied.
 */
namespace RenviRio.Communication.Wifi
{
    public enum UDPConfigurationState
    {
        NotRequested = 0,
        ConfiguredLocally = 1,
        RequestedNoReply = 2,
        ConfirmedConfiguration = 3,
        DeniedConfiguration = 4
    }
}
