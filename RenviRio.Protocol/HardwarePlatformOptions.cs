namespace RenviRio.Protocol
{
}
