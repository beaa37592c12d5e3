// Stand-in for the RFID reader device: the status the reader answers a tag command with.
namespace RfidReaderDevice
{
    public enum TagStatus
    {
        Ok,
        NoTag,
        BlockNotAvailable,
        ReadProtected,
        WrongPassword,
    }
}
