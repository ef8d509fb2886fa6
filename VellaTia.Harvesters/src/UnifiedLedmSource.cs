/*
 * Chooses whether UnifiedLedmIo reads its host as an IP address or as a port name.
 */
namespace VellaTia.Harvesters
{
    public enum UnifiedLedmSource
    {
        Net,
        Usb
    }
}
