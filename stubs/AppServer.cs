// Stand-in for the K2 application server (GrassValley.Mseries.AppServer). It creates the log and media
// manager stand-ins of this folder. The K2 system's video standard is its setting VideoStandard (NTSC
// unless set otherwise). It is no server: nothing is shared with other processes or machines.
using GrassValley.Mseries.AppServerLog;
using GrassValley.Mseries.MediaMgr;

namespace GrassValley.Mseries.AppServer
{
	public interface IAppServer
	{
		IAppServerLog CreateLog(string name);
		IMediaMgr CreateMediaMgr(string name);
	}

	public class AppServerClass : IAppServer
	{
		private string m_videoStandard = "NTSC";

		public string VideoStandard
		{
			get { return m_videoStandard; }
			set { m_videoStandard = value; }
		}

		public IAppServerLog CreateLog(string name)
		{
			return new AppServerLogClass(name);
		}

		public IMediaMgr CreateMediaMgr(string name)
		{
			return new MediaMgrClass(m_videoStandard);
		}
	}
}
