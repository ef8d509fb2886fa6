/*
 * Calls two REST endpoints under one base URI through RestSharp. IdentifyProducts posts the
 * parameters as JSON and pairs each device in pk with the product at the same position in the
 * reply. CallSoftwareLookupService sends a GET whose query carries only the non-empty lookup
 * fields, and returns the deserialized list.
 */
using System;
using System.Collections.Generic;
using RestSharp;
using SolutionsFrameworkService.Models;

namespace SolutionsFrameworkService.Utility
{
    public class ProductIdentificationClient
    {
        private Uri _basePidsUri;
        public ProductIdentificationClient(Uri basePidsUri)
		{
            _basePidsUri = basePidsUri;
		}

        public List<IdentificationResult> IdentifyProducts(PidsPostParams pidsArg)
        {
            // A new client is built on every call from the stored base URI.
            var restClient = new RestClient(_basePidsUri.ToString());
            var restRequest = new RestRequest("Solutions/ProductIdentification", Method.POST) { RequestFormat = DataFormat.Json };
            restRequest.AddBody(pidsArg);

            // Only the deserialized Data is used from the response.
            var identifiedProductList = restClient.Execute<List<IdentifiedProduct>>(restRequest).Data;
            var identificationResultList = new List<IdentificationResult>();

            var index = 0;
            // Pairing is purely by position: the n-th entry of pk is matched with the n-th
            // returned product, so the reply must follow the order of the request.
            foreach (var device in pidsArg.pk)
            {
                identificationResultList.Add(new IdentificationResult
                    {
                        DeviceDetection = device,
                        ProductIdentification = identifiedProductList[index]
                    });
                index++;
            }
            
			return identificationResultList;
        }

        public IEnumerable<SwlsObject> CallSoftwareLookupService(PitArgs swlsArgs)
        {
            var restClient = new RestClient(_basePidsUri.ToString());
            var restRequest = new RestRequest("solutions/software", Method.GET) { RequestFormat = DataFormat.Json };
            AddParamIfNotNull("ProductNumber", swlsArgs.ProductNumber, restRequest);
            AddParamIfNotNull("FriendlyName", swlsArgs.FriendlyName, restRequest);
            AddParamIfNotNull("ClientName", swlsArgs.Client, restRequest);
            // These four parameters are sent under lowercase names, unlike the three above.
            AddParamIfNotNull("lc", swlsArgs.LC, restRequest);
            AddParamIfNotNull("cc", swlsArgs.CC, restRequest);
            AddParamIfNotNull("pid", swlsArgs.PID, restRequest);
            AddParamIfNotNull("os", swlsArgs.OS, restRequest);
            
            var swlsResult = restClient.Execute<List<SwlsObject>>(restRequest);
            var swlsDataObjectList = swlsResult.Data;

            return swlsDataObjectList;
        }

        private void AddParamIfNotNull(string key, string value, RestRequest request)
        {
            // Null and empty values are both left out. For example, an empty OS adds no os
            // parameter at all.
            if (String.IsNullOrEmpty(value))
                return;

            request.AddParameter(key, value);
        }
    }
}
