/*
 * Pairs a product instance and event details with solutions grouped by string key, each group a
 * list of untyped objects.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SolutionsFrameworkService.Models
{
    public class ProductSolution
    {
        public string ProductInstance { get; set; }
        public Dictionary<string, List<object>> Solutions { get; set; }
        public string EventDetails { get; set; }
    }
}
