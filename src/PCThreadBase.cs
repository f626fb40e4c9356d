/*
 * Start runs the subclass's Run on a new thread and returns true.
 */
using System.Threading;

namespace PodiumControl
{
	public abstract class PCThreadBase
	{
		public bool Start()
		{
			new Thread(Run).Start();
			return (true);
		}

		protected abstract void Run();
	}
}
