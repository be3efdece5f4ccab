using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Xunit;

// The tests share Module1's log and the stand-in of tests/App.config, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TestDataSheetUploader.Tests
{
    internal static class Helpers
    {
        private static readonly Lazy<string> configuredStorage = new Lazy<string>(() =>
        {
            var storage = NewFolder();
            var url = new Uri(ConfigurationManager.AppSettings["UploaderServiceURL"]);
            SyncService.Program.Start(storage, url.GetLeftPart(UriPartial.Authority) + "/");
            return storage;
        });

        // The storage of the stand-in at the address tests/App.config names, started once a run.
        public static string ConfiguredStorage
        {
            get { return configuredStorage.Value; }
        }

        public static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "uploader-test-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        public static string FreePrefix()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return "http://localhost:" + port + "/";
        }

        public static string ProcessLog()
        {
            return typeof(Module1).GetField("processLog", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null).ToString();
        }
    }
}
