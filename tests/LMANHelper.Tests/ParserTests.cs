/*
 * Feeds each device parser one well-formed line and compares PRI, Facility, Severity, Type, Level,
 * RouterDateTime and Message, packed by Fields in that order. Malformed lines must give null and
 * leave the line in the server log. The JSON and MAC-confirmation helpers are checked for round
 * trips and bad input.
 */
using System;
using System.Linq;
using System.Text;
using LMANHelper.Parser;
using Xunit;

namespace LMANHelper.Tests
{
    public class ParserTests
    {
        readonly Parser.Parser parser = new Parser.Parser();

        static object[] Fields(StandartSyslog s)
        {
            return new object[] { s.PRI, s.Facility, s.Severity, s.Type, s.Level, s.RouterDateTime, s.Message };
        }

        [Fact]
        public void DraytekAndRfc5424LinesGivePriFacilitySeverityTimeAndText()
        {
            // Facility is PRI divided by 8 and severity the remainder: 134 gives 16 and 6, local0
            // and Informational. The message is the text after the tag's colon.
            Assert.Equal(new object[] { 134, 16, 6, "local use 0  (local0)", "Informational", "Jan 12 10:11:12", "WAN up" },
                Fields(parser.ParseToStandartFormat_Draytek("<134>Jan 12 10:11:12 Vigor: WAN up")));
            Assert.Equal(new object[] { 5, 0, 5, "kernel messages", "Notice", "Jan 12 10:11:13", "link down" },
                Fields(parser.ParseToStandartFormat_Draytek("<5>Jan 12 10:11:13 Vigor: link down")));
            // The RFC 5424 timestamp is kept as written, and the message is what follows the
            // structured data.
            Assert.Equal(new object[] { 165, 20, 5, "local use 4  (local4)", "Notice", "2003-10-11T22:14:15.003Z", "An application event" },
                Fields(parser.ParseToStandartFormat_RFC5424("<165>1 2003-10-11T22:14:15.003Z mymachine evntslog - ID47 [exampleSDID@32473 iut=\"3\"] An application event")));
        }

        [Fact]
        public void Hsp500LineTakesDateAndTimeFields()
        {
            string line = "<165>HSP500;MAC=00AABB;login ok;DATE=2026-12-18;TIME=10:11:12";
            // HSP500 keeps the whole line as the message and joins the DATE and TIME fields with a
            // space.
            Assert.Equal(new object[] { 165, 20, 5, "local use 4  (local4)", "Notice", "2026-12-18 10:11:12", line },
                Fields(parser.ParseToStandartFormat_HSP500(line)));
        }

        [Fact]
        public void SundrayNacFormsGiveTheirFields()
        {
            // The comma form has no priority, so PRI, facility and severity stay 0, and its level
            // field fills both Type and Level. The second form reads the priority in angle
            // brackets and ends the message at the next '>'.
            Assert.Equal(new object[] { 0, 0, 0, "warning", "warning", "2026-12-18 10:11:12", "user logged in" },
                Fields(parser.ParseToStandartFormat_SundrayNAC("2026-12-18 10:11:12,warning,auth,user logged in")));
            Assert.Equal(new object[] { 11, 1, 3, "user-level messages", "Error", "", "user logged out" },
                Fields(parser.ParseToStandartFormat_SundrayNAC_2("<11>user logged out>tail")));
        }

        /// <summary>
        /// The broken cases are: a missing priority; a facility past 23 (200 / 8 = 25); RFC5424
        /// text without a colon; HSP500 lines with too few fields or no '&lt;'; a comma line with
        /// too few fields; and a non-numeric priority.
        /// </summary>
        [Theory]
        [InlineData("Draytek", "Vigor: no priority")]
        [InlineData("Draytek", "<200>Jan 12 10:11:12 Vigor: facility past 23")]
        [InlineData("RFC5424", "<34>Oct 11 22:14:15 no colon")]
        [InlineData("HSP500", "<134>HSP500;DATE=2026-12-18;TIME=10:11:12")]
        [InlineData("HSP500", "134;a;b;DATE=2026-12-18;TIME=10:11:12")]
        [InlineData("SundrayNAC", "2026-12-18 10:11:12,warning")]
        [InlineData("SundrayNAC_2", "<x1>text")]
        public void MalformedLineGivesNullAndIsLogged(string device, string line)
        {
            // Reflection finds the parser by name, so each must be public and named
            // ParseToStandartFormat_ plus the device.
            var parse = typeof(Parser.Parser).GetMethod("ParseToStandartFormat_" + device);
            Assert.Null(parse.Invoke(parser, new object[] { line }));
            Assert.Contains(line, Wait.LogText());
        }

        [Fact]
        public void SyslogJsonRoundTripsAsStringAndUtf8Bytes()
        {
            var msg = parser.ParseToStandartFormat_Draytek("<134>Jan 12 10:11:12 Vigor: Bağlantı kuruldu");
            string json = parser.SerializeSyslogMessage(msg);
            // Non-ASCII text is written unescaped. Truncated JSON deserializes to null instead of
            // throwing.
            Assert.Contains("Bağlantı kuruldu", json);
            Assert.Equal(json, parser.SerializeSyslogMessage(parser.DeserializeSyslogFromString(json)));
            Assert.Equal(json, parser.SerializeSyslogMessage(parser.DeserializeSyslogFromByteArray(Encoding.UTF8.GetBytes(json))));
            Assert.Null(parser.DeserializeSyslogFromString("{\"PRI\":"));
        }

        [Fact]
        public void MacConfirmationSkipsHeaderAndSplitsLines()
        {
            var frame = new byte[6].Concat(Encoding.ASCII.GetBytes("00AABBCCDDEE" + Environment.NewLine + "112233445566")).ToArray();
            // The first six bytes are a header that is skipped, and the rest is split on
            // Environment.NewLine. A frame shorter than the header gives null.
            Assert.Equal(new[] { "00AABBCCDDEE", "112233445566" }, parser.Parse_MACConfirmation(frame));
            Assert.Null(parser.Parse_MACConfirmation(new byte[5]));
        }
    }
}
