using System.Linq;
using Jallevex.Host;
using JallevexHost;
using Xunit;

namespace Jallevex.ExtendPort.Data.Tests
{
    /// <summary>The host store is process-wide, so the tests that use it run one at a time.</summary>
    [CollectionDefinition("host", DisableParallelization = true)]
    public class HostCollection
    {
    }

    public static class Host
    {
        /// <summary>Loads the data into the host store and returns the platform the start uses.</summary>
        public static Platform Load(string json)
        {
            HostData.LoadJson(json.Replace('\'', '"'));
            return new Platform();
        }

        public static string Statements()
        {
            return string.Join("\n", HostData.Statements.Select(s => s.Text));
        }
    }
}
