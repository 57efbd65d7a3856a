using System.Text.RegularExpressions;
using Xunit;

namespace GladiatorManager.Tests
{
    /// <summary>Job H: the mod's own end-to-end self-test, switched on by its flag file, through Host.exe.</summary>
    public class SelfTestTests
    {
        [Fact]
        public void H_GameplayFlowFinishesWithNoFailure()
        {
            using (var host = new HostRun())
            {
                string log = host.Run("", "--selftest gameplay");
                Assert.Matches(@"SelfTest finished: gameplay flow completed — \d+ passed, 0 failed", log);
                Assert.DoesNotMatch("EXCEPTION", log);
            }
        }
    }
}
