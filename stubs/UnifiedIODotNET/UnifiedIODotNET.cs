// Stand-in for the device I/O library (a device can't be had here): an address is a folder
// $STANDIN_DATA/ledm/<host or port name>, and a request for a path reads the file under it.
using System;
using System.IO;

namespace UnifiedIODotNET
{
    public enum StreamType
    {
        Port8080
    }

    public class Address
    {
        private readonly string _folder;

        private Address(string folder)
        {
            _folder = folder;
        }

        public static Address CreateAddressFromIPAddress(string host)
        {
            return Create(host);
        }

        public static Address CreateAddressFromPortName(string port)
        {
            return Create(port);
        }

        private static Address Create(string name)
        {
            var world = Environment.GetEnvironmentVariable("STANDIN_DATA");
            if (string.IsNullOrEmpty(world) || string.IsNullOrEmpty(name))
                return null;
            var folder = Path.Combine(Path.Combine(world, "ledm"), name);
            return Directory.Exists(folder) ? new Address(folder) : null;
        }

        public HTTPRequest CreateHTTPRequest(StreamType streamType)
        {
            return new HTTPRequest(_folder);
        }
    }

    public class HTTPRequest
    {
        private readonly string _folder;
        private string _uri;

        internal HTTPRequest(string folder)
        {
            _folder = folder;
        }

        public void SetMethod(string method)
        {
        }

        public void SetContentType(string contentType)
        {
        }

        public void SetURI(string uri)
        {
            _uri = uri;
        }

        public HTTPResponse GetResponse()
        {
            var file = Path.Combine(_folder, (_uri ?? string.Empty).TrimStart('/'));
            return File.Exists(file) ? new HTTPResponse(File.ReadAllText(file)) : null;
        }
    }

    public class HTTPResponse
    {
        private readonly string _content;

        internal HTTPResponse(string content)
        {
            _content = content;
        }

        public string GetContent()
        {
            return _content;
        }
    }
}
