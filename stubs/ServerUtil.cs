// Stand-in for the K2 server utilities (GrassValley.Utility.ServerUtil). No CIFS storage is attached here:
// the file system path, its credential store and the delegate user are all empty strings.
namespace GrassValley.Utility.ServerUtil
{
	public class ServerUtil
	{
		public static void GetFileSystemPath(out string fsPath, out string fsCredStore)
		{
			fsPath = fsCredStore = string.Empty;
		}

		public static void GetDelegateUserInfo(out string domain, out string user, out string password)
		{
			domain = user = password = string.Empty;
		}
	}
}
