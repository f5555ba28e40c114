/*
 * Gives each test its own temporary root, holding a source folder and a volume, and builds
 * services on them without running the constructor. Dispose then stops every service it built and
 * deletes the root. Private fields and methods are reached by name through reflection, so if a
 * name does not match, GetField or GetMethod returns null and the test fails at run time.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using GrassValley.Mseries.AppServer;
using GrassValley.Mseries.TransferQueue;


namespace MelletorBin.Tests
{
	//a source folder and a volume in a temporary folder, and GarleVik services made on them behind the licence check
	public class TestService : IDisposable
	{
		public string SourceBin;
		public string Volume;
		private string m_root;
		private ArrayList m_services = new ArrayList();

		public TestService()
		{
			m_root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			SourceBin = Path.Combine(m_root, "src");
			Volume = Path.Combine(m_root, "V:");
			Directory.CreateDirectory(SourceBin);
		}

		public string DestBin
		{
			// The media manager splits this at the last '\' or '/', giving the volume and the bin
			// "default".
			get { return Volume + "\\default"; }
		}

		//sets the fields that the constructor sets from the registry, then does what it does after its licence check
		public GarleVik.GarleVik Create(IXfrQueue xfrQueue, int pollMilliseconds)
		{
			// GetUninitializedObject runs no constructor and no field initializer, so every field
			// the service uses must be set below.
			GarleVik.GarleVik service = (GarleVik.GarleVik) FormatterServices.GetUninitializedObject(typeof(GarleVik.GarleVik));
			SetField(service, "m_sourceBin", SourceBin);
			SetField(service, "m_destBin", DestBin);
			// The monitor tests expect files dated two days back to be purged and files dated
			// today to be kept.
			SetField(service, "m_fileDelIntvl", 1 * 86400);
			SetField(service, "m_newFileIntvl", pollMilliseconds);
			SetField(service, "m_doneFiles", new ArrayList());
			SetField(service, "m_lastCreateTime", DateTime.MinValue);
			SetField(service, "m_lastCreateFile", String.Empty);
			// Runs on the starting values above; the monitor test expects files already in the
			// source folder at this point to be skipped later.
			Invoke(service, "GetLastCreatedFileInfo");

			AppServerClass appServer = new AppServerClass();
			service.SetAppServerLog(appServer);
			service.SetMediaManager(appServer);
			service.SetTransferQueue(xfrQueue);
			// Kept so that Dispose can stop each service's monitor.
			m_services.Add(service);
			return service;
		}

		public string WriteFile(string name, string content)
		{
			string path = Path.Combine(SourceBin, name);
			File.WriteAllText(path, content);
			return path;
		}

		public string AssetFolder(string bin, string name)
		{
			return Path.Combine(Volume, "media", bin, name + ".cmf");
		}

		public static void Invoke(object target, string method, params object[] args)
		{
			// Finds non-public instance methods only; an exception thrown inside arrives wrapped
			// in a TargetInvocationException.
			target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
		}

		public static bool WaitUntil(Func<bool> condition)
		{
			// Polls every 100 ms for up to 600 tries, about 60 s, then checks once more so that
			// success at the last moment still counts.
			for (int i = 0; i < 600 && ! condition(); i++)
			{
				Thread.Sleep(100);
			}
			return condition();
		}

		private static void SetField(object target, string field, object value)
		{
			target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
		}

		public void Dispose()
		{
			foreach (GarleVik.GarleVik service in m_services)
			{
				service.StopImportMonitor();
			}
			try
			{
				// An IOException from the delete is ignored, so a file still in use does not fail
				// a test that passed.
				Directory.Delete(m_root, true);
			}
			catch (IOException)
			{
			}
		}
	}
}
