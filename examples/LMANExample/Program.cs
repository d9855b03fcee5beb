using System;
using LMANHelper;
using LMANHelper.Database;
using LMANHelper.LogWorker;

namespace LMANExample
{
    /// <summary>
    /// Uses the library as its service does: settings, database, a syslog receiver on
    /// SyslogServerPort, and each parsed message printed, stored and forwarded to the UI client.
    /// Arguments "IP BRAND [MODEL]" add that sender to SourcesToListen and save the settings.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            Configurations.ReadConfigParametersFromFile();
            // A first run only writes the default file, so it is read again.
            if (Configurations.con.SourcesToListen == null)
                Configurations.ReadConfigParametersFromFile();

            if (args.Length >= 2)
            {
                Configurations.con.SourcesToListen.Add(new ConfigParameters.IPAndPort()
                {
                    ServerName = args[1], IPAddress = args[0], ServerBrand = args[1],
                    ServerBrandModel = args.Length > 2 ? args[2] : ""
                });
                Configurations.SaveConfigParametersToFile();
            }

            DatabaseHelper.OpenDatabase();

            var receiver = new UdpReceiver(ReceiverTypes.Source);
            receiver.SyslogMessageReceived += (sender, message) =>
            {
                Console.WriteLine(message.ServerAddress + " " + message.Level + " " + message.Message);
                DatabaseHelper.InsertToDatabase(message);
                receiver.SendToClient(message);
            };
            Helper.isStarted = true;
            receiver.StartReceive();

            Console.WriteLine("Listening for syslog on UDP port " + receiver.Port + "; press Enter to stop.");
            Console.ReadLine();
            receiver.StopReceive();
        }
    }
}
