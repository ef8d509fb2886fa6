using VellaTia.Common;

namespace VellaTia.Harvesters{
	/// <summary>
	/// Creates <see cref="IHarvester"/> objects.
	/// </summary>
	public class HarvesterFactory : Factory<IHarvester>{

	}
}
