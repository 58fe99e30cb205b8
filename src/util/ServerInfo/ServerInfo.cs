/*
 * Holds the cipher key string behind a single eagerly created shared instance.
 */
namespace Authd.util.ServerInfo
{
    public class ServerInfo
    {
        /// <summary>
        /// Created when the type initialises. getInstance always returns this same object.
        /// </summary>
        private static ServerInfo _instance = new ServerInfo();
        private static string BLOWFISH_KEY = "BLOWFISH_KEY_PLACEHOLDER";

        public ServerInfo()
        {
        }

        public static ServerInfo getInstance()
        {
            return _instance;
        }

        public string getBlowfishKey()
        {
            return BLOWFISH_KEY;
        }
    }
}
