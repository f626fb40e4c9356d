using System.Threading;
using PodiumControl;

namespace PodiumControlExample
{
	// The caller's part: start the logger, trace through the level mask, widen the level, close.
	static class Program
	{
		static void Main()
		{
			PCThreadUtilLogger Logger = PCThreadUtilLogger.Instance;
			Logger.Start();

			Logger.Trace(LOG_LEVEL.ERROR, "kept under the current level");
			Logger.Trace(LOG_LEVEL.INFO, "filtered out unless INFO is in the current level");

			Logger.LogLevelExposed = LOG_LEVEL.ERROR | LOG_LEVEL.INFO | LOG_LEVEL.XML;
			Thread.Sleep(500);  // the logger thread takes the new level

			Logger.Trace(LOG_LEVEL.INFO, "kept after the level change");
			Logger.Trace(LOG_LEVEL.ERROR | LOG_LEVEL.XML, "two bits, two tags");

			Thread.Sleep(500);  // queued messages are dropped on close
			Logger.Close();
		}
	}
}
