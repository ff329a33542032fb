using System;
using System.IO;
using KmServerStub;
using Xunit;

// KmApiClient reads KM_API_BASE once per process, so every test shares one stand-in server and runs in turn.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValriNo.Tests
{
    /// <summary>The server stand-in (stubs/Server) on a loopback port, over a temp copy of its data folder.</summary>
    static class StandIn
    {
        public const int Port = 18790;
        public static string DataDir, StoreDir, RepoRoot;
        static StubServer _server;

        public static void Up()
        {
            lock (typeof(StandIn))
            {
                if (_server != null) return;
                string d = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(d, "stubs", "Server", "data"))) d = Path.GetDirectoryName(d);
                RepoRoot = d;
                string tmp = Path.Combine(Path.GetTempPath(), "km_standin_" + Guid.NewGuid().ToString("N"));
                DataDir = Path.Combine(tmp, "data"); StoreDir = Path.Combine(tmp, "store");
                Copy(Path.Combine(d, "stubs", "Server", "data"), DataDir);
                Environment.SetEnvironmentVariable("KM_API_BASE", "http://127.0.0.1:" + Port);
                _server = StubServer.Start(Port, DataDir, StoreDir);
            }
        }

        static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (string sub in Directory.GetDirectories(from)) Copy(sub, Path.Combine(to, Path.GetFileName(sub)));
        }
    }
}
