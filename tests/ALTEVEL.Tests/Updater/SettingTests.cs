/*
 * Tests the settings text parsers: RasConfig.ParseKConfigText for NOC replies, KConfig with
 * sections and byte entries, the Kc2JsonConverter bool round trip, SystemNocSetting.Parse port
 * rules, and NocResponse error codes.
 */
using ALTEVEL.Core.Enums;
using ALTEVEL.Core.Models;
using ALTEVEL.Core.Models.Entity;
using ALTEVEL.Core.Models.Infrastructure;
using ALTEVEL.Win.Updater;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ALTEVEL.Tests.Updater
{
    public class SettingTests
    {
        [Fact]
        public void NocReplyTextGivesItsTopLevelKeys()
        {
            // "Ras_Seq = 1001" becomes key ras_seq with value 1001, "#skip=1" is skipped, and
            // "url=a=b" splits at the first '='. port sits under [sec], so it is not a top-level
            // key.
            var dict = RasConfig.ParseKConfigText("Ras_Seq = 1001\r\n#skip=1\nurl=a=b\n[sec]\nport=8443");

            Assert.Equal("1001", dict["ras_seq"]);
            Assert.Equal("a=b", dict["url"]);
            Assert.Equal(["ras_seq", "url"], dict.Keys.Order());
        }

        [Fact]
        public void KConfigWithSectionsBracketsAndBytesSavesEachEntryOnce()
        {
            var config = new KConfig();
            config.parse("url=http://[::1]/\nport=1\n[One]\na=1\n[two]\nb=2");
            config.put("raw", new byte[] { 1 });

            Assert.Equal(("http://[::1]/", "1"), (config["url"], config["port"]));
            var lines = config.ConfigInfo().Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
            // Each section header and entry is written once. The byte entry appears as the bare
            // key raw with no '='.
            Assert.Equal(["[One]", "[two]", "a=1", "b=2", "port=1", "raw", "url=http://[::1]/"], lines.Order(StringComparer.Ordinal));
        }

        [Fact]
        public void BoolWrittenByKc2ConverterReadsBack()
        {
            // The converter type is loaded by name through reflection, so renaming it breaks this
            // test.
            var converter = (JsonConverter)Activator.CreateInstance(typeof(KConfig).Assembly.GetType("ALTEVEL.Win.Updater.Kc2JsonConverter")!)!;
            var options = new JsonSerializerOptions { Converters = { converter } };
            Assert.True(JsonSerializer.Deserialize<bool>(JsonSerializer.Serialize(true, options), options));
            // The string "True" is also read as true.
            Assert.True(JsonSerializer.Deserialize<bool>("\"True\"", options));
        }

        /// <summary>
        /// With no port, the primary is 443 and the secondary is -1. A single port becomes the
        /// secondary, with 443 as primary. A comma or a dash separates primary from secondary. A
        /// successPort that matches one port moves it to primary: "10443,8443" with 8443 gives
        /// primary 8443 and secondary 10443.
        /// </summary>
        [Theory]
        [InlineData("noc.local", -1, 443, -1)]
        [InlineData("noc.local:8443", -1, 443, 8443)]
        [InlineData("noc.local:10443,8443", -1, 10443, 8443)]
        [InlineData("noc.local:10443-8443", -1, 10443, 8443)]
        [InlineData("noc.local:10443,8443", 8443, 8443, 10443)]
        public void SystemNocSettingParse(string text, int successPort, int primary, int secondary)
        {
            // The constructor's values "old", 1 and 2 are all replaced by Parse.
            var setting = new SystemNocSetting("old", 1, 2, successPort);
            setting.Parse(text);
            Assert.Equal(("noc.local", primary, secondary), (setting.Address, setting.PrimaryPort, setting.SecondaryPort));
        }

        [Theory]
        [InlineData("", NocErrorCode.None)]
        [InlineData("unmatcheddohversion", NocErrorCode.UnmatchedDohVersion)]
        [InlineData("E999", NocErrorCode.Unknown)]
        public void NocReplyErrorCode(string code, NocErrorCode expected)
        {
            // An empty code means None and HasError false. "unmatcheddohversion" maps to
            // UnmatchedDohVersion, and an unrecognised code such as E999 maps to Unknown, both
            // with HasError true.
            var reply = new NocResponse(RasConfig.ParseKConfigText($"error_code={code}\nmessage=m"));
            Assert.Equal((expected, expected != NocErrorCode.None), (reply.NocErrCode, reply.HasError));
        }
    }
}
