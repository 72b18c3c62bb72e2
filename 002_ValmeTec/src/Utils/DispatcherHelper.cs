/*
 * Records the dispatcher of whichever thread calls Initialize, exposed as UIDispatcher.
 */
using System.Windows.Threading;


namespace ValmeTec.Utils
{
	public class DispatcherHelper
	{
		public static void Initialize ()
		{
			UIDispatcher = Dispatcher.CurrentDispatcher;
		}

		public static Dispatcher UIDispatcher { get; private set; }
	}
}
