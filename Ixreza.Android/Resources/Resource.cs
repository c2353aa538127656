/*
 * Refreshes Android resource ID values when Resource is first used, suppressing
 * missing-documentation warnings.
 */
#pragma warning disable 1591

namespace Ixreza.Droid
{
	public partial class Resource
	{
		/// <summary>
		/// Runs once, before any static Resource member is first accessed.
		/// </summary>
		static Resource()
		{
Android.Runtime.ResourceIdManager.UpdateIdValues();
		}
	}
}
#pragma warning restore 1591
