// Stand-in for the K2 application server's log (GrassValley.Mseries.AppServerLog). It writes each message
// with its type to standard output; it keeps no log file and sends nothing to the K2 system.
using System;

namespace GrassValley.Mseries.AppServerLog
{
	public enum EntryPtMsgType
	{
		ERROR_MSG,
		WARN_MSG,
		INFO_MSG,
		TRACE_MSG,
		FATAL_MSG
	}

	public interface IAppServerLog
	{
		void LogMsg(EntryPtMsgType msgType, int code, string msg);
	}

	public class AppServerLogClass : IAppServerLog
	{
		private string m_name;

		public AppServerLogClass(string name)
		{
			m_name = name;
		}

		public void LogMsg(EntryPtMsgType msgType, int code, string msg)
		{
			Console.WriteLine("{0} {1}: {2}", m_name, msgType, msg);
		}
	}
}
