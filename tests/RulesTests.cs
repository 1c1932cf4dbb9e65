/*
 * Tests the risk, JSON-writing and JSON-reading helpers in-process, with no sandbox or backend.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace MellaNex.Tests {
    public class RulesTests {
        [Fact]
        public void RiskParseFallsBackToInfoAndMulWeighsEachLevel() {
            Assert.Equal(Risk.High, RiskUtil.Parse("HIGH"));
            // Any text that is not a known level, including null and empty, parses to Info.
            Assert.Equal(new[] { Risk.Info, Risk.Info, Risk.Info }, new[] { RiskUtil.Parse(null), RiskUtil.Parse(""), RiskUtil.Parse("severe") });
            Assert.Equal(new[] { 1.3, 1.0, 0.6, 0.3, 0.1 }, new[] { Risk.Critical, Risk.High, Risk.Medium, Risk.Low, Risk.Info }.Select(RiskUtil.Mul));
        }

        [Fact]
        public void JsonWriterEscapesAndTrimsTheTrailingComma() {
            // The expected output shows the list coming out as [1,2], so the writer drops the
            // comma left before the closing bracket.
            string list = new JsonWriter().Arr().Int(1).Raw(",").Raw("2,").EndArr().ToString();
            string json = new JsonWriter().Obj().KV("s", "q\"b\\c\u0001\n").KV("n", (string)null).KVRaw("l", list).EndObj().ToString();
            Assert.Equal("{\"s\":\"q\\\"b\\\\c\\u0001\\n\",\"n\":null,\"l\":[1,2]}", json);
        }

        [Fact]
        public void JsonMiniReadsOnlyABareTrueAndEscapedQuotes() {
            // A quoted "true" is a string, not a bool, so GetBool gives false for it.
            Assert.False(JsonMini.GetBool("{\"valid\":\"true\"}", "valid"));
            Assert.True(JsonMini.GetBool("{\"valid\": true}", "valid"));
            Assert.Equal("a\"b", JsonMini.GetString("{\"plan\":\"a\\\"b\",\"x\":1}", "plan"));
        }

        [Fact]
        public void ParserKeepsNestingObjectItemsAndNumbersAsStrings() {
            var d = Parser.ParseObject("{\"a\":{\"b\":[{\"c\":1},2,\"s\",[3],{\"d\":null}]},\"n\":12.5,\"t\":true}");
            var b = (List<Dictionary<string, object>>)((Dictionary<string, object>)d["a"])["b"];
            // Of the five array items only the two objects are kept; 2, "s" and [3] are dropped.
            // b[1] is therefore {"d":null}.
            Assert.Equal(2, b.Count);
            Assert.Equal("1", b[0]["c"]);
            Assert.Null(b[1]["d"]);
            Assert.Equal("12.5", d["n"]);
            Assert.Equal(true, d["t"]);
        }
    }
}
