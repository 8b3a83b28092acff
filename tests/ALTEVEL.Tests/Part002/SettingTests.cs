using ALTEVEL.Core.Enums;
using ALTEVEL.Core.Models;
using ALTEVEL.Core.Models.Entity;
using ALTEVEL.Core.Models.Infrastructure;
using ALTEVEL.Win.Updater;

namespace ALTEVEL.Tests.Part002
{
    public class SettingTests
    {
        [Fact]
        public void KConfigParsesKeysSectionsAndWritesThemBack()
        {
            var config = new KConfig();
            config.parse("Url = a=b\r\n#skip=1\nflag\n[sec]\nport=8443");

            Assert.Equal("a=b", config["url"]);
            Assert.Null(config["skip"]);
            Assert.True(config.isSpecified("flag"));
            Assert.Equal(8443, config.getSection("sec").getParameterInt("port", 0));
            var text = config.ConfigInfo();
            Assert.Contains("url=a=b\r\n", text);
            Assert.Contains("[sec]\r\nport=8443\r\n", text);

            var dict = RasConfig.ParseKConfigText("ras_seq=1001\n");
            Assert.Equal("1001", dict["ras_seq"]);
            Assert.Throws<KeyNotFoundException>(() => dict["ras_uuid"]);
        }

        [Theory]
        [InlineData("noc.local", -1, 443, -1)]
        [InlineData("noc.local:8443", -1, 443, 8443)]
        [InlineData("noc.local:10443,8443", -1, 10443, 8443)]
        [InlineData("noc.local:10443-8443", -1, 10443, 8443)]
        [InlineData("noc.local:10443,8443", 8443, 8443, 10443)]
        public void SystemNocSettingParse(string text, int successPort, int primary, int secondary)
        {
            var setting = new SystemNocSetting("old", 1, 2, successPort);
            setting.Parse(text);
            Assert.Equal(("noc.local", primary, secondary), (setting.Address, setting.PrimaryPort, setting.SecondaryPort));
        }

        [Theory]
        [InlineData(null, null, true)]
        [InlineData("", null, true)]
        [InlineData("20240506", "20240506", true)]
        [InlineData("abc", "ABC", true)]
        [InlineData(null, "20240506", false)]
        [InlineData("20240506", null, false)]
        [InlineData("20240506", "20240507", false)]
        public void NocSettingVerifyLastConDate(string? local, string? remote, bool expected)
        {
            Assert.Equal(expected, new NocSetting() { LastConnDate = local }.VerifyLastConDate(remote));
        }

        [Theory]
        [InlineData("", NocErrorCode.None)]
        [InlineData("unmatcheddohversion", NocErrorCode.UnmatchedDohVersion)]
        [InlineData("E999", NocErrorCode.Unknown)]
        public void NocReplyErrorCode(string code, NocErrorCode expected)
        {
            var reply = new NocResponse(RasConfig.ParseKConfigText($"error_code={code}\nmessage=m"));
            Assert.Equal((expected, expected != NocErrorCode.None), (reply.NocErrCode, reply.HasError));
        }
    }
}
