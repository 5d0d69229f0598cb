using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("PipeConnector.Tests.CloseConnectionLast", "PipeConnector.Tests")]

namespace PipeConnector.Tests
{
    /// <summary>
    /// The connector of the test process: under Mono a named wait handle is seen only inside its own process,
    /// so PipeServer.Run() runs on a background thread here, before any client starts.
    /// </summary>
    public static class Connector
    {
        private static readonly object _lock = new object();
        private static bool _started;

        public static readonly string LogFile = Path.Combine(Path.GetTempPath(), "ASLConnector.log");

        public static void EnsureStarted()
        {
            lock (_lock)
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
        /// Connects a client, starts its ReadData loop unless told not to, and hands out the ServerThread that it is connected to.
        /// </summary>
        public static PipeClient Connect(string Name, out PipeServer.ServerThread Server, bool ReadData = true)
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
            if (ReadData)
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

        /// <summary>
        /// Waits until the log, the connector's unless another is named, holds the text.
        /// </summary>
        public static void WaitForLog(string Text, string FileName = null)
        {
            Assert.True(SpinWait.SpinUntil(() =>
            {
                using (StreamReader reader = new StreamReader(new FileStream(FileName ?? LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    return reader.ReadToEnd().Contains(Text);
            }, 10000), "not logged: " + Text);
        }

        /// <summary>
        /// Runs the action, and fails when it hangs.
        /// </summary>
        public static void Within(Action Action)
        {
            Assert.True(Task.Run(Action).Wait(10000), "hangs: " + Action.Method.Name);
        }

        public static T Next<T>(BlockingCollection<T> Received)
        {
            T data;
            Assert.True(Received.TryTake(out data, 5000), "no message arrived");
            return data;
        }
    }

    /// <summary>
    /// PipeServer.CloseConnection() takes the server's last waiting pipe, so its collection runs after every other.
    /// </summary>
    public class CloseConnectionLast : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> TestCollections)
        {
            return TestCollections.OrderBy(collection => collection.DisplayName == "CloseConnection");
        }
    }
}
