/*
 * Build version lists and an optional notice, parsed from the server's JSON reply to the version
 * query.
 */
namespace WildLifeLauncher
{
    public class AvailableVersions
    {
        public string[] publicBuildVersions;
        public string[] patreonBuildVersions;
        public string[] tiertwoBuildVersions;
        public string[] testBuildVersions;
        public string additionalMessage;
    }
}
