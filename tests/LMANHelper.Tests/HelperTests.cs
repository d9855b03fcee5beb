/*
 * Checks the static helpers of the library against real resources: the SQLite and log files under
 * AppMainPath, the registry entry and folders of the signer service, the sc command, child
 * processes and a UDP port. Tests create their folders under fresh Guid names. Registry keys and
 * folders are removed in finally blocks, so a failed assertion leaves them behind only if cleanup
 * itself fails. Effects that may land after a call returns, such as database rows and log lines,
 * are polled through Wait instead of being read at once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using LMANHelper.Database;
using LMANHelper.MultiLanguageHelper;
using LMANHelper.Parser;
using Microsoft.Win32;
using SQLite;
using Xunit;

namespace LMANHelper.Tests
{
    public class HelperTests
    {
        [Fact]
        public void OpenedDatabaseStoresInsertedMessages()
        {
            DatabaseHelper.OpenDatabase();
            using (var db = new SQLiteConnection(Configurations.AppMainPath + "\\LMAN.db"))
            {
                Assert.NotEmpty(db.GetTableInfo("StandartSyslog"));
                var message = new StandartSyslog() { Message = Guid.NewGuid().ToString(), PRI = 134 };
                DatabaseHelper.InsertToDatabase(message);
                // The row is polled for, because it may be written after InsertToDatabase has
                // returned.
                Wait.Until(() => db.Table<StandartSyslog>().Count(m => m.Message == message.Message && m.PRI == 134) == 1);

                Func<int> failures = () => Wait.LogText().Split(new[] { "Kritik hata" }, StringSplitOptions.None).Length;
                int before = failures();
                // An exclusive transaction on this second connection locks the file, so the next
                // insert fails. That failure appears as one more "Kritik hata" entry in the log
                // rather than as an exception. ROLLBACK then releases the lock.
                db.Execute("BEGIN EXCLUSIVE");
                DatabaseHelper.InsertToDatabase(new StandartSyslog());
                Wait.Until(() => failures() > before);
                db.Execute("ROLLBACK");
            }
        }

        [Theory]
        [InlineData("tr", "Gelen veri bozuk.")]
        [InlineData("en", "Received data is broken.")]
        [InlineData("de", "Received data is broken.")]
        public void TranslationFollowsLanguageWithEnglishForOthers(string language, string text)
        {
            Configurations.con.Language = language;
            Assert.Equal(text, MLangHelper.GetTranslate("LMANService_DataIsBroken"));
            Assert.Equal("I??k", MLangHelper.ConvertToAnsiString("Işık"));
        }

        [Fact]
        public void LogItAppendsTimestampedLines()
        {
            string text = Guid.NewGuid().ToString();
            Helper.LogIt(text);
            Helper.LogIt(this, text);
            var lines = File.ReadAllLines(Configurations.AppMainPath + "\\ServerLog.txt");
            // Each line reads "yyyy-MM-dd HH:mm:ss:fff : text". The overload taking an object puts
            // the caller's assembly-qualified type name straight before the text, with no
            // separator.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d:\d{3} : " + text + "$", lines.First(l => l.EndsWith(text)));
            Assert.EndsWith(GetType().AssemblyQualifiedName + text, lines.Last());
        }

        [Fact]
        public void ArchiverZipsSignedFilesOfTheDayAndDeletesThem()
        {
            string signer = Path.Combine(Path.GetTempPath(), "signer-" + Guid.NewGuid()) + "/";
            string signed = signer + "signed_files/18122026/";
            Directory.CreateDirectory(signed);
            // The ini file gives GetIPLogDataPath its StorageFolder, and the day folder is named
            // ddMMyyyy. Only a.txt has a matching .imza file.
            File.WriteAllText(signer + "ipLogImzalayici.ini", "[Settings]\nStorageFolder=/data/logs\n");
            foreach (var name in new[] { "a.txt", "a.txt.imza", "keep.log" })
                File.WriteAllText(signed + name, name);
            // GetIPLogMainPath reads ImagePath under this service key and returns the folder of
            // that executable.
            using (var key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\IpLogImzalayici"))
                key.SetValue("ImagePath", signer + "service.exe");
            try
            {
                Assert.Equal(signer, Helper.GetIPLogMainPath());
                Assert.Equal("/data/logs", Helper.GetIPLogDataPath());

                Configurations.con = Configurations.defaultConfig();
                Configurations.con.ArchiveFolderPath = signer + "archive";
                // The run time picks both the day folder that is scanned and the zip path
                // archive/yyyy/MM/dd/Archive_ddMMyyyyHHmm.zip. A file and its .imza are zipped and
                // deleted, while keep.log, having no signature, stays.
                Helper.Archiver(new DateTime(2026, 12, 18, 9, 5, 0));

                using (var zip = ZipFile.OpenRead(signer + "archive/2026/12/18/Archive_181220260905.zip"))
                    Assert.Equal(new[] { "a.txt", "a.txt.imza" }, zip.Entries.Select(e => e.Name).OrderBy(n => n));
                Assert.Equal(new[] { signed + "keep.log" }, Directory.GetFiles(signed));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Services\IpLogImzalayici");
                Directory.Delete(signer, true);
            }
        }

        [Fact]
        public void ServiceIsRecordedAndDeletedThroughSc()
        {
            string table = Path.GetTempFileName();
            // The file named by SC_STUB_TABLE holds one tab-separated line per service: name,
            // state, then binary path.
            Environment.SetEnvironmentVariable("SC_STUB_TABLE", table);
            Helper.RecordLMANServiceToSystem("/opt/lman/LMANService.exe");
            // The binary is the folder of the given path joined with "\\LMANService.exe". So
            // "/opt/lman/LMANService.exe" is recorded as "/opt/lman\\LMANService.exe", stopped.
            Assert.StartsWith("LMANService\tSTOPPED\t/opt/lman\\LMANService.exe\t", File.ReadAllText(table));

            // A name followed by extra text after a semicolon removes nothing. A name padded with
            // spaces does remove the entry.
            Helper.deleteService("LMANService; true");
            Assert.NotEmpty(File.ReadAllText(table));
            Helper.deleteService(" LMANService ");
            Assert.Empty(File.ReadAllText(table));
            File.Delete(table);
        }

        [Fact]
        public void SignerClientIsStartedAndProcessesAreKilled()
        {
            string dir = Path.Combine(Path.GetTempPath(), "signer-" + Guid.NewGuid()) + "/";
            Directory.CreateDirectory(dir);
            // The script writes its own process id to client.exe.pid and runs until killed.
            File.WriteAllText(dir + "client.exe", "#!/bin/sh\necho $$ > \"$0.pid\"\nwhile :; do sleep 1; done\n");
            Process.Start("chmod", "+x " + dir + "client.exe").WaitForExit();
            File.Copy("/bin/sleep", dir + "lman-sleeper");
            try
            {
                Configurations.con.TIBApplicationLogFolderPath = dir + "data";
                // The client is started from the folder holding TIBApplicationLogFolderPath, which
                // is why that path is set inside dir.
                Helper.startIpLogImzaClient();
                // Waiting for the trailing newline makes sure the id is fully written before it is
                // parsed.
                Wait.Until(() => File.Exists(dir + "client.exe.pid") && File.ReadAllText(dir + "client.exe.pid").EndsWith("\n"));
                var client = Process.GetProcessById(int.Parse(File.ReadAllText(dir + "client.exe.pid")));
                Helper.killIPLogImzalayici();
                Assert.True(client.WaitForExit(5000));

                var sleeper = Process.Start(dir + "lman-sleeper", "30");
                Wait.Until(() => Process.GetProcessesByName("lman-sleeper").Length == 1);
                // killService ends processes by name. The second call, with none left, must not
                // throw.
                Helper.killService("lman-sleeper");
                Assert.True(sleeper.WaitForExit(5000));
                Helper.killService("lman-sleeper");
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void SmallHelpersHashAndConvert()
        {
            // The hash comes back as lowercase hex, and VerifyMd5Hash compares case-insensitively.
            // Hex parsing accepts either case but prints uppercase, and CheckMACAddressChar passes
            // only hex digits.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Helper.GetMd5Hash("abc"));
            Assert.True(Helper.VerifyMd5Hash(null, "abc", "900150983CD24FB0D6963F7D28E17F72"));
            Assert.False(Helper.VerifyMd5Hash(null, "abd", "900150983cd24fb0d6963f7d28e17f72"));
            Assert.Equal(new byte[] { 0x0A, 0x1B }, Helper.GetStringToBytes("0a1B"));
            Assert.Equal("0A1B", Helper.GetBytesToString(new byte[] { 0x0A, 0x1B }));
            Assert.Equal("aF9", new string("aF9:-g".Where(Helper.CheckMACAddressChar).ToArray()));
        }

        [Fact]
        public void PortBindCheckSeesBusyPort()
        {
            // True while the UDP port is free, false once an exclusively bound socket holds it.
            Assert.True(Helper.CheckPortBind(51603));
            using (var busy = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ExclusiveAddressUse = true })
            {
                busy.Bind(new IPEndPoint(IPAddress.Any, 51603));
                Assert.False(Helper.CheckPortBind(51603));
            }
        }
    }
}
