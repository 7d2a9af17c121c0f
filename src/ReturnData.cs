/*
 * Pledge data from the server: user ID, pledge amount in cents, full name.
 */
using Newtonsoft.Json;

namespace WildLifeLauncher
{
    public class ReturnData
    {
        public string userID;
        public int cents;
        public string fullname;
    }
}
