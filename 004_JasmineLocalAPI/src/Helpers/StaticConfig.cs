using Microsoft.Extensions.Configuration;

namespace JasmineLocalAPI.Helpers
{
    /// <summary>
    /// Static access to configuration for helper classes that cannot receive IConfiguration via DI.
    /// </summary>
    public static class StaticConfig
    {
        public static IConfiguration? Configuration { get; private set; }

        /// <summary>
        /// Must be called at startup before any helper reads Configuration; until then it is null.
        /// </summary>
        public static void Initialize(IConfiguration configuration)
        {
            Configuration = configuration;
        }
    }
}
