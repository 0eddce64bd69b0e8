using System.Collections.Generic;

namespace TORTEZA.ADExchangeManager
{
    public class ADOperations
    {
        /// <summary>User name to OAuth access token, filled by the host after its sign-in.</summary>
        public static Dictionary<string, string> tokenMapping = new Dictionary<string, string>();
    }
}
