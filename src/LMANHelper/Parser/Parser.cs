/*
 * Turns raw syslog text from several device formats into StandartSyslog records and converts those
 * records to and from JSON. The PRI-based parsers split PRI into facility (PRI / 8) and severity
 * (the remainder) and look up their names in Helper.Facility and Helper.Severity. Each parser
 * stamps SystemDateTime with the local receive time. Each parse and serialize method catches its
 * own exceptions, logs them through Helper.LogIt, and returns null, or "" for serialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace LMANHelper.Parser
{
    public class Parser
    {
        #region Constructors



        public Parser()
        {
        }

        #endregion



        #region Parsers To Store In DB
        /// <summary>
        /// Example: "&lt;190&gt;x router: link up" gives PRI 190, facility 23 and severity 6 (local
        /// use 7, Informational), and Message "link up". Without a &lt;digits&gt; PRI,
        /// Convert.ToInt32("") throws and null is returned.
        /// </summary>
        public StandartSyslog ParseToStandartFormat_Draytek(string rawData)
        {
            try
            {

                StandartSyslog sysmsg = new StandartSyslog();

                string pattern_PRI = @"(?<=<)\d+(?=>)";
                // The first run of one non-'>' character, word characters, whitespace, digits,
                // whitespace and a colon-separated time. It is "" when nothing matches.
                string pattern_RouterDateTime = @"[^>]\w*\s\d*\s\d*:\d*:\d*";
                // The first ": " and the rest of that line; a time such as 10:00:00 is skipped
                // because its colons are not followed by a space. Remove then drops the ": ". With
                // no match, Remove throws, so the message must contain ": ".
                string pattern_Message = @": .+";


                Regex regex = new Regex(pattern_PRI);
                Match match = regex.Match(rawData);
                int pri = Convert.ToInt32(match.Value);
                // PRI 190 gives facility 23 and severity 6. PRI 192 or more gives a facility past
                // the 24 names, and ElementAt throws.
                int facility = pri / 8;
                int severity = pri - facility * 8;

                sysmsg.PRI = pri;
                sysmsg.Severity = severity;
                sysmsg.Facility = facility;
                sysmsg.Type = Helper.Facility.ElementAt(facility);
                sysmsg.Level = Helper.Severity.ElementAt(severity);


                regex = new Regex(pattern_RouterDateTime);
                match = regex.Match(rawData);
                sysmsg.RouterDateTime = match.Value;
                sysmsg.SystemDateTime = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");


                regex = new Regex(pattern_Message);
                match = regex.Match(rawData);
                sysmsg.Message = match.Value.Remove(0, 2);

                return sysmsg;
            }
            catch (Exception ex)
            {
                Helper.LogIt(ex.ToString() + rawData);
                return null;
            }


        }

        /// <summary>
        /// Expects at least five ';'-separated fields. Field 0 starts with "&lt;PRI&gt;", and
        /// fields 3 and 4 carry the DATE= and TIME= values. The whole raw text is kept as Message.
        /// </summary>
        public StandartSyslog ParseToStandartFormat_HSP500(string rawData)
        {
            try
            {
                StandartSyslog sysmsg = new StandartSyslog();


                string[] parts = rawData.Split(';');

                if (parts.Length < 5)
                {
                    Helper.LogIt("HSP500 message has too few fields: " + rawData);
                    return null;
                }


                sysmsg.PRI = Convert.ToInt32(hsp500_pri(parts[0]));
                sysmsg.Facility = sysmsg.PRI / 8;
                sysmsg.Severity = sysmsg.PRI - sysmsg.Facility * 8;

                sysmsg.Type = Helper.Facility.ElementAt(sysmsg.Facility);
                sysmsg.Level = Helper.Severity.ElementAt(sysmsg.Severity);

                sysmsg.RouterDateTime = hsp500_date(parts[3], parts[4]);
                sysmsg.SystemDateTime = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                sysmsg.Message = rawData;

                return sysmsg;
            }
            catch (Exception ex)
            {
                Helper.LogIt(ex.ToString() + rawData);
                return null;
            }
        }

        /// <summary>
        /// Drops the first character and cuts at the first '&gt;', so "&lt;190&gt;abc" gives "190".
        /// Without '&gt;', IndexOf returns -1, Remove throws, and the caller returns null.
        /// </summary>
        private string hsp500_pri(string raw)
        {
            string rest = raw.Remove(0, 1);

            return rest.Remove(rest.IndexOf('>'));
        }

        private string hsp500_date(string date, string time)
        {
            // Removes the prefixes wherever they appear and joins the results with a space, so
            // "DATE=d" and "TIME=t" give "d t".
            return date.Replace("DATE=", "") + " " + time.Replace("TIME=", "");
        }

        /// <summary>
        /// Example: "&lt;34&gt;1 TS host app 12 ID1 - hello" gives PRI 34, facility 4, severity 2,
        /// RouterDateTime "TS" and Message "hello".
        /// </summary>
        public StandartSyslog ParseToStandartFormat_RFC5424(string rawData)
        {
            try
            {

                StandartSyslog sysmsg = new StandartSyslog();

                string pattern_PRI = @"(?<=<)\d+(?=>)";
                // "<PRI>VERSION TIMESTAMP HOSTNAME APP-NAME PROCID MSGID SD [MSG]", where SD is "-" or
                // one or more "[...]" elements.
                string pattern_RouterDateTime = @"(?<=^<\d{1,3}>\d{1,2} )\S+";
                // Matches the five header fields after VERSION, each with its trailing space. Then
                // it matches SD, whose bracketed elements may hold backslash-escaped characters
                // such as \], and finally one space or the end of the text. Message is everything
                // after the match and may be empty.
                string pattern_Message = @"^<\d{1,3}>\d{1,2} (\S+ ){5}(-|(\[([^\]\\]|\\.)*\])+)( |$)";


                Regex regex = new Regex(pattern_PRI);
                Match match = regex.Match(rawData);
                int pri = Convert.ToInt32(match.Value);
                int facility = pri / 8;
                int severity = pri - facility * 8;

                sysmsg.PRI = pri;
                sysmsg.Severity = severity;
                sysmsg.Facility = facility;
                sysmsg.Type = Helper.Facility.ElementAt(facility);
                sysmsg.Level = Helper.Severity.ElementAt(severity);


                regex = new Regex(pattern_RouterDateTime);
                match = regex.Match(rawData);
                sysmsg.RouterDateTime = match.Value;
                sysmsg.SystemDateTime = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");


                regex = new Regex(pattern_Message);
                match = regex.Match(rawData);
                if (!match.Success)
                    throw new FormatException("No RFC 5424 header");
                sysmsg.Message = rawData.Substring(match.Length);

                return sysmsg;
            }
            catch (Exception ex)
            {
                Helper.LogIt(ex.ToString() + rawData);
                return null;
            }
        }

        /// <summary>
        /// Expects comma fields date,level,?,message; fewer than 4 fields throws and returns null.
        /// The message keeps its own commas. PRI values are set to 0 because the format carries none.
        /// </summary>
        public StandartSyslog ParseToStandartFormat_SundrayNAC(string rawData)
        {
            try
            {

                StandartSyslog sysmsg = new StandartSyslog();
                string[] splittedStr = rawData.Split(new[] { ',' }, 4);

                sysmsg.PRI = 0;
                sysmsg.Severity = 0;
                sysmsg.Facility = 0;
                // Field 1 fills both Type and Level; field 2 is not used.
                sysmsg.Type = splittedStr[1];
                sysmsg.Level = splittedStr[1];


                sysmsg.RouterDateTime = splittedStr[0];
                sysmsg.SystemDateTime = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                sysmsg.Message = splittedStr[3];


                return sysmsg;
            }
            catch (Exception ex)
            {
                Helper.LogIt(ex.ToString() + rawData);
                return null;
            }
        }

        /// <summary>
        /// Reads PRI like the other parsers but sets RouterDateTime to "". Message is the text
        /// between the first and second '&gt;', so "&lt;13&gt;hello&gt;x" gives "hello", and any
        /// '&gt;' inside the message cuts it short.
        /// </summary>
        public StandartSyslog ParseToStandartFormat_SundrayNAC_2(string rawData)
        {
            try
            {

                StandartSyslog sysmsg = new StandartSyslog();
                string[] splittedStr = rawData.Split('>');

                string pattern_PRI = @"(?<=<)\d+(?=>)";
                Regex regex = new Regex(pattern_PRI);
                Match match = regex.Match(rawData);

                int pri = Convert.ToInt32(match.Value);
                int facility = pri / 8;
                int severity = pri - facility * 8;

                sysmsg.PRI = pri;
                sysmsg.Severity = severity;
                sysmsg.Facility = facility;
                sysmsg.Type = Helper.Facility.ElementAt(facility);
                sysmsg.Level = Helper.Severity.ElementAt(severity);


                sysmsg.RouterDateTime = "";
                sysmsg.SystemDateTime = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                sysmsg.Message = splittedStr[1];


                return sysmsg;
            }
            catch (Exception ex)
            {
                Helper.LogIt(ex.ToString() + rawData);
                return null;
            }
        }
        #endregion

        #region Mac Confirmation Command MSG Parser
        /// <summary>
        /// Skips a 6-byte prefix, decodes the rest as ASCII and splits on Environment.NewLine,
        /// keeping empty entries. Exactly 6 bytes give a list holding one empty string. Fewer bytes
        /// make the buffer size negative, which throws and yields null.
        /// </summary>
        public List<string> Parse_MACConfirmation(byte[] rawData)
        {
            try
            {
                byte[] buffer = new byte[rawData.Length - 6];
                Buffer.BlockCopy(rawData, 6, buffer, 0, buffer.Length);
                return Encoding.ASCII.GetString(buffer).Split(new string[] { Environment.NewLine }, StringSplitOptions.None).ToList();
            }
            catch (Exception ex)
            {
                Helper.LogIt(ex.ToString());
                return null;
            }
        }
        #endregion


        #region Serialize & Deserialize
        /// <summary>
        /// Newtonsoft writes every public property, UID included. Returns "" if serialization
        /// fails.
        /// </summary>
        public String SerializeSyslogMessage(StandartSyslog log)
        {
            try
            {

                return JsonConvert.SerializeObject(log);
            }
            catch (Exception ex)
            {

                Helper.LogIt(ex.ToString());
                return "";
            }
        }


        /// <summary>
        /// Returns null both for malformed JSON and for the JSON literal null.
        /// </summary>
        public StandartSyslog DeserializeSyslogFromString(string sysMsg)
        {
            try
            {
                return JsonConvert.DeserializeObject<StandartSyslog>(sysMsg);

            }
            catch (Exception ex)
            {

                Helper.LogIt(ex.ToString());
                return null;
            }
        }








        /// <summary>
        /// Decodes the bytes as UTF-8, then works like DeserializeSyslogFromString.
        /// </summary>
        public StandartSyslog DeserializeSyslogFromByteArray(byte[] sysMsg)
        {
            try
            {
                return JsonConvert.DeserializeObject<StandartSyslog>(Encoding.UTF8.GetString(sysMsg));

            }
            catch (Exception ex)
            {

                Helper.LogIt(ex.ToString());
                return null;
            }
        }

        #endregion


    }


    /// <summary>
    /// Row type for the sqlite-net store and the JSON payload. No parser here sets ServerName or
    /// ServerAddress.
    /// </summary>
    public class StandartSyslog
    {
        /// <summary>
        /// sqlite-net assigns UID on insert, so a freshly parsed record holds 0.
        /// </summary>
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int UID { get; set; }

        public String ServerName { get; set; }
        public String ServerAddress { get; set; }
        public String SystemDateTime { get; set; }
        public String RouterDateTime { get; set; }

        public String Level { get; set; }
        public String Type { get; set; }
        public String Message { get; set; }


        public int Severity { get; set; }
        public int Facility { get; set; }
        public int PRI { get; set; }


        public StandartSyslog()
        {

        }

    }
}
