/*
 * Fetches a harvester template for a product query and deserializes the JSON reply into a
 * HarvesterTemplate; the constructor hands the WebService base an endpoint derived from the given
 * base URI.
 */
using System;
using Newtonsoft.Json;
using VellaTia.Common;

namespace VellaTia.Controller
{
	public class HarvesterTemplateService : WebService, IHarvesterTemplateService
	{
		public HarvesterTemplateService(Uri baseUri)
			: base(BuildHtsUri(baseUri))
		{
		}

		public HarvesterTemplate GetHarvesterTemplates(string productQuery)
		{
			string jsonString = GetResponse(productQuery);

			return JsonConvert.DeserializeObject<HarvesterTemplate>(jsonString);
		}


		private static Uri BuildHtsUri(Uri baseUri)
		{
			UriBuilder builder = new UriBuilder(baseUri);
			// Appending keeps the base URI's own path, so a base path of "/api" yields
			// "/api/solutions/harvestertemplate".
			builder.Path = baseUri.AbsolutePath + "/solutions/harvestertemplate";
			return builder.Uri;
		}
	}
}
