/*
 * Checks the JSON parser and writer from Quatetec.Util. One document holding every value kind is
 * parsed, read back through the typed accessors and written out again. Values built by hand are
 * serialized, wrong shapes and damaged text are probed, and dates are converted to and from UTC
 * text. Parsing goes through both new JsonParser(text).Parse() and JsonValue.Parse, and ToString
 * is the writer in every test.
 */
using System;
using System.Collections.Generic;
using Quatetec.Util;
using Xunit;

namespace Security.Tests
{
    public class JsonTests
    {
        [Fact]
        public void ParseReadsEveryKindAndWritesItBack()
        {
            string sJson = "{\"entries\":[{\"name\":\"a \\\"b\\\"\\\\c\\n\\u00e9\",\"size\":1024,\"client_modified\":\"2020-01-31T12:00:00Z\"}],"
                + "\"rate\":2.5,\"has_more\":true,\"done\":false,\"cursor\":null,\"empty\":{}}";
            JsonValue aRoot = new JsonParser(sJson).Parse();

            Dictionary<string, JsonValue> vRoot = aRoot.Value as Dictionary<string, JsonValue>;
            JsonValue aFile = vRoot["entries"].ValueAsArray[0];
            Assert.Equal("a \"b\"\\c\n\u00e9", aFile["name"].ValueAsString);
            Assert.Equal(1024, aFile["size"].ValueAsNumber);
            // A number is also readable as a string, and 1024 comes back as "1024" with no decimal
            // part.
            Assert.Equal("1024", aFile["size"].ValueAsString);
            // Date-like text stays a string.
            Assert.Equal("2020-01-31T12:00:00Z", aFile["client_modified"].Value);
            Assert.Equal(2.5, vRoot["rate"].ValueAsNumber);
            Assert.True(vRoot["has_more"].ValueAsBoolean);
            Assert.False(vRoot["done"].ValueAsBoolean);
            Assert.Null(vRoot["cursor"].Value);
            // An empty object reads as an empty dictionary, not as null.
            Assert.Empty(vRoot["empty"].ValueAsObject);

            string sWritten = aRoot.ToString();
            Assert.Equal(sJson.Replace("\\u00e9", "\u00e9"), sWritten);
            // Parsing the written text and writing it again gives the same text, so output is
            // stable across a round trip.
            Assert.Equal(sWritten, JsonValue.Parse(sWritten).ToString());
        }

        [Fact]
        public void BuiltValuesWriteAsCallersStoreThem()
        {
            // As KeychainContainerFile writes its header; a null slot in the array stays null.
            JsonValue aEntry = new JsonValue(JsonType.JSON_OBJECT);
            aEntry["filename"] = new JsonValue(JsonType.JSON_STRING, "k_1.spe");
            aEntry["size"] = new JsonValue(JsonType.JSON_NUMBER, (double)300);
            aEntry["modified"] = new JsonValue(new DateTime(2021, 5, 6, 7, 8, 9, 250, DateTimeKind.Utc));
            JsonValue aContent = new JsonValue(JsonType.JSON_ARRAY, new JsonValue[] { aEntry, null });

            // The double 300 is written without a fraction, the DateTime becomes ISO text with
            // milliseconds and a trailing Z, and the null array slot is written as null.
            Assert.Equal("[{\"filename\":\"k_1.spe\",\"size\":300,\"modified\":\"2021-05-06T07:08:09.250Z\"},null]", aContent.ToString());
        }

        [Fact]
        public void WrongShapesGiveNullAndMissingKeysOrDamagedTextThrow()
        {
            JsonValue aObject = JsonValue.Parse("{\"a\":\"x\"}");
            // Accessors for the wrong shape give null, while indexing a missing key throws
            // KeyNotFoundException.
            Assert.Null(aObject.ValueAsArray);
            Assert.Null(aObject["a"].ValueAsObject);
            Assert.Throws<KeyNotFoundException>(() => aObject["b"]);
            // Empty text, an unclosed array and text left over after the value all fail to parse.
            Assert.ThrowsAny<Exception>(() => JsonValue.Parse(""));
            Assert.ThrowsAny<Exception>(() => JsonValue.Parse("[1,2"));
            Assert.ThrowsAny<Exception>(() => JsonValue.Parse("{} x"));
        }

        [Fact]
        public void DatesGoToUtcTextAndBack()
        {
            DateTime dtUtc = new DateTime(2020, 1, 31, 12, 0, 5, 123, DateTimeKind.Utc);
            // The second argument chooses whether milliseconds are written: 12:00:05.123 becomes
            // either .123Z or no fraction at all.
            Assert.Equal("2020-01-31T12:00:05.123Z", JsonParser.DateTimeToString(dtUtc, true));
            Assert.Equal("2020-01-31T12:00:05Z", JsonParser.DateTimeToString(dtUtc, false));
            // A local time is turned back into UTC before writing, so it gives the same text as
            // the UTC value.
            Assert.Equal("2020-01-31T12:00:05.123Z", JsonParser.DateTimeToString(dtUtc.ToLocalTime(), true));

            DateTime dtBack = JsonParser.StringToDateTime("2020-01-31T12:00:05.123Z");
            Assert.Equal(dtUtc, dtBack);
            Assert.Equal(DateTimeKind.Utc, dtBack.Kind);
            // Text without a fraction parses too, giving a whole-second UTC time.
            Assert.Equal(new DateTime(2020, 1, 31, 12, 0, 5, DateTimeKind.Utc), JsonParser.StringToDateTime("2020-01-31T12:00:05Z"));

            JsonValue aStored = JsonValue.Parse(new JsonValue(dtUtc).ToString());
            Assert.Equal(dtUtc, aStored.ValueAsDateTime);
            // DateTime.MinValue survives being stored in a JsonValue, written out and read back.
            Assert.Equal(DateTime.MinValue, JsonValue.Parse(new JsonValue(DateTime.MinValue).ToString()).ValueAsDateTime);
        }
    }
}
