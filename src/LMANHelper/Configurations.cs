/*
 * Keeps the program's settings in one static ConfigParameters instance, con, and stores it as
 * encrypted JSON in LMANServer.config in the application base directory. At startup,
 * ReadConfigParametersFromFile either loads and decrypts the file into con or, if the file is
 * absent, writes a default file while leaving con unchanged. Saving serializes con with Json.NET,
 * encrypts the text through the shared Security instance and writes it to disk. Read and write
 * failures are logged through Helper.LogIt instead of being thrown. Fixed lists of router model
 * names are exposed alongside the settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LMANHelper.MultiLanguageHelper;
using Newtonsoft.Json;

namespace LMANHelper
{
    /// <summary>
    /// Json.NET serializes the whole object, so each public property becomes a key in the stored
    /// file. A key missing from an older file leaves that property at its default.
    /// </summary>
    public class ConfigParameters
    {
        public List<IPAndPort> SourcesToListen { get; set; }
        public IPAndPort UIServer { get; set; }
        public IPAndPort UIClient { get; set; }
        public string TimeStampLogFilePath { get; set; }
        public string TimeStampLogFilePattern { get; set; }
        public int TimeStampMaxLineCountForFile { get; set; }
        public string TIBApplicationLogFolderPath { get; set; }
        public string DatabaseFileName { get; set; }
        /// <summary>
        /// Holds the encrypted form produced by sec.EncryptStr in defaultConfig, not plain text.
        /// </summary>
        public string Password { get; set; }
        public string Language { get; set; }

        public string ArchiveFolderPath { get; set; }

        /// <summary>
        /// On load, zero (the int default) is treated as unset and replaced with 514.
        /// </summary>
        public int SyslogServerPort { get; set; }

        public class IPAndPort
        {
            public string ServerName { get; set; }
            public string ServerDescription { get; set; }
            
            public string IPAddress { get; set; }
            public int Port { get; set; }

            public string MACAddress { get; set; }
            
            public string ServerBrand { get; set; }
            
            public string ServerBrandModel { get; set; }
            
        }
    }

    public static class Configurations
    {
        /// <summary>
        /// One shared instance encrypts and decrypts both the file text and the default password.
        /// </summary>
        static Security sec = new Security();

        public static readonly string AppMainPath = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string ConfigFileNameAndPath = AppMainPath + "\\LMANServer.config";

        /// <summary>
        /// A successful load replaces this object entirely, so references to the previous instance
        /// held elsewhere no longer see later changes.
        /// </summary>
        public static ConfigParameters con = new ConfigParameters();
        
        /// <summary>
        /// The TR and EN lists have the same 19 entries in the same order and differ only in the
        /// series suffix, so an index in one points to the same model in the other.
        /// </summary>
        public static readonly List<string> DraytekTRModels = new List<string>()
            { "Vigor120", "Vigor122", "Vigor130", "Vigor300B", "Vigor2120 Serisi", "Vigor2132ac", "Vigor2700",
                "Vigor2710","Vigor2760 Delight Serisi","Vigor2820 Serisi","Vigor2830 Serisi","Vigor2832 Serisi","Vigor2860 Serisi",
                "Vigor2912 Serisi","Vigor3220 Serisi","Vigor2925 Serisi","Vigor2952 Serisi","Vigor2960","Vigor3900"};

        public static readonly List<string> DraytekENModels = new List<string>()
            { "Vigor120", "Vigor122", "Vigor130", "Vigor300B", "Vigor2120 Series", "Vigor2132ac", "Vigor2700",
                "Vigor2710","Vigor2760 Delight Series","Vigor2820 Series","Vigor2830 Series","Vigor2832 Series","Vigor2860 Series",
                "Vigor2912 Series","Vigor3220 Series","Vigor2925 Series","Vigor2952 Series","Vigor2960","Vigor3900"};

        public static readonly List<string> XentinoModels = new List<string>()
            {"HSP500"};

        public static readonly List<string> SundrayModels = new List<string>()
            {"Sundray NAC"};

        /// <summary>
        /// Exceptions from serialization or encryption are logged, and the file on disk is then
        /// left as it was.
        /// </summary>
        public static void SaveConfigParametersToFile()
        {
            try
            {
                string jsonstr = JsonConvert.SerializeObject(con);

                WriteStreamToFile(sec.EncryptFileString(jsonstr), ConfigFileNameAndPath);
            }
            catch (Exception exc)
            {
                Helper.LogIt(exc.ToString());
            }
        }

        public static void ReadConfigParametersFromFile()
        {
            if (File.Exists(ConfigFileNameAndPath))
            {
                // If reading fails, ReadFileStream returns an empty string instead of throwing.
                string fileText = ReadFileStream(ConfigFileNameAndPath);
                string decrypted = sec.DecryptFileString(fileText);

                // If decryption yields nothing, con keeps its current value and the file is not
                // rewritten.
                if (!string.IsNullOrEmpty(decrypted))
                {
                    con = JsonConvert.DeserializeObject<ConfigParameters>(decrypted);
                    // Example: stored JSON with no SyslogServerPort key deserializes the port as
                    // 0, so it becomes 514 and the updated settings are saved back at once.
                    if (con.SyslogServerPort == 0)
                    {
                        con.SyslogServerPort = 514;
                        SaveConfigParametersToFile();
                    }
                }
            }
            else
                CreateConfigurationFileWithDefaultParameters();
        }

        /// <summary>
        /// Only writes defaults to disk and does not touch con, so code that needs the defaults in
        /// memory must call defaultConfig or read the file again.
        /// </summary>
        public static void CreateConfigurationFileWithDefaultParameters()
        {
            try
            {
                string jsonstr = JsonConvert.SerializeObject(defaultConfig());
                WriteStreamToFile(sec.EncryptFileString(jsonstr), ConfigFileNameAndPath);
            }
            catch (Exception exc)
            {
                Helper.LogIt(exc.ToString());
            }
        }

        /// <summary>
        /// Builds a new object on every call, so callers can change it without affecting con.
        /// </summary>
        public static ConfigParameters defaultConfig()
        {
            // The UI endpoints use loopback on adjacent ports, 51115 for the server and 51114 for
            // the client. The log and archive paths end with a backslash so file names can be
            // appended, while DatabaseFileName starts with one so it can follow a folder path.
            return new ConfigParameters()
            {
                SourcesToListen = new List<ConfigParameters.IPAndPort>(),

                UIClient = new ConfigParameters.IPAndPort()
                    {ServerName = "UIClient", ServerDescription = "UIClient", IPAddress = "127.0.0.1", Port = 51114},
                UIServer = new ConfigParameters.IPAndPort()
                    {ServerName = "UIServer", ServerDescription = "UIServer", IPAddress = "127.0.0.1", Port = 51115},
                TIBApplicationLogFolderPath = Helper.GetIPLogDataPath(),
                TimeStampLogFilePath = Configurations.AppMainPath + "\\Logs\\",
                TimeStampLogFilePattern = "yyyyMMdd_HHmmss",
                TimeStampMaxLineCountForFile = 10000,
                DatabaseFileName = "\\LMAN.db",
                Password = Configurations.sec.EncryptStr("admin"),
                Language = MLangHelper.GetLang(),
                ArchiveFolderPath = Configurations.AppMainPath + "\\Archives\\",
                SyslogServerPort = 514

            };
            
        }

        /// <summary>
        /// Does nothing for a null or empty path. It overwrites any existing file and logs I/O
        /// errors instead of throwing them.
        /// </summary>
        public static void WriteStreamToFile(string str, string fileNameAndPath)
        {
            if (!string.IsNullOrEmpty(fileNameAndPath))
            {
                try
                {
                    StreamWriter r = new StreamWriter(fileNameAndPath);
                    r.Write(str);
                    r.Close();
                }
                catch (Exception exc)
                {
                    Helper.LogIt(exc.ToString());
                }
            }
        }

        /// <summary>
        /// Returns the whole file text, or an empty string if opening or reading throws.
        /// </summary>
        private static string ReadFileStream(string filePathAndName)
        {
            string jsonfile = "";
            try
            {
                StreamReader r = new StreamReader(filePathAndName);
                jsonfile = r.ReadToEnd();

                r.Close();
            }
            catch (Exception exc)
            {
                Helper.LogIt(exc.ToString());
            }

            return jsonfile;
        }

        /// <summary>
        /// Produces the same JSON that is stored on disk, but unencrypted, for con or a given
        /// object. DeserializeFromString is the inverse and throws on malformed JSON.
        /// </summary>
        public static string SerializeToJson()
        {
            return JsonConvert.SerializeObject(con);
        }

        public static string SerializeToJson(ConfigParameters c)
        {
            return JsonConvert.SerializeObject(c);
        }

        public static ConfigParameters DeserializeFromString(string str)
        {
            return JsonConvert.DeserializeObject<ConfigParameters>(str);
        }
    }
}
