using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Xunit;

// The tests share the static settings, the registry, the log file and UDP ports.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LMANHelper.Tests
{
    static class Wait
    {
        public static void Until(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(50);
            Assert.True(condition());
        }

        public static T Take<T>(BlockingCollection<T> items)
        {
            Assert.True(items.TryTake(out T item, 5000), "nothing arrived");
            return item;
        }

        /// <summary>
        /// The text of ServerLog.txt, or "" before anything has been logged.
        /// </summary>
        public static string LogText()
        {
            string log = Configurations.AppMainPath + "\\ServerLog.txt";
            return File.Exists(log) ? File.ReadAllText(log) : "";
        }
    }
}
