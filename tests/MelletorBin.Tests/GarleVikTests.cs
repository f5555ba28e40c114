/*
 * Tests the import service against the media manager and transfer queue in this folder, which keep
 * assets as files: EDL files written into a temporary source folder should become program assets
 * in the default bin of a temporary volume. Each test builds services through TestService, which
 * skips the constructor's licence check, and calls private methods such as ImportFile and
 * ImportMonitor by reflection. After FindNewFiles the tests poll with WaitUntil instead of
 * asserting at once. Console output is redirected where a test reads the service's log or reacts
 * to it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using GrassValley.Mseries.AppServer;
using GrassValley.Mseries.MediaMgr;
using GrassValley.Mseries.TransferQueue;
using Xunit;


namespace MelletorBin.Tests
{
	public class StartTests
	{
		[Fact]
		public void StartIsRefusedWithoutLicence()
		{
			// Assert.Throws matches the exact type, so the constructor must throw a plain
			// Exception, not a subclass, when it finds no licence.
			Exception ex = Assert.Throws<Exception>(() => new GarleVik.GarleVik(new AppServerClass(), new XfrQueueClass()));
			Assert.Equal("MelletorBin Service is not licensed", ex.Message);
		}
	}

	public class ImportTests
	{
		private static string Edit(int file, int markIn, int markOut)
		{
			// One edit of an EDL after a "# " line: the file number, two timecodes, then mark-in
			// and mark-out.
			return string.Format("# \r\nfile{0} 01:00:00:00 01:00:01:00 {1} {2}\r\n", file, markIn, markOut);
		}

		[Fact]
		public void EdlBecomesProgramWithBlackBetweenClips()
		{
			using (TestService t = new TestService())
			{
				GarleVik.GarleVik service = t.Create(new XfrQueueClass(), 1000);
				Thread.Sleep(100);	//the EDL is created after the last look at the folder
				// The transfer queue takes a clip's length in fields from its file size, so each
				// 300-byte source becomes a 300-field clip, long enough for every edit below.
				t.WriteFile("Scene01.mpg", new string('x', 300));
				t.WriteFile("Scene02.mpg", new string('x', 300));
				t.WriteFile("Promo.edl", "# TYPE = EDL\r\n# file1 = Scene01.mpg\r\n# file2 = BLACK\r\n# file3 = Scene02.mpg\r\n"
					+ Edit(1, 0, 100) + Edit(2, 0, 30) + Edit(3, 10, 60));

				service.FindNewFiles();
				string program = t.AssetFolder("default", "Promo");
				// The program folder must exist, and no "Promo" entry may be left in the source
				// folder.
				Assert.True(TestService.WaitUntil(() => Directory.Exists(program) && ! Directory.Exists(Path.Combine(t.SourceBin, "Promo"))));

				XmlDocument doc = new XmlDocument();
				doc.Load(Path.Combine(program, MediaMgrClass.AssetXmlFile));
				XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
				nsmgr.AddNamespace("ns", "PdrDB__1.0");
				XmlElement movie = (XmlElement) doc.SelectSingleNode("//ns:Movie", nsmgr);
				// The expected start is the edits' 01:00:00:00, written with a comma before its
				// last part.
				Assert.Equal("01:00:00,00", movie.GetAttribute("StartTimecode"));
				XmlNode[] segments = movie.SelectNodes("ns:Track[@TrackType='PdrVideoTrack']/ns:Segment", nsmgr).Cast<XmlNode>().ToArray();
				// Each expected duration is twice (markOut - markIn), and the segments are laid
				// end to end: 100 gives 0+200, black 30 gives 200+60, and 10 to 60 gives 260+100.
				Assert.Equal(new string[] {"0+200", "200+60", "260+100"}, segments.Select(s => s.Attributes["StartPosition"].Value + "+" + s.Attributes["Duration"].Value));
				// The black segment has no MediaSegment, so only two media files are left, each
				// named after its source with a suffix that counts the media clips from 0.
				string[] media = segments.Select(s => s.SelectSingleNode("ns:MediaSegment", nsmgr)).Where(m => m != null)
					.Select(m => Path.GetFullPath(m.Attributes["FileName"].Value)).ToArray();
				Assert.Equal(new string[] {Path.Combine(program, "Scene01_0.mpg"), Path.Combine(program, "Scene02_1.mpg")}, media);
				Assert.All(media, f => Assert.True(File.Exists(f)));

				// The clips imported into the default_Temp bin should be removed once the program
				// is built, and the source folder should be emptied.
				Assert.False(Directory.Exists(t.AssetFolder("default_Temp", "Scene01")));
				Assert.False(Directory.Exists(t.AssetFolder("default_Temp", "Scene02")));
				Assert.Empty(Directory.GetFileSystemEntries(t.SourceBin));
			}
		}

		[Fact]
		public void BadEdlsBuildNoProgram()
		{
			using (TestService t = new TestService())
			{
				GarleVik.GarleVik service = t.Create(new XfrQueueClass(), 1000);
				// TYPE TXT, so this file should be refused as no EDL.
				string notEdl = t.WriteFile("Notes.edl", "# TYPE = TXT\r\n# file1 = Scene01.mpg\r\n" + Edit(1, 0, 10));
				t.WriteFile("Short.mpg", new string('x', 100));
				// 0 to 60 needs 120 fields, but the 100-byte source gives only 100.
				string tooLong = t.WriteFile("Long.edl", "# TYPE = EDL\r\n# file1 = Short.mpg\r\n" + Edit(1, 0, 60));
				t.WriteFile("Scene03.mpg", new string('x', 100));
				string again = t.WriteFile("Again.edl", "# TYPE = EDL\r\n# file1 = Scene03.mpg\r\n" + Edit(1, 0, 10));
				// An asset named Again already exists in the destination bin, so Again.edl must
				// leave it as it is.
				new MediaMgrClass("NTSC").CreateAssetFromXml(MediaMgrClass.UmlPrefix + t.DestBin + "/Again", "<XML/>");

				foreach (string edl in new string[] {notEdl, tooLong, again})
				{
					// Called directly and synchronously; any exception inside fails the test
					// through Invoke.
					TestService.Invoke(service, "ImportFile", edl);
				}

				Assert.False(Directory.Exists(t.AssetFolder("default", "Notes")));
				Assert.False(Directory.Exists(t.AssetFolder("default", "Long")));
				Assert.False(Directory.Exists(t.AssetFolder("default_Temp", "Short")));
				// Only the asset.xml written above is there, so no media was added to the existing
				// asset.
				Assert.Equal(new string[] {MediaMgrClass.AssetXmlFile}, Directory.GetFiles(t.AssetFolder("default", "Again")).Select(Path.GetFileName));
				// The clip imported for Again should be removed as well.
				Assert.False(Directory.Exists(t.AssetFolder("default_Temp", "Scene03")));
			}
		}
	}

	public class MonitorTests
	{
		/// <summary>
		/// One black edit, so this EDL needs no source clip.
		/// </summary>
		private const string BlackEdl = "# TYPE = EDL\r\n# file1 = BLACK\r\n# \r\nfile1 01:00:00:00 01:00:01:00 0 30\r\n";

		[Fact]
		public void FindNewFilesImportsNewEdlsOnlyAndPurgesOldOnes()
		{
			using (TestService t = new TestService())
			{
				string seen = t.WriteFile("Seen.edl", BlackEdl);
				// Seen.edl exists before the service is created, so the test expects it to be
				// skipped later.
				File.SetLastWriteTime(seen, DateTime.Today);
				GarleVik.GarleVik service = t.Create(new XfrQueueClass(), 1000);
				Thread.Sleep(100);
				t.WriteFile("New.edl", BlackEdl);
				string other = t.WriteFile("New.txt", BlackEdl);
				string old = t.WriteFile("Old.edl", BlackEdl);
				// Two days back is past the purge interval set in TestService.Create, so Old.edl
				// should be deleted, not imported.
				File.SetLastWriteTime(old, DateTime.Now.AddDays(-2));
				File.SetLastWriteTime(t.WriteFile("Twin.edl", BlackEdl), DateTime.Today);	//created in the clock tick of Seen.edl

				service.FindNewFiles();
				Assert.False(File.Exists(old));
				Assert.True(TestService.WaitUntil(() => Directory.Exists(t.AssetFolder("default", "New")) && Directory.Exists(t.AssetFolder("default", "Twin"))));
				// Gives a wrong import of Seen.edl time to appear; New.txt is kept because it is
				// no .edl.
				Thread.Sleep(1000);
				Assert.True(File.Exists(seen));
				Assert.True(File.Exists(other));
				Assert.False(Directory.Exists(t.AssetFolder("default", "Seen")));

				// The next scan purges Older.edl, EdlOnPurge writes Late.edl at that moment, and
				// the scan after it must still import Late.edl.
				File.SetLastWriteTime(t.WriteFile("Older.edl", BlackEdl), DateTime.Now.AddDays(-2));
				TextWriter stdout = Console.Out;
				Console.SetOut(new EdlOnPurge(t));
				try
				{
					service.FindNewFiles();
				}
				finally
				{
					Console.SetOut(stdout);
				}
				service.FindNewFiles();
				Assert.True(TestService.WaitUntil(() => Directory.Exists(t.AssetFolder("default", "Late"))));
			}
		}

		//an EDL that arrives while a look at the folder purges an old one
		private class EdlOnPurge : StringWriter
		{
			private TestService m_test;

			public EdlOnPurge(TestService test)
			{
				m_test = test;
			}

			/// <summary>
			/// Only this overload reacts; all log text is otherwise dropped.
			/// </summary>
			public override void WriteLine(string value)
			{
				if (value.Contains("Purged import file"))
				{
					Thread.Sleep(100);	//past the coarse clock of file times
					m_test.WriteFile("Late.edl", BlackEdl);
				}
			}
		}

		[Fact]
		public void MonitorEndsWithoutQueueOrWhenStopped()
		{
			using (TestService t = new TestService())
			{
				// With no transfer queue and a 10 ms poll, the monitor should log an error and
				// return by itself.
				GarleVik.GarleVik service = t.Create(null, 10);
				StringWriter log = new StringWriter();
				TextWriter stdout = Console.Out;
				// Synchronized because the monitor writes from its own thread while the test later
				// reads the log.
				Console.SetOut(TextWriter.Synchronized(log));
				try
				{
					Assert.True(RunMonitor(service).Join(10000));
				}
				finally
				{
					Console.SetOut(stdout);
				}
				Assert.Contains("ERROR_MSG: XfrQueue is not initialized. MelletorBin Service failed.", log.ToString());

				GarleVik.GarleVik running = t.Create(new XfrQueueClass(), 10);
				Thread monitor = RunMonitor(running);
				// With a queue the monitor must still run after 200 ms and end within 5 s of
				// StopImportMonitor.
				Assert.False(monitor.Join(200));
				running.StopImportMonitor();
				Assert.True(monitor.Join(5000));
			}
		}

		private static Thread RunMonitor(GarleVik.GarleVik service)
		{
			Thread monitor = new Thread(() => TestService.Invoke(service, "ImportMonitor"));
			// A background thread, so a monitor that never ends does not keep the test process
			// alive.
			monitor.IsBackground = true;
			monitor.Start();
			return monitor;
		}
	}
}
