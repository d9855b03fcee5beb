/*
 * Checks the settings file and the Security class that protects it. Settings are written encrypted
 * and loaded into the static Configurations.con, and a stored SyslogServerPort of 0 comes back as
 * 514. Security is tested both with its stored key and with an explicit key and IV.
 */
using System.IO;
using Xunit;

namespace LMANHelper.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void AbsentFileGetsDefaultsThenLoadsAndStoredPortZeroBecomes514()
        {
            File.Delete(Configurations.ConfigFileNameAndPath);
            var before = Configurations.con;
            // With no file, reading only writes the defaults and leaves con as the same object.
            // The second read loads them.
            Configurations.ReadConfigParametersFromFile();
            Assert.True(File.Exists(Configurations.ConfigFileNameAndPath));
            Assert.Same(before, Configurations.con);

            Configurations.ReadConfigParametersFromFile();
            Assert.Equal(514, Configurations.con.SyslogServerPort);
            Assert.Equal(51115, Configurations.con.UIServer.Port);
            // The password is stored encrypted and decrypts to the default through a new Security
            // instance.
            Assert.Equal("admin", new Security().DecryptStr(Configurations.con.Password));

            Configurations.con.SyslogServerPort = 0;
            Configurations.con.TimeStampLogFilePattern = "changed";
            Configurations.SaveConfigParametersToFile();
            // The file holds no plain text. Read back, it keeps the changed pattern, and its port
            // of 0 becomes 514.
            Assert.DoesNotContain("changed", File.ReadAllText(Configurations.ConfigFileNameAndPath));
            Configurations.ReadConfigParametersFromFile();
            Assert.Equal("changed", Configurations.con.TimeStampLogFilePattern);
            Assert.Equal(514, Configurations.con.SyslogServerPort);

            string stored = new Security().DecryptFileString(File.ReadAllText(Configurations.ConfigFileNameAndPath));
            Assert.Equal(514, Configurations.DeserializeFromString(stored).SyslogServerPort);
            // Decrypted with DecryptFileString, the file is exactly the JSON of the loaded
            // settings.
            Assert.Equal(stored, Configurations.SerializeToJson());
        }

        [Fact]
        public void JsonRoundTripKeepsSources()
        {
            var c = Configurations.defaultConfig();
            c.SourcesToListen.Add(new ConfigParameters.IPAndPort() { IPAddress = "127.0.0.1", ServerBrand = "Draytek" });
            var back = Configurations.DeserializeFromString(Configurations.SerializeToJson(c));
            Assert.Equal("Draytek", back.SourcesToListen[0].ServerBrand);
            Assert.Equal(Configurations.SerializeToJson(c), Configurations.SerializeToJson(back));
        }
    }

    public class SecurityTests
    {
        const string Key = "000102030405060708090A0B0C0D0E0F101112131415161718191A1B1C1D1E1F";
        const string IV = "000102030405060708090A0B0C0D0E0F";

        [Fact]
        public void SecondInstanceReusesStoredKeyAndIV()
        {
            // Instances made without a key reuse the stored key and IV, so a second one decrypts
            // the first one's output. Whitespace-only input encrypts to an empty string.
            string encrypted = new Security().EncryptStr("gizli şifre");
            Assert.NotEqual("gizli şifre", encrypted);
            Assert.Equal("gizli şifre", new Security().DecryptStr(encrypted));
            Assert.Equal("", new Security().EncryptStr(" "));
        }

        [Fact]
        public void ExplicitKeyIsAesCbcOverUtf16AndDpapiRoundTrips()
        {
            var sec = new Security(Key, IV);
            // With a fixed key and IV the output is the same every run. EncryptFileString does not
            // depend on that key, since a key-less instance decrypts it.
            Assert.Equal("uRXqKhrngOy0d0b950WwXA==", sec.EncryptStr("gizli"));
            Assert.Equal("gizli", new Security(Key, IV).DecryptStr("uRXqKhrngOy0d0b950WwXA=="));

            string protectedText = sec.EncryptFileString("gizli");
            Assert.NotEqual("gizli", protectedText);
            Assert.Equal("gizli", new Security().DecryptFileString(protectedText));
        }
    }
}
