using Xunit;

namespace SPBackup.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Runs()
        {
            Assert.Equal("https://contoso.sharepoint.com", new SPCommon.ConnectValues { TenantName = "contoso" }.SharePoint_Site);
        }
    }
}
