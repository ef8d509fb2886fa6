/*
 * Fetches text documents from a device through a UnifiedIODotNET address built from either an IP
 * address or a port name. VerifyAddress must run first, because it builds and caches the address
 * that GetLedmData uses. Until then, every fetch returns an empty string. GetLedmData sends an
 * HTTP GET on the port-8080 stream and returns the response body, mapping every failure to an
 * empty string.
 */
using System;

using VellaTia.Common;
using UnifiedIODotNET;

namespace VellaTia.Harvesters
{
    public class UnifiedLedmIo : ILedmIo
    {
        private const string Method = "GET";
        private const string ContentType = "text/xml";
        private Address _address;

        public UnifiedLedmIo(UnifiedLedmSource source, string host)
        {
            Source = source;
            BaseHost = host;
        }

        public string BaseHost { get; set; }
        public UnifiedLedmSource Source { get; set; }

        public object VerifyAddress()
        {
            // A Source other than Net or Usb leaves any earlier address in place and returns it.
            switch (Source)
            {
                case UnifiedLedmSource.Net:
                    _address = Address.CreateAddressFromIPAddress(BaseHost);
                    break;
                case UnifiedLedmSource.Usb:
                    _address = Address.CreateAddressFromPortName(BaseHost);
                    break;
            }

            return _address;
        }

        public string GetLedmData(string ledmFilePath)
        {
            try
            {
                if (_address == null)
                {
                    return string.Empty;
                }

                HTTPRequest request = _address.CreateHTTPRequest(StreamType.Port8080);
                if (request == null)
                {
                    return string.Empty;
                }
                request.SetMethod(Method);
                request.SetContentType(ContentType);
                // Ensures a leading slash, so "a/b.xml" becomes "/a/b.xml". An empty or null path
                // throws here, and the catch turns that into an empty result.
                request.SetURI(string.Format("{0}{1}", ledmFilePath.Substring(0, 1) == "/" ? string.Empty : "/",
                                             ledmFilePath));
                HTTPResponse response = request.GetResponse();
                if (response == null)
                {
                    return string.Empty;
                }
                return response.GetContent();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
