using System;
using StandInHost;

namespace DynamicPlatforms.Tests
{
    /// <summary>Each test gets a fresh world with the plug-in loaded, torn down afterwards.</summary>
    public abstract class WorldTest : IDisposable
    {
        protected WorldTest() { Host.Boot(); }
        public void Dispose() { Host.Teardown(); }
    }
}
