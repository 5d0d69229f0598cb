using System;
using System.Threading;
using PipeConnector;
using PipeConnector.ClientDataHandler;

namespace Example
{
    /// <summary>
    /// A client program of the connector: it connects, asks for the session state and two raw fields, prints what comes back and closes.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            // The connector's part. Under Mono its wait handle is seen only inside this process.
            PipeServer.ConnectedEvent += (sender, e) => Simulate(e.Server);
            new Thread(PipeServer.Run) { IsBackground = true }.Start();
            EventWaitHandle connector;
            while (!EventWaitHandle.TryOpenExisting("WaitForASLConnector", out connector))
                Thread.Sleep(50);

            PipeClient client = new PipeClient();
            client.Start("Example");
            new Thread(client.ReadData) { IsBackground = true }.Start();

            MainHandler main = new MainHandler(client);
            SessionHandler session = new SessionHandler(main);
            RawHandler raw = new RawHandler(main);
            ManualResetEvent state = new ManualResetEvent(false);
            ManualResetEvent numbers = new ManualResetEvent(false);
            session.NewData += (sender, e) =>
            {
                Console.WriteLine("Device {0}: state {1} ({2})", session.Device, session.State, session.StateString);
                state.Set();
            };
            raw.NewDataEvent += (sender, e) =>
            {
                for (int i = 0; i < e.NewValues; i++)
                    Console.WriteLine("Flow {0}\tVolume {1}", e.Data["Flow"][i], e.Data["Volume"][i]);
                numbers.Set();
            };

            session.Connect();
            state.WaitOne();
            raw.Subscribe(new string[] { "Flow", "Volume" });
            numbers.WaitOne();

            client.Close();
            PipeServer.CloseConnection();
            Console.WriteLine("Closed.");
        }

        /// <summary>
        /// The simulator's part on the server side: a device and a state for "connect", a few rows for the subscription.
        /// </summary>
        static void Simulate(PipeServer.ServerThread Server)
        {
            Server.NewDataEvent += (sender, e) =>
            {
                if (e.Data == "Session:\nconnect")
                    Server.SendData("Session:\nExampleDevice\t2\t0");
                else if (e.Data == "Raw:\nFlow Volume ")
                    Server.SendData("Raw:\n0.5\t0.1\n0.75\t0.2\n1\t0.35\n");
            };
        }
    }
}
