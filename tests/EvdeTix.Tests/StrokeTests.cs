/*
 * Checks StrokePoint's JSON shape: six single-letter keys, floats written with a decimal point and
 * t written as an integer. A StrokeS holding a collection and an action is read back from that
 * same text.
 */
using Newtonsoft.Json;
using Rain;
using Xunit;

namespace EvdeTix.Tests
{
    public class StrokeTests
    {
        [Fact]
        public void StrokePointsTravelAsShortKeysAndComeBackInAStroke()
        {
            var sp = new StrokePoint(1, 2, 3, 4, 0.5f, 42);
            // The constructor arguments fill x, y, w, h, p and t in that order.
            Assert.Equal("{\"x\":1.0,\"y\":2.0,\"w\":3.0,\"h\":4.0,\"p\":0.5,\"t\":42}", JsonConvert.SerializeObject(sp));

            var s = JsonConvert.DeserializeObject<StrokeS>("{\"collection\":[" + JsonConvert.SerializeObject(sp) + "],\"action\":\"erase\"}");
            Assert.Equal("erase", s.action);
            Assert.Single(s.collection);
            Assert.Equal(3, s.collection[0].w);
            Assert.Equal(4, s.collection[0].h);
            Assert.Equal(42, s.collection[0].t);
        }
    }
}
