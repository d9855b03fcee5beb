/*
 * Gathers shared routines: syslog code tables for the parsers, lookup of the IpLogImzalayici
 * folders through its service registry key, MD5 hex hashing, control of Windows services through
 * sc.exe and ServiceController, a timestamped file logger, zip archiving of one day's signed log
 * files, and a UDP port check. Many methods catch their own exceptions, pass them to LogIt, and
 * return an empty, false, null or "Error" result. The start and stop wrappers do not catch, and
 * their status wait can throw. LogIt writes under Configurations.AppMainPath, so that path must be
 * set before any failure here is logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Diagnostics;
using Microsoft.Win32;
using System.ServiceProcess;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using Newtonsoft.Json;
using IniParser;
using Microsoft.VisualBasic;
using LMANHelper.Parser;

namespace LMANHelper
{
    public static class Helper
    {
        public static bool isStarted = false;


        /// <summary>
        /// Unnamed, so it orders log writes only among threads of this process, not between
        /// processes.
        /// </summary>
        private static Mutex mut = new Mutex();

        /// <summary>
        /// Indexed by syslog severity code 0 to 7. The parsers pass PRI minus 8 times facility
        /// straight to ElementAt, so the order must stay as it is.
        /// </summary>
        public readonly static List<string> Severity = new List<string>()
        {
            "Emergency",	          //(0)	Emergency: system is unusable
	        "Alert",		      //(1)	Alert: action must be taken immediately
	        "Critical",	              //(2)	Critical: critical conditions
	        "Error",		      //(3)	Error: error conditions
	        "Warning",	              //(4)	Warning: warning conditions
	        "Notice",		      //(5)	Notice: normal but significant condition
	        "Informational",            //(6)	Informational: informational messages
	        "Debug"		      //(7)	Debug: debug-level messages
        };

        /// <summary>
        /// Indexed by facility code 0 to 23, which the parsers compute as PRI divided by 8. A PRI
        /// of 192 or more gives 24 or more, ElementAt throws, and the parser logs and returns null.
        /// </summary>
        public readonly static List<string> Facility = new List<string>()
        {
            "kernel messages",           //(0)	kernel messages
	        "user-level messages",       //(1)	user-level messages
	        "mail system",               //(2)	mail system
	        "system daemons",            //(3)	system daemons
	        "security/authorization messages",   //(4)	security/authorization messages
	        "messages generated internally by syslogd",               //(5)	messages generated internally by syslogd
	        "line printer subsystem",         //(6)	line printer subsystem
	        "network news subsystem",         //(7)	network news subsystem
	        "UUCP subsystem", //(8)	UUCP subsystem
	        "clock daemon",                //(9)	clock daemon
	        "security/authorization messages",   //(10) security/authorization messages
	        "FTP daemon",                     //(11) FTP daemon
	        "NTP subsystem",   //(12) NTP subsystem
	        "log audit",   //(13) log audit
	        "log alert",  //(14) log alert
	        "clock daemon (note 2)",    //(15) clock daemon (note 2)
	        "local use 0  (local0)",              //(16) local use 0  (local0)
	        "local use 1  (local1)",              //(17) local use 1  (local1)
	        "local use 2  (local2)",              //(18) local use 2  (local2)
	        "local use 3  (local3)",              //(19) local use 3  (local3)
	        "local use 4  (local4)",              //(20) local use 4  (local4)
	        "local use 5  (local5)",              //(21) local use 5  (local5)
	        "local use 6  (local6)",              //(22) local use 6  (local6)
	        "local use 7  (local7)"               //(23) local use 7  (local7)
        };


        /// <summary>
        /// readonly fixes only the field; any caller can still add to or clear the list itself.
        /// </summary>
        public readonly static List<string> BrandList = new List<string>
        {
            "Draytek",
            "Xentino",
            "Sundray"
        };

        /// <summary>
        /// Accepts one hex digit in either case. Separators such as ':' or '-' are rejected.
        /// </summary>
        public static bool CheckMACAddressChar(char key)
        {
            if (new List<char>() { 'a', 'A', 'b', 'B', 'c', 'C', 'd', 'D', 'e', 'E', 'f', 'F', '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' }.Contains(key))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Reads StorageFolder from the [Settings] section of ipLogImzalayici.ini next to the
        /// service's ImagePath. Returns "" when the service key is absent or ImagePath or the
        /// setting is blank. On failure it returns "Error" followed by the exception text, so
        /// callers must test for that prefix to tell it from a path.
        /// </summary>
        public static string GetIPLogDataPath()
        {
            try
            {
                string logDataPath = "";

                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\IpLogImzalayici"))
                {
                    if (key != null)
                    {
                        string value = key.GetValue("ImagePath").ToString();

                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            // Keeps all but the last 11 characters of ImagePath and uses that
                            // prefix as the folder of the ini file. An ImagePath shorter than 11
                            // characters makes Remove throw, which ends in the "Error" result.
                            value = value.Remove(value.Length - 11);

                            // The ini file name is appended with no separator, so the prefix must
                            // already end with a backslash.
                            string data = new FileIniDataParser().ReadFile(value + @"ipLogImzalayici.ini")["Settings"]["StorageFolder"];

                            if (!string.IsNullOrWhiteSpace(data))
                                logDataPath = data;
                        }
                    }
                }

                return logDataPath;
            }
            catch (Exception ex)
            {
                LogIt(ex.ToString());
                return "Error" + ex.ToString();
            }
        }


        /// <summary>
        /// Same registry lookup as GetIPLogDataPath, with the same "" and "Error" results, but
        /// returns the shortened ImagePath itself. Archiver builds its source folder from this
        /// value.
        /// </summary>
        public static string GetIPLogMainPath()
        {
            try
            {
                string logDataPath = "";

                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\IpLogImzalayici"))
                {
                    if (key != null)
                    {
                        string value = key.GetValue("ImagePath").ToString();

                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            value = value.Remove(value.Length - 11);

                            return value;
                        }
                    }
                }

                return logDataPath;
            }
            catch (Exception ex)
            {
                LogIt(ex.ToString());
                return "Error" + ex.ToString();
            }
        }



        /// <summary>
        /// Hashes the UTF-8 bytes of input. The result is always 32 lowercase hex characters, two
        /// for each byte of the 16-byte digest. A null input throws out of this method.
        /// </summary>
        public static string GetMd5Hash(string input)
        {
            using (var md5Hash = System.Security.Cryptography.MD5.Create())
            {
                // Convert the input string to a byte array and compute the hash.
                byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(input));


                // Create a new Stringbuilder to collect the bytes
                // and create a string.
                StringBuilder sBuilder = new StringBuilder();

                // Loop through each byte of the hashed data 
                // and format each one as a hexadecimal string.
                for (int i = 0; i < data.Length; i++)
                    sBuilder.Append(data[i].ToString("x2"));

                // Return the hexadecimal string.
                return sBuilder.ToString();
            }
        }


        /// <summary>
        /// Recomputes the hash of input with GetMd5Hash and compares it ordinally while ignoring
        /// case, so a stored uppercase hex hash still matches the lowercase output.
        /// </summary>
        public static bool VerifyMd5Hash(System.Security.Cryptography.MD5 md5Hash, string input, string hash)
        {

            using (md5Hash = System.Security.Cryptography.MD5.Create())
            {
                string hashOfInput = GetMd5Hash(input);

                StringComparer comparer = StringComparer.OrdinalIgnoreCase;

                if (0 == comparer.Compare(hashOfInput, hash))
                    return true;
                else
                    return false;
            }
        }

        public static bool IsLMANServiceInstalled { get { return isServiceInstalled("LMANService"); } set { value = isServiceInstalled("LMANService"); } }


        /// <summary>
        /// Reading these makes ServiceController throw InvalidOperationException when the service
        /// is not installed, so check IsLMANServiceInstalled first.
        /// </summary>
        public static ServiceControllerStatus LMANServiceStatus { get { return getServiceStatus("LMANService"); } set { value = getServiceStatus("LMANService"); } }
        public static ServiceControllerStatus IpLogImzalayiciServiceStatus { get { return getServiceStatus("IpLogImzalayici"); } set { value = getServiceStatus("IpLogImzalayici"); } }


        /// <summary>
        /// These check installation first, so an absent service reads as not running instead of
        /// throwing.
        /// </summary>
        public static bool IsLmanServiceRunning { get { return isServiceRunning("LMANService"); } }
        public static bool IsIpLogImzalayiciRunning { get { return isServiceRunning("IpLogImzalayici"); } }


        private static bool isServiceInstalled(string serviceName)
        {
            // Exact, case-sensitive match on ServiceName; only the argument is trimmed.
            var service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == serviceName.Trim());
            if (service != null)
                return true;
            else
                return false;
        }

        private static bool isServiceRunning(string serviceName)
        {
            bool isRunning = false;

            if (isServiceInstalled(serviceName))
            {
                ServiceController sc = new ServiceController(serviceName);
                sc.Refresh();

                if (sc.Status == ServiceControllerStatus.Running)
                    isRunning = true;
                else
                    isRunning = false;
            }

            return isRunning;
        }

        private static bool isValidServiceName(string serviceName)
        {
            // Allows only letters, digits, '_', '.' and '-' after trimming, so the name cannot add
            // further arguments to the sc command lines built below. An empty or blank name fails.
            return System.Text.RegularExpressions.Regex.IsMatch(serviceName.Trim(), @"^[A-Za-z0-9_.\-]+$");
        }

        /// <summary>
        /// Waits at most 30 seconds; a service that has not reached the status by then throws
        /// System.ServiceProcess.TimeoutException to the caller.
        /// </summary>
        private static void waitForServiceStatus(ServiceControllerStatus status, string serviceName)
        {
            ServiceController sc = new ServiceController(serviceName);
            sc.WaitForStatus(status, TimeSpan.FromSeconds(30));
        }

        private static ServiceControllerStatus getServiceStatus(string serviceName)
        {
            ServiceController sc = new ServiceController(serviceName);
            sc.Refresh();

            return sc.Status;
        }

        /// <summary>
        /// Appends one line, "yyyy-MM-dd HH:mm:ss:fff : text", to ServerLog.txt under
        /// Configurations.AppMainPath. The finally block releases the mutex even when the append
        /// throws, and that exception then reaches the caller, including catch blocks that call
        /// LogIt.
        /// </summary>
        public static void LogIt(string str)
        {
            string line = "";
            line = line + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + " : ";
            line = line + str + Environment.NewLine;

            mut.WaitOne();
            try
            {
                File.AppendAllText(Configurations.AppMainPath + "\\ServerLog.txt", line);
            }
            finally
            {
                mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// Writes the assembly-qualified type name of obj followed directly by str, with no
        /// separator, to the same file. A null obj throws.
        /// </summary>
        public static void LogIt(Object obj, string str)
        {
            string line = "";
            line = line + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + " : ";
            line = line + obj.GetType().AssemblyQualifiedName + str + Environment.NewLine;

            File.AppendAllText(Configurations.AppMainPath + "\\ServerLog.txt", line);
        }

        /// <summary>
        /// Registers LMANService.exe from the folder of path as an auto-start service, then sets
        /// its description. sc requires the space after each "option=". Each Shell call runs hidden
        /// and, with timeout -1, waits without limit for sc to exit.
        /// </summary>
        public static void RecordLMANServiceToSystem(string path)
        {
            // LMANService servisini sisteme kaydet.
            Interaction.Shell("sc create LMANService Binpath= \"" + Path.GetDirectoryName(path) + @"\LMANService.exe" + "\" Displayname= \"LMANService\" start= auto", AppWinStyle.Hide, true, -1);
            Interaction.Shell("sc Description LMANService \"Calvenex LMAN Log Yönetimi Yazılımı - www.calvenex.com\"", AppWinStyle.Hide, true, -1);
        }

        public static void startService(string serviceName)
        {
            if (!isValidServiceName(serviceName))
            {
                LogIt("Invalid service name: " + serviceName);
                return;
            }

            // sc start returns once the start is requested, so the status wait below is what
            // follows the service to Running.
            Interaction.Shell("sc start " + serviceName.Trim(), AppWinStyle.Hide, true, -1);
            waitForServiceStatus(ServiceControllerStatus.Running, serviceName);
        }

        public static void stopService(string serviceName)
        {
            if (!isValidServiceName(serviceName))
            {
                LogIt("Invalid service name: " + serviceName);
                return;
            }

            Interaction.Shell("sc stop " + serviceName.Trim(), AppWinStyle.Hide, true, -1);
            waitForServiceStatus(ServiceControllerStatus.Stopped, serviceName);
        }

        public static void deleteService(string serviceName)
        {
            if (!isValidServiceName(serviceName))
            {
                LogIt("Invalid service name: " + serviceName);
                return;
            }

            // No status wait here: sc delete only marks the service for deletion, and Windows
            // removes it once it is stopped and its handles are closed.
            Interaction.Shell("sc delete " + serviceName.Trim(), AppWinStyle.Hide, true, -1);
        }

        /// <summary>
        /// Kills only the first process with that name; does nothing if none is running.
        /// </summary>
        public static void killService(string processName)
        {
            var process = Process.GetProcessesByName(processName).FirstOrDefault();
            if (process != null)
                Interaction.Shell("taskkill /f /pid " + process.Id, AppWinStyle.Hide, true, -1);
        }


        //IP LOG İMZALA
        public static void startIpLogImzaClient()
        {
            try
            {
                Process clientExe = new Process();
                // Drops the last 4 characters of the configured path and appends client.exe. A
                // path shorter than 4 characters throws, which, like a failed Start, is only
                // logged.
                int len = Configurations.con.TIBApplicationLogFolderPath.Length - 4;
                clientExe.StartInfo.FileName = Configurations.con.TIBApplicationLogFolderPath.Remove(len) + "client.exe";
                clientExe.Start();
            }
            catch (Exception ex)
            {

                LogIt(ex.ToString());
            }
        }

        public static void killIPLogImzalayici()
        {
            try
            {

                // /im ends every process with that image name, whatever started it. service.exe is
                // ended first, then client.exe after a 100 ms pause.
                Interaction.Shell("taskkill /f /im service.exe", AppWinStyle.Hide, true, -1);
                Thread.Sleep(100);
                Interaction.Shell("taskkill /f /im client.exe", AppWinStyle.Hide, true, -1);
            }
            catch (Exception ex)
            {

                LogIt(ex.ToString());
            }
        }

        public static void RestartLMANService()
        {
            // If the stop wait times out, the exception propagates and the start never runs.
            stopService("LMANService");
            startService("LMANService");
        }

        public static byte[] GetStringToBytes(string value)
        {
            // Parses hex text into bytes, so "0AFF" gives 0x0A, 0xFF. GetBytesToString is the
            // inverse, which lets Security keep its key and IV as hex text.
            return System.Runtime.Remoting.Metadata.W3cXsd2001.SoapHexBinary.Parse(value).Value;
        }

        public static string GetBytesToString(byte[] value)
        {
            return new System.Runtime.Remoting.Metadata.W3cXsd2001.SoapHexBinary(value).ToString();
        }

        /// <summary>
        /// Zips the .txt and .imza files of one day's signed_files folder, which is named ddMMyyyy
        /// from lastHour, into Archive_ddMMyyyyHHmm.zip under ArchiveFolderPath\yyyy\MM\dd, then
        /// deletes the originals. Any failure is only logged. The originals are deleted only after
        /// the archive has been fully written.
        /// </summary>
        public static void Archiver(DateTime lastHour)
        {
            try
            {
                // Message Archive folder structure -> "C:\ArchiveLogs\2018\09\13"

                string lastHourFolder = GetIPLogMainPath() + @"\signed_files\" + lastHour.ToString("ddMMyyyy");
                // Collapses a doubled backslash that appears when the main path already ends with
                // one, since the literal also starts with one.
                lastHourFolder = lastHourFolder.Replace(@"\\", @"\");

                string archiveFilename = "Archive_" + lastHour.ToString("ddMMyyyyHHmm") + ".zip";

                // An unset archive folder is replaced by the default and written back to the
                // config file before use.
                if (string.IsNullOrEmpty(Configurations.con.ArchiveFolderPath))
                {
                    Configurations.con.ArchiveFolderPath = Configurations.defaultConfig().ArchiveFolderPath;
                    Configurations.SaveConfigParametersToFile();
                }





                string storePath = Configurations.con.ArchiveFolderPath + "\\" + lastHour.ToString("yyyy") + "\\" + lastHour.ToString("MM") + "\\" + lastHour.ToString("dd");

                if (!Directory.Exists(storePath))
                    Directory.CreateDirectory(storePath);

                List<string> files = new List<string>();

                // Takes only top-level files whose names end in .txt or .imza, checked
                // case-sensitively. A missing day folder makes GetFiles throw, which is logged.
                var logFiles = Directory.GetFiles(lastHourFolder).Where(s => s.EndsWith(".txt") || s.EndsWith(".imza")).ToArray();
                if (logFiles != null && logFiles.Length > 0)
                    files.AddRange(logFiles);


                if (files.Count > 0)
                {
                    // ZipArchiveMode.Create creates a new file and throws if an archive of that
                    // name already exists, such as on a second run in the same minute. The catch
                    // then leaves every source file in place.
                    using (ZipArchive archive = ZipFile.Open(storePath + "\\" + archiveFilename, ZipArchiveMode.Create))
                        foreach (var item in files)
                        {
                            archive.CreateEntryFromFile(item, Path.GetFileName(item), CompressionLevel.Optimal);
                        }

                    // Remove files from original path when they added to archive
                    foreach (var item in files)
                    {
                        // Clearing the attributes first lets Delete succeed on read-only files. A
                        // file is deleted only if its attributes read back as exactly Normal after
                        // the pause.
                        File.SetAttributes(item, FileAttributes.Normal);
                        Thread.Sleep(30);
                        if (File.Exists(item) && File.GetAttributes(item) == FileAttributes.Normal)
                            File.Delete(item);
                    }
                }
            }
            catch (Exception ex)
            {
                LogIt(ex.ToString());

            }
        }

        /// <summary>
        /// Sends a custom control code to LMANService, which Windows accepts only in the range 128
        /// to 255. Failures, such as an absent service, are logged, not thrown.
        /// </summary>
        private static void ExecuteCommandOnService(int command)
        {
            try
            {
                using (ServiceController lmanServiceController = new ServiceController("LMANService"))
                {
                    lmanServiceController.ExecuteCommand(command);
                }
            }
            catch (Exception ex)
            {
                LogIt(ex.ToString());
            }
        }


        internal static void ManuelTimeStamp()
        {
            // Goes through sc control instead of ExecuteCommandOnService and addresses
            // IPLogImzalayici. Shell waits for sc to exit.
            Interaction.Shell("sc control IPLogImzalayici 129", AppWinStyle.Hide, true, -1);
        }




        /// <summary>
        //  Client 
        //  bilgisayarını bilgilendirmek
        //  için gerekli komutu gönderir. 
        /// </summary>
        public static void ExecuteClientDisconnect()
        {
            ExecuteCommandOnService(202);
        }


        /// <summary>
        //  Client'a LMANService servisinin çalıştığını bildirmek
        //  için gerekli komutu gönderir. 
        /// </summary>
        public static void ExecuteHeartBeat()
        {
            ExecuteCommandOnService(201);
        }


        /// <summary>
        //  Client 
        //  bilgisayarını bilgilendirmek
        //  için gerekli komutu gönderir. 
        /// </summary>
        public static void ExecuteClientConnect()
        {
            ExecuteCommandOnService(200);
        }






        /// <summary>
        /// Returns true when a UdpClient can bind the port, meaning no other socket holds it. A
        /// bind failure or an out-of-range port is logged and gives false. The client is disposed
        /// at once, so the port is free again on return.
        /// </summary>
        public static bool CheckPortBind(int portNumber)
        {
            bool state = false;
            try
            {
                using (UdpClient client = new UdpClient(portNumber))
                {
                    if (client.Client.IsBound)
                    {
                        client.Close();

                    }
                    state = true;

                }
            }
            catch (Exception ex)
            {
                LogIt(ex.ToString());
                state = false;
            }

            return state;
        }
    }
}
