// Stand-in for K2 user credentials (GrassValley.Mseries.Security). There is no Windows logon here:
// nothing is checked and the user token is 0.
namespace GrassValley.Mseries.Security
{
	public class UserCredentials
	{
		public UserCredentials(string user, string password, string domain, bool encrypted)
		{
		}

		public int GetUserToken()
		{
			return 0;
		}
	}
}
