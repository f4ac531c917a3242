/*
 * Contract for sending and receiving raw byte blocks, each reporting success.
 */
namespace CalbeRel.LocatorCommunications
{
    public interface ICommsChannel
    {
        bool writeToChannel(byte[] data);
        bool readFromChannel(out byte[] data); 
    }
}
