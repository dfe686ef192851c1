/*
 * A predicate over protocol packets: Apply returns true or false for each packet.
 */
using RenviRio.Protocol;

namespace RenviRio.Communication
{
    public interface IPacketFilter
    {
        bool Apply(Packet packet);
    }
}
