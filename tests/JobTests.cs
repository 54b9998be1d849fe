using System.Linq;
using Xunit;

namespace KSPAICorp.Tests
{
    /// <summary>One test a job, each run through the host's typed commands.</summary>
    public class JobTests
    {
        [Fact]
        public void FoundCompanyOpensTheDashboard()
        {
            var s = new Session();
            s.Run("toolbar", "type companyName  Nebula Minds ", "click 10");
            Assert.Contains("[button] Found Nebula Minds", s.Window);
            s.Run("click Found");
            Assert.Equal("Nebula Minds", AICorpScenario.Instance.Company.name);
            Assert.Contains("[label] Company overview", s.Window);
        }
    }
}
