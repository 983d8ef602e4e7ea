using NetworkSync.Authority;
using Xunit;

namespace NetworkSync.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Boots()
        {
            Host.Fresh();
            Host.HostRoom(2);
            Assert.True(Bootstrap.PhotonReady);
            Assert.True(Net.Session.Active);
        }

        public static string LateScenario()
        {
            UnityEngine.Object.Destroy(UnityEngine.Object.FindFirstObjectByType<Photon.Pun.PhotonHandler>());
            return Bootstrap.State.ToString();
        }

        [Fact]
        public void FreshCopyIsSeparate()
        {
            Host.Fresh();
            Assert.Equal("NotStarted", FreshCopy.Run(typeof(SmokeTests), nameof(LateScenario)));
        }
    }
}
