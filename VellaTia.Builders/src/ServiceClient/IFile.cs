/*
 * A named text file that OCVClient can upload.
 */
namespace VellaTia.Builders.ServiceClient
{
    public interface IFile
    {
        string Text { get; set; }
        string Name { get; set; }
    }
}
