using Xunit;

namespace PelvaRex.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void GetRvtProjId_GivesSameIdForSameName()
        {
            int a = SqliteHelp.GetRvtProjId("smoke.rvt");
            Assert.Equal(a, SqliteHelp.GetRvtProjId("smoke.rvt"));
        }
    }
}
