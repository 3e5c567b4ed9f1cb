/*
 * Checks Lorneren.ProcessPo against the shared provider server. The first test expects the given
 * JSON to be posted to the dealer orders path and the server's reply to come back. The second
 * expects a refused sign-in to come back as an error string instead of an exception.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Xunit;

namespace FendaRix.Tests
{
    [Collection("Providers")]
    public class LornerenTests
    {
        private readonly ProviderFixture _providers;

        public LornerenTests(ProviderFixture providers)
        {
            _providers = providers;
        }

        [Fact]
        public void ProcessPoReturnsTheApiAnswer()
        {
            // The run stamp in the reference makes this body unique among the bodies the server
            // has logged, so the Contains check at the end can find it.
            string json = "{\"dealer\":\"D1\",\"reference\":\"PO-" + ProviderFixture.Run + "\"}";

            string result = new Lorneren().ProcessPo("dealer", "secret", json, true);

            var answer = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(result);
            Assert.True(answer.ContainsKey("id"));
            Assert.Equal("PO-" + ProviderFixture.Run, ((Dictionary<string, object>)answer["order"])["reference"]);
            Assert.Contains(json, _providers.Server.Received("POST", "/dealer/orders"));
        }

        [Fact]
        public void ProcessPoReturnsRefusedCredentialsAsText()
        {
            // An empty password gives a Basic pair with an empty part, which the server's dealer
            // path answers with 401; the test expects ProcessPo to return that failure as this
            // text.
            string result = new Lorneren().ProcessPo("dealer", string.Empty, "{}", false);

            Assert.Equal("An error has occured : The remote server returned an error: (401) Unauthorized.", result);
        }
    }
}
