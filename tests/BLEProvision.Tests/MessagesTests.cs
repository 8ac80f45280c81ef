/*
 * Unit checks of the message helpers: how notifications are framed into one JSON answer, and how
 * requests carry version, a counting id, type and data. They also check how EAP methods are named
 * and how status codes read.
 */
using BLEProvision.Helpers;
using BLEProvision.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;
using Xunit;

namespace BLEProvision.Tests
{
    public class MessagesTests
    {
        private static JObject Parse(byte[] request)
        {
            return JObject.Parse(Encoding.UTF8.GetString(request));
        }

        [Fact]
        public void FramingWaitsForAWholeAnswerAndTakesTheFirstOne()
        {
            var received = "";
            foreach (var notification in new[] { "{\"version\":1,\"id\":7", ",\"data\":{\"state\":", "\"stopped\"}}{\"id\":8" })
            {
                // Checked before each piece is added: no whole answer exists until the third piece
                // closes it. The trailing start of answer 8 is then ignored.
                Assert.Equal("", Messages.GetParsableString(received));
                received += notification;
            }
            Assert.Equal("{\"version\":1,\"id\":7,\"data\":{\"state\":\"stopped\"}}", Messages.GetParsableString(received));
            Assert.Equal(1, Messages.BracketsCountTotal(received));

            // A stray closing brace counts more closes than opens, and framing skips it to reach
            // the next whole object.
            var stray = "}{\"id\":9}";
            Assert.True(Messages.BracketsCountClose("}") > Messages.BracketsCountOpen("}"));
            Assert.Equal("{\"id\":9}", Messages.GetParsableString(stray));
        }

        [Fact]
        public void RequestsCarryVersionACountingIdTheTypeAndTheirData()
        {
            var baseRequest = Parse(Messages.NewBaseRequest("getDeviceId"));
            var open = Parse(Messages.NewConnectAPOpenRequest(true, "Cafe"));
            var wpa = Parse(Messages.NewConnectAPWPARequest(false, "Home", "pw"));
            var provision = Parse(Messages.NewProvisionUrlRequest("https://cloud.test/", "admin", "secret"));

            Assert.Equal("{\"version\":1,\"id\":" + baseRequest["id"] + ",\"type\":\"getDeviceId\"}", baseRequest.ToString(Formatting.None));
            // Each request takes the next id, so the one built right after the base request is one
            // higher.
            Assert.Equal((int)baseRequest["id"] + 1, (int)open["id"]);
            Assert.Equal("connectAP", (string)open["type"]);
            // The first argument becomes disableIPv6. An open network sends no psk, while WPA adds
            // one.
            Assert.Equal("{\"ssid\":\"Cafe\",\"disableIPv6\":true}", open["data"].ToString(Formatting.None));
            Assert.Equal("{\"ssid\":\"Home\",\"disableIPv6\":false,\"psk\":\"pw\"}", wpa["data"].ToString(Formatting.None));
            Assert.Equal("provisionURL", (string)provision["type"]);
            Assert.Equal("{\"url\":\"https://cloud.test/\",\"username\":\"admin\",\"password\":\"secret\"}", provision["data"].ToString(Formatting.None));
        }

        [Theory]
        [InlineData(0, "{\"method\":\"peap\",\"phase2\":\"gtc\",")]
        [InlineData(1, "{\"method\":\"peap\",\"phase2\":\"mschapv2\",")]
        [InlineData(2, "{\"method\":\"fast\",")]
        [InlineData(3, "{\"method\":\"leap\",")]
        [InlineData(4, "{\"method\":\"tls\",")]
        public void EapRequestsNameThePickedMethod(int eapType, string method)
        {
            var request = Parse(Messages.NewConnectAPPEAPRequest((EAPType)eapType, true, "Corp", "jdoe", "pw"));

            Assert.Equal("Corp", (string)request["data"]["ssid"]);
            Assert.True((bool)request["data"]["disableIPv6"]);
            // Only the PEAP types carry phase2, and every method ends with identity and password.
            Assert.Equal(method + "\"identity\":\"jdoe\",\"password\":\"pw\"}", request["data"]["eap"].ToString(Formatting.None));
        }

        [Fact]
        public void StatusCodesNameKnownAndUnknownStatuses()
        {
            Assert.Equal("Authentication failed", StatusCodes.Lookup(-3));
            Assert.Equal("No connection", StatusCodes.Lookup(-5));
            // A code without a name reads as Unknown status followed by the number.
            Assert.Equal("Unknown status -9", StatusCodes.Lookup(-9));
        }
    }
}
