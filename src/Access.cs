/*
 * Holds access and refresh tokens parsed from the server's JSON replies.
 */
using Newtonsoft.Json;

namespace WildLifeLauncher
{
    public class Access
    {
        public string access_token;
        public string refresh_token;
    }
}
