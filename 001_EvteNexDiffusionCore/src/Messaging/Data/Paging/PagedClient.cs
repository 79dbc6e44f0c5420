/*
 * A class with a single empty constructor and no state.
 */
namespace EvteNex.DiffusionCore.Messaging.Data.Paging
{
	public class PagedClient
	{
		public PagedClient()
		{
		}
	}
}
