/*
 * Tests the singleton logger through the log file and registry value it writes. The fixture points
 * PUBLIC at a fresh temp folder, removes the saved level and starts the logger. The ordered tests
 * then poll, because writes happen on the logger thread. Two tests start a second logger in its
 * own application domain on an oversized log, to check what happens to it at start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace PodiumControl.Tests
{
	// The logger is a process-wide singleton whose thread starts once: the fixture starts it, the tests
	// run in the order they are written, and Close comes last.
	public class InDeclarationOrder : ITestCaseOrderer
	{
		public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> TestCases) where T : ITestCase
		{
			// The written order comes from sorting by each method's metadata token.
			return TestCases.OrderBy(TestCase => TestCase.TestMethod.Method.ToRuntimeMethod().MetadataToken);
		}
	}

	public class LoggerFixture : IDisposable
	{
		/// <summary>
		/// A new GUID-named temp folder for each fixture, so one run's files don't mix with
		/// another's.
		/// </summary>
		public readonly string Public = NewPublicFolder();

		public static string NewPublicFolder()
		{
			return Path.Combine(Path.GetTempPath(), "podium-" + Guid.NewGuid());
		}

		private static void DeleteLogLevel()
		{
			// CreateSubKey makes sure the key exists, and false makes deleting a missing value no
			// error.
			using (RegistryKey Key = Registry.CurrentUser.CreateSubKey(REGISTRY.SUBKEY.WELMENIA))
				Key.DeleteValue(REGISTRY.LOGLEVELKEY, false);
		}

		public LoggerFixture()
		{
			// PUBLIC is set and the level removed before Start, because the first test expects
			// Start to write the default level back.
			Environment.SetEnvironmentVariable("PUBLIC", Public);
			DeleteLogLevel();
			PCThreadUtilLogger.Instance.Start();
		}

		public void Dispose()
		{
			Directory.Delete(Public, true);
			DeleteLogLevel();
		}
	}

	[TestCaseOrderer("PodiumControl.Tests.InDeclarationOrder", "Tests")]
	public class PCThreadUtilLoggerTests : IClassFixture<LoggerFixture>
	{
		private readonly string m_LogFile;

		public PCThreadUtilLoggerTests(LoggerFixture Fixture)
		{
			m_LogFile = Fixture.Public + FILE.LOGFILE;
		}

		private static string WaitForText(string FileName, string Text)
		{
			string Content = "";
			// Up to 100 tries with a 100 ms sleep after each, about ten seconds in all.
			// FileShare.ReadWrite lets the read go ahead while the logger holds the file open for
			// writing.
			for (int Try = 0; Try < 100 && !Content.Contains(Text); Try++, Thread.Sleep(100))
			{
				if (File.Exists(FileName))
					using (StreamReader Reader = new StreamReader(new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
						Content = Reader.ReadToEnd();
			}
			// If the text never appears, this fails and shows the last content read.
			Assert.Contains(Text, Content);
			return Content;
		}

		private static int RegistryLogLevel()
		{
			int Value = 0;
			// Asserts that the value exists as an int, so a missing level fails here instead of
			// reading as 0.
			Assert.True(PCUtilRegistry.GetRegistryValueCurrentUser(REGISTRY.SUBKEY.WELMENIA, REGISTRY.LOGLEVELKEY, ref Value));
			return Value;
		}

		[Fact]
		public void StartCreatesFolderWritesBannerAndDefaultLevel()
		{
			WaitForText(m_LogFile, " " + FILE.APP_VERSION + " ");
			Assert.Equal(LOG_LEVEL.ERROR, RegistryLogLevel());
		}

		[Fact]
		public void TraceWritesOnlyLevelsInTheMask()
		{
			PCThreadUtilLogger.Instance.Trace(LOG_LEVEL.INFO, "filtered message");
			PCThreadUtilLogger.Instance.Trace(LOG_LEVEL.ERROR, "kept message");

			string Content = WaitForText(m_LogFile, "kept message");
			// A line must have a date, a time to the millisecond, then " | ERROR | " and the text.
			// \r? accepts CRLF endings.
			Assert.Matches(@"(?m)^\d\d/\d\d/\d{4} \d\d:\d\d:\d\d\.\d{3} \| ERROR \| kept message\r?$", Content);
			// With the default mask of ERROR only, the INFO line is dropped.
			Assert.DoesNotContain("filtered message", Content);
		}

		[Fact]
		public void LevelChangeIsSavedAndWidensTheMask()
		{
			int Level = LOG_LEVEL.ERROR | LOG_LEVEL.INFO | LOG_LEVEL.XML;
			PCThreadUtilLogger.Instance.LogLevelExposed = Level;
			// The level reaches the registry after the setter returns, so the test polls it, up to
			// about ten seconds.
			for (int Try = 0; Try < 100 && RegistryLogLevel() != Level; Try++)
				Thread.Sleep(100);
			Assert.Equal(Level, RegistryLogLevel());

			PCThreadUtilLogger.Instance.Trace(LOG_LEVEL.INFO, "info message");
			// INFO is now in the mask, so this line gets through.
			WaitForText(m_LogFile, "| INFO | info message");
		}

		[Fact]
		public void TagsAreErrorThenTheFirstAreaOnly()
		{
			PCThreadUtilLogger.Instance.Trace(LOG_LEVEL.ERROR | LOG_LEVEL.XML | LOG_LEVEL.INFO, "tagged message");
			// The mask 0x0001 | 0x0400 | 0x0800 is expected to give the tags ERROR then XML. The
			// INFO bit gets no tag of its own.
			WaitForText(m_LogFile, " | ERROR | XML | tagged message");
		}

		// A second logger in its own application domain starts on a log of 200,000,000 bytes, with the
		// working directory (where the zip goes) given from the log folder; Check gets the domain and
		// the PUBLIC folder before the logger closes.
		private static void StartOnLargeLog(string WorkingDirectory, Action<AppDomain, string> Check)
		{
			string Public = LoggerFixture.NewPublicFolder();
			string CurrentDirectory = Environment.CurrentDirectory;
			// The second domain has its own singleton, apart from the fixture's logger.
			AppDomain Domain = AppDomain.CreateDomain("zip", null, AppDomain.CurrentDomain.SetupInformation);
			try
			{
				Directory.CreateDirectory(Public + FILE.FOLDER_LOGFILE);
				using (FileStream Stream = new FileStream(Public + FILE.LOGFILE, FileMode.Create))
					Stream.SetLength(200 * 1000 * 1000);
				// Path.Combine with an absolute path such as "/proc" returns that path, and "."
				// leaves the log folder.
				Environment.CurrentDirectory = Path.Combine(Public + FILE.FOLDER_LOGFILE, WorkingDirectory);
				Environment.SetEnvironmentVariable("PUBLIC", Public);

				// DoCallBack runs the static helpers below inside the second domain.
				Domain.DoCallBack(StartLogger);
				Check(Domain, Public);
				Domain.DoCallBack(CloseLogger);
			}
			finally
			{
				Environment.CurrentDirectory = CurrentDirectory;
				AppDomain.Unload(Domain);
				Directory.Delete(Public, true);
			}
		}

		[Fact]
		public void LargeLogIsZippedAndEmptiedAtStart()
		{
			StartOnLargeLog(".", (Domain, Public) =>
			{
				string LogFile = Public + FILE.LOGFILE;
				// Up to 300 tries at 100 ms until the log drops below its starting size.
				for (int Try = 0; Try < 300 && new FileInfo(LogFile).Length >= 200 * 1000 * 1000; Try++)
					Thread.Sleep(100);

				// Under 1000 bytes means the log was emptied and only a few lines were written
				// after that.
				Assert.True(new FileInfo(LogFile).Length < 1000);
				// Single requires exactly one zip named after the log file with a suffix. Its
				// entry, named as the log file, must hold the banner.
				string ZipName = Directory.GetFiles(Public + FILE.FOLDER_LOGFILE, Path.GetFileNameWithoutExtension(LogFile) + "_*.zip").Single();
				using (ZipArchive Archive = ZipFile.OpenRead(ZipName))
				using (StreamReader Reader = new StreamReader(Archive.GetEntry(Path.GetFileName(LogFile)).Open()))
					Assert.Contains(" " + FILE.APP_VERSION + " ", Reader.ReadToEnd());
			});
		}

		// /proc takes no new file, not even from root: the log stays whole and the logger goes on.
		[Fact]
		public void LargeLogIsKeptWhenTheZipCannotBeWritten()
		{
			StartOnLargeLog("/proc", (Domain, Public) =>
			{
				Thread.Sleep(1000);  // the size check at start comes first
				Domain.DoCallBack(TraceAfterSizeCheck);
				WaitForText(Public + FILE.LOGFILE, "| ERROR | after the size check");
				// The log is still larger than its starting size because the new line was appended
				// to it.
				Assert.True(new FileInfo(Public + FILE.LOGFILE).Length > 200 * 1000 * 1000);
			});
		}

		private static void TraceAfterSizeCheck() { PCThreadUtilLogger.Instance.Trace(LOG_LEVEL.ERROR, "after the size check"); }
		private static void StartLogger() { PCThreadUtilLogger.Instance.Start(); }
		private static void CloseLogger() { PCThreadUtilLogger.Instance.Close(); }

		[Fact]
		public void NothingIsWrittenAfterClose()
		{
			// Runs last, because the fixture's logger is closed here and never restarted.
			PCThreadUtilLogger.Instance.Close();
			PCThreadUtilLogger.Instance.Trace(LOG_LEVEL.ERROR, "after close");
			// A one-second wait, then a single read, because nothing should ever appear in the
			// log.
			Thread.Sleep(1000);
			Assert.DoesNotContain("after close", File.ReadAllText(m_LogFile));
		}
	}
}
