/*
 * Compile-time constants for the service name, the executable name, the release archive location
 * and its access token, and Windows account credentials, all read through this static class.
 */
namespace GartaLor
{
    public static class Settings
    {
        public const string ServiceName = "gartaLor";
        public const string ServiceExeFileName = "GartaLor";
        public const string GitReleaseUrl = "https://git.example/get_csharp/gartalor-agent/-/archive/trunk/gartalor-agent-trunk.zip?path=Agent";
        public const string GitAuthToken = "<GIT_AUTH_TOKEN>";
        public const string WinUserName = @"exampledomain\svcagent";
        public const string WinUserPass = @"<WIN_USER_PASSWORD>";
    }
}
