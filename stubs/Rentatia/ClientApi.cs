// Stand-in for the error-reporting members of part 003's Rentatia.ClientApi, compiled into valsaDex only until 003 has its own project.
namespace Rentatia
{
    public sealed partial class ClientApi
    {
        private ClientApi()
        {
        }

        /// <summary>
        /// No native client library is loaded in this build, so no call can have failed.
        /// </summary>
        public static int GetErrorNumber()
        {
            return 0;
        }

        public static string GetErrorString(int errorNumber)
        {
            return null;
        }
    }
}
