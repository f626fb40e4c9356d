/*
 * Runs a background logger that writes leveled, timestamped text lines to a log file under the
 * PUBLIC folder. Callers use Trace to queue entries under a lock and signal an event. The Run loop
 * waits on four events: exit, entries ready, log-level change and a five-minute cleanup tick. On
 * each event it drains the queue to the file, saves the new level to the registry, or zips and
 * empties the log once it is large enough. Start must be called before Run so that the file path
 * and level are set.
 */
using System.Reflection;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Globalization;
using System.IO.Compression;

namespace PodiumControl
{
	public class PCThreadUtilLogger : PCThreadBase
	{
		/// <summary>
		/// This is the single shared instance; the constructor is private, so no other instance can
		/// be made.
		/// </summary>
		public static PCThreadUtilLogger Instance = new PCThreadUtilLogger();

		private string                   m_LogFile        = null;
		private Timer                    m_LogFileCleanTimer = null;

		/// <summary>
		/// Trace calls enqueue onto this queue and Run dequeues from it, so every access goes
		/// through m_Lock.
		/// </summary>
		private Queue<LOG>               m_LogCollection  = new Queue<LOG>();
		private Object                   m_Lock           = new Object();

		/// <summary>
		/// The slot order sets what each WaitAny index means in Run. When several events are
		/// signaled, WaitAny returns the lowest index, so exit wins over pending entries.
		/// </summary>
		private WaitHandle[]             m_EventsAll      = new WaitHandle[4];
		private AutoResetEvent           m_EventLogReady  = new AutoResetEvent(false);
		private AutoResetEvent           m_EventExit      = new AutoResetEvent(false);
		private AutoResetEvent           m_EventLogLevelChange = new AutoResetEvent(false);
        private AutoResetEvent           m_EventLogFileClean = new AutoResetEvent(false);

		/// <summary>
		/// This is a bit mask of enabled levels. Trace keeps a message only when its level shares a
		/// bit with this mask.
		/// </summary>
		private int                      m_LogLevel = LOG_LEVEL.ERROR;
		private int                      m_LogLevelExposed;
		public	int                      LogLevelExposed
		{
			get { return m_LogLevelExposed; }
			// The new value takes effect only when Run handles the change event and copies it into
			// m_LogLevel. Until then, Trace still filters with the old mask.
			set { m_LogLevelExposed = value; m_EventLogLevelChange.Set(); }
		}

		private struct LOG
		{
			public string	String;
			public int		Level;
		}

		private PCThreadUtilLogger()
		{
			m_EventsAll[0] = m_EventExit;
			m_EventsAll[1] = m_EventLogReady;
			m_EventsAll[2] = m_EventLogLevelChange;
            m_EventsAll[3] = m_EventLogFileClean;
            // The timer starts in the constructor, before Start. An AutoResetEvent stays signaled
            // until a wait consumes it, so a tick that fires early is handled once Run begins
            // waiting.
            m_LogFileCleanTimer = new Timer(new TimerCallback(PrivateLogCleanerTime), m_EventLogFileClean, 0, (1000 * 60 * 5)); 	// every 5 min check log size and make it zip if > 200MB

		}

		public bool Start()
		{
			String PublicFolder = Environment.GetEnvironmentVariable("PUBLIC");

			if (!Directory.Exists(PublicFolder + FILE.FOLDER_LOGFILE))
				Directory.CreateDirectory(PublicFolder + FILE.FOLDER_LOGFILE);

			m_LogFile = PublicFolder + FILE.LOGFILE;

			m_LogLevel = PrivateRegistryLogLevelValueGet();
			// Setting the property signals the change event before the thread runs. Run's first
			// wait therefore handles it and writes the same level back to the registry.
			LogLevelExposed = m_LogLevel;   // update coolection in UI

			return (base.Start());
		}

		protected override void Run()
		{
			String DateString = DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss.fff", CultureInfo.InvariantCulture);
			String BuildDateString = PrivateBuildDateGet(Assembly.GetExecutingAssembly()).ToShortDateString();

			String LogString = DateString + "\n" +
                                 "                           +------------- FanaLAB START-------------+\n" +
				                 "                           |        FanaLab " + FILE.APP_VERSION + " " + BuildDateString + "   |\n" +
				                 "                           +----------------------------------------------+";
			using (StreamWriter stream = new StreamWriter(m_LogFile, true))
			{
				try { stream.WriteLine(LogString); }
				catch { }
			}

			while (true)
			{
				int i = WaitHandle.WaitAny(m_EventsAll);
				if (0 == i)			// EXIT. end thread
					break;

				if (1 == i)        // log ready
				{
					int LogCount;

					lock (m_Lock)
					{
						LogCount = m_LogCollection.Count;
					}

					// The queue is drained fully on each signal because the AutoResetEvent merges
					// several Set calls into one wakeup. The count is read again under the lock
					// after each dequeue, so entries added meanwhile are written too.
					while (LogCount > 0)
					{
						LOG Log;

						lock (m_Lock)
						{
							Log = m_LogCollection.Dequeue();
							LogCount = m_LogCollection.Count;
						}

						// Each entry is stamped when it is written, not when it was queued, and in
						// UTC, while the start banner uses local time.
						DateString = DateTime.UtcNow.ToString("MM/dd/yyyy HH:mm:ss.fff", CultureInfo.InvariantCulture);

						LogString = DateString + " | " + PrivateLogLevelString(Log.Level) + Log.String;

						try
						{
							using (StreamWriter stream = new StreamWriter(m_LogFile, true))
							{
								stream.WriteLine(LogString);
							}
						}
						catch { }
					}
				}

				if (2 == i)         // log level change
				{
					m_LogLevel = LogLevelExposed;
					PCUtilRegistry.SetRegistryValueCurrentUser(REGISTRY.SUBKEY.WELMENIA, REGISTRY.LOGLEVELKEY, m_LogLevel);
				}
                if (3 == i)         // log_file > 200MB => repace by zip file
                {
                    // A log that is gone or a zip that cannot be written leaves the log as it is
                    // until the next check.
                    try
                    {
                        FileInfo LogFileInfo = new FileInfo(m_LogFile);
                        // The threshold is 200,000,000 bytes.
                        if (LogFileInfo.Length >= (200 * 1000 * 1000))     // replace by zip file
                        {
                            // create zip name
                            string ZipFilename = Path.GetFileNameWithoutExtension(m_LogFile) + "_" + System.DateTime.Now.ToString();
                            // DateTime.Now.ToString() follows the current culture. Colons and
                            // slashes become '-' and spaces become '_' so the result can be used
                            // as a file name.
                            ZipFilename = ZipFilename.Replace(':', '-');
                            ZipFilename = ZipFilename.Replace('/', '-');
                            ZipFilename = ZipFilename.Replace(' ', '_');
                            // The zip is written relative to the current working directory, not
                            // next to the log. ZipArchiveMode.Update creates the file if it does
                            // not exist.
                            string ZipPathFilename = ".\\" + ZipFilename + ".zip";
                            // create zip archive
                            using (ZipArchive Archive = ZipFile.Open(ZipPathFilename, ZipArchiveMode.Update))
                            {
                                // insert the corresponding file
                                Archive.CreateEntryFromFile(
                                    m_LogFile,
                                    Path.GetFileName(m_LogFile),
                                    CompressionLevel.Optimal);
                            }
                            // cleanup log file => empty
                            File.WriteAllBytes(m_LogFile, new byte[0]);
                        }
                    }
                    catch { }
                }
            }
        }

		public void Trace(int Level, String String)
		{
			// For example, with the mask set to ERROR only, an INFO message is dropped here and
			// never queued.
			if (0 != (Level & m_LogLevel))
			{
				LOG Log;
				Log.Level  = Level;
				Log.String = String;

				lock (m_Lock)
				{
					m_LogCollection.Enqueue(Log);
				}

				m_EventLogReady.Set();
			}
		}

		public void Close()
		{
			m_EventExit.Set();
		}

		private int PrivateRegistryLogLevelValueGet()
		{
			int Value = 0;

			// Open the key and return the value.
			if (!PCUtilRegistry.GetRegistryValueCurrentUser(REGISTRY.SUBKEY.WELMENIA, REGISTRY.LOGLEVELKEY, ref Value))
			{
				// When the value cannot be read, it is created with ERROR, and ERROR is returned.
				PCUtilRegistry.CreateRegistryValueCurrentUser(REGISTRY.SUBKEY.WELMENIA, REGISTRY.LOGLEVELKEY, LOG_LEVEL.ERROR);
				return (LOG_LEVEL.ERROR);
			}

			return (Value);
		}

		/// <summary>
		/// The ERROR tag is tested on its own, but the else-if chain adds at most one of the other
		/// tags: the first that matches. ERROR|INFO gives "ERROR | INFO | ", a level with both
		/// THREAD_DEVICE_WHEEL and XML gives only "THREAD_DEVICE_WHEEL | ", and zero gives "".
		/// </summary>
		private String PrivateLogLevelString( int LogLevel )
		{
			String String = "";

			if ( 0 != (LogLevel & LOG_LEVEL.ERROR) )
				String += "ERROR | ";

		 	if ( 0 != (LogLevel & LOG_LEVEL.THREAD_DEVICE_WHEEL) )
				String += "THREAD_DEVICE_WHEEL | ";
			else
			if ( 0 != (LogLevel & LOG_LEVEL.THREAD_GAME_TELEMETRY) )
				String += "THREAD_GAME_TELEMETRY | ";
			else
			if ( 0 != (LogLevel & LOG_LEVEL.THREAD_GAME_DETECTOR) )
				String += "THREAD_GAME_DETECTOR | ";
			else
			if ( 0 != (LogLevel & LOG_LEVEL.THREAD_NET_GAME_TELEMETRY) )
				String += "THREAD_NET_GAME_TELEMETRY | ";
			else
			if ( 0 != (LogLevel & LOG_LEVEL.THREAD_NET_LISTENER) )
				String += "THREAD_NET_LISTENER | ";
			else
			if ( 0 != (LogLevel & LOG_LEVEL.THREAD_NET_RECEIVER) )
				String += "THREAD_NET_RECEIVER | ";
			else
			if ( 0 != (LogLevel & LOG_LEVEL.THREAD_NET_TRANSMITTER) )
				String += "THREAD_NET_TRANSMITTER | ";
			else
			if ( 0 != (LogLevel & LOG_LEVEL.CLIENT_CONNECTION_MANAGER) )
				String += "CLIENT_CONNECTION_MANAGER | ";
			else
			if ( 0 != (LogLevel & LOG_LEVEL.UI_LISTBOX_GAMES) )
				String += "UI_LISTBOX_GAMES | ";
			else
			if ( 0 != (LogLevel & LOG_LEVEL.XML) )
				String += "XML | ";
			else
			if ( 0 != (LogLevel & LOG_LEVEL.INFO) )
				String += "INFO | ";

			return String;
		}

        /// <summary>
        /// Runs on a thread-pool thread. It only signals the event passed as timer state, so the
        /// zip work stays on the logger thread.
        /// </summary>
        private void PrivateLogCleanerTime(object StateInfo)    // call this method every 5min => set event => check if log file > 200MB => create zip and cleanup log file
        {
            ((AutoResetEvent)StateInfo).Set();
        }

        /// <summary>
        /// Reads the PE linker timestamp. The Int32 at byte 60 gives the PE header offset, and the
        /// seconds since 1970 lie 8 bytes past it. Only the first 2048 bytes are read, so both
        /// values must fall in that range or BitConverter throws. The result is in UTC.
        /// </summary>
        private System.DateTime PrivateBuildDateGet(Assembly PodiumAssembly)
		{
			const int c_PeHeaderOffset = 60;
			const int c_LinkerTimestampOffset = 8;
			var buffer = new byte[2048];

			using (var stream = new FileStream(PodiumAssembly.Location, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				stream.Read(buffer, 0, buffer.Length);

			var offset = BitConverter.ToInt32(buffer, c_PeHeaderOffset);
			var secondsSince1970 = BitConverter.ToInt32(buffer, offset + c_LinkerTimestampOffset);
			var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

			return epoch.AddSeconds(secondsSince1970);
		}
	}
}
