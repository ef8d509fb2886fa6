namespace SolutionsFrameworkService.Controllers
{
    /// <summary>
    /// Implemented by the parameters of scans whose work can be forced to run again through the Force flag.
    /// </summary>
    interface IForceable
    {
        bool Force { get; set; }
    }
}
