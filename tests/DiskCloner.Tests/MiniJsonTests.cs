using System.Collections.Generic;
using Xunit;

namespace DiskCloner.Tests
{
    public class MiniJsonTests
    {
        [Fact]
        public void ReadsAFlatServerReply()
        {
            Dictionary<string, string> v = MiniJson.ParseFlat("{ \"ok\": true, \"expires\": 1767225600, \"message\": \"Cl\\u00e9 \\\"r\\u00e9voqu\\u00e9e\\\"\\n\", \"site\": null, \"blocked\":false }");
            Assert.Equal("1", v["ok"]);
            Assert.Equal("1767225600", v["expires"]);
            Assert.Equal("Clé \"révoquée\"\n", v["message"]);
            Assert.Equal("", v["site"]);
            Assert.Equal("0", v["blocked"]);
        }

        [Fact]
        public void StopsAtANonStringKey()
        {
            Dictionary<string, string> v = MiniJson.ParseFlat("{\"a\":\"1\", 5: \"x\", \"b\":\"2\"}");
            Assert.Equal("1", v["a"]);
            Assert.False(v.ContainsKey("b"));
        }
    }
}
