/*
 * Groups an error message with the device detection result and the identified product.
 */
namespace SolutionsFrameworkService.Models
{
    public class IdentificationResult
    {
        public string ErrorMessage { get; set; }
        public DeviceResult DeviceDetection { get; set; }
        public IdentifiedProduct ProductIdentification { get; set; }
    }
}
