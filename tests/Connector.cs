using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using PipeConnector;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PipeConnector.Tests
{
    /// <summary>
    /// The connector of the test process: under Mono a named wait handle is seen only inside its own process,
    /// so PipeServer.Run() runs on a background thread here, before any client starts.
    /// </summary>
    public static class Connector
    {
        private static bool _started;

        public static string LogFile = Path.Combine(Path.GetTempPath(), "ASLConnector.log");

        public static void EnsureStarted()
        {
            lock (LogFile)
            {
                if (_started)
                    return;
                new Thread(PipeServer.Run) { IsBackground = true }.Start();
                EventWaitHandle handle = null;
                Assert.True(SpinWait.SpinUntil(() => EventWaitHandle.TryOpenExisting("WaitForASLConnector", out handle), 10000));
                _started = true;
            }
        }

        /// <summary>
        /// Connects a client, starts its ReadData loop, and hands out the ServerThread that it is connected to.
        /// </summary>
        public static PipeClient Connect(string Name, out PipeServer.ServerThread Server)
        {
            EnsureStarted();
            PipeServer.ServerThread connected = null;
            ConnectedEventHandler handler = (sender, e) => connected = e.Server;
            PipeServer.ConnectedEvent += handler;
            PipeClient client = new PipeClient();
            try
            {
                Assert.True(client.Start(Name));
            }
            finally
            {
                PipeServer.ConnectedEvent -= handler;
            }
            Server = connected;
            new Thread(client.ReadData) { IsBackground = true }.Start();
            return client;
        }

        /// <summary>
        /// Collects every message that reaches the pipe.
        /// </summary>
        public static BlockingCollection<string> Received(Pipe Endpoint)
        {
            BlockingCollection<string> received = new BlockingCollection<string>();
            Endpoint.NewDataEvent += (sender, e) => received.Add(e.Data);
            return received;
        }

        public static string Next(BlockingCollection<string> Received)
        {
            string data;
            Assert.True(Received.TryTake(out data, 5000), "no message arrived");
            return data;
        }
    }
}
