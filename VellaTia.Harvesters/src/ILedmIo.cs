/*
 * Abstracts resolving a device address and fetching text data by path.
 */
namespace VellaTia.Harvesters
{
    public interface ILedmIo
    {
        object VerifyAddress();
        string GetLedmData(string ledmFilePath);
    }
}
