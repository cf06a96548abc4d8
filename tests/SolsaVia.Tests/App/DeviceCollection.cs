using Xunit;

namespace SolsaVia.Tests.App
{
    // Tests that run the app on the device: one device at a time in the process, and their own API server (whose state
    // is static), so they run after the parallel tests, one after the other.
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class DeviceCollection
    {
        /// <summary>
        /// The Collection attribute of each device test names this value.
        /// </summary>
        public const string Name = "Device";
    }
}
