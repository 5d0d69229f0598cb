/*
 * Tests the pipe layer itself: whole messages in both directions, and a message whose bytes arrive
 * in two parts. It also covers separate server threads for clients connected together, the close
 * handshake and killing either end. PipeServer.CloseConnection gets its own collection, which runs
 * last.
 */
using System;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PipeConnector.Tests
{
    public class PipeTests
    {
        [Fact]
        public void MessagesArriveWholeBothWays()
        {
            PipeServer.ServerThread server;
            PipeClient client = Connector.Connect("Messages", out server);
            var at_server = Connector.Received(server);
            var at_client = Connector.Received(client);

            // This message is 5 + 30000 + 4 = 30009 characters and ends with non-ASCII letters, so
            // both its length and its encoding must survive the trip.
            string long_message = "Raw:\n" + new string('x', 30000) + "\täöü";
            client.SendData(long_message);
            server.SendData("Session:\nDevice\t2\tx");

            Assert.Equal(long_message, Connector.Next(at_server));
            Assert.Equal("Session:\nDevice\t2\tx", Connector.Next(at_client));
            client.Close();
        }

        [Fact]
        public void MessageDeliveredInPartsIsReadWhole()
        {
            using (var writer = new AnonymousPipeServerStream(PipeDirection.Out))
            using (var reader = new AnonymousPipeClientStream(PipeDirection.In, writer.ClientSafePipeHandle))
            {
                // The hand-written header is two bytes, 0 and the body length. The body is 11
                // characters in UTF-16, which is 22 bytes, so the header is {0, 22}.
                byte[] body = Encoding.Unicode.GetBytes("Raw:\n0.5\t10");
                writer.Write(new byte[] { 0, (byte)body.Length }, 0, 2);
                // Only the first 10 bytes, "Raw:\n", go out now; the other 12 follow after 200 ms.
                // ReadString must keep reading until it has all 22.
                writer.Write(body, 0, 10);
                Task.Run(() => { Thread.Sleep(200); writer.Write(body, 10, body.Length - 10); });

                string data = null;
                Connector.Within(() => data = new StreamString(reader).ReadString());
                Assert.Equal("Raw:\n0.5\t10", data);
            }
        }

        [Fact]
        public void ClientsConnectedAtOnceEachReachOwnServerThread()
        {
            PipeServer.ServerThread first_server, second_server;
            PipeClient first = Connector.Connect("First", out first_server);
            PipeClient second = Connector.Connect("Second", out second_server);
            Assert.NotSame(first_server, second_server);
            var at_first = Connector.Received(first_server);
            var at_second = Connector.Received(second_server);

            first.SendData("from first");
            second.SendData("from second");

            Assert.Equal("from first", Connector.Next(at_first));
            Assert.Equal("from second", Connector.Next(at_second));
            // Nothing more reached the first server thread, so the second client's message did not
            // also land there.
            Assert.Empty(at_first);
            first.Close();
            second.Close();
        }

        [Fact]
        public void CloseIsAcknowledgedAndEndsBothSides()
        {
            PipeServer.ServerThread server;
            // Without a ReadData loop, the test reads by hand with ReadOnce.
            PipeClient client = Connector.Connect("Closing", out server, ReadData: false);
            server.SendData("Session:\n2");
            // This read takes the session message before the collector is attached, so at_client
            // later holds only the close acknowledgement.
            Connector.Within(client.ReadOnce);
            var at_client = Connector.Received(client);

            client.Close();
            // After Close, the server's "Server:\nACK" answer is picked up by this read.
            Connector.Within(client.ReadOnce);

            Assert.Equal("Server:\nACK", Connector.Next(at_client));
            Connector.WaitForLog("Client Closing successfully closed");
            // Once closed, the client's stream is disposed, so a further read throws
            // ObjectDisposedException.
            Assert.Throws<ObjectDisposedException>(() => client.ReadOnce());
            Connector.WaitForLog("thread 'PipeServer: Closing', with thread-ID");
        }

        [Fact]
        public void KillEndsTheOtherSide()
        {
            PipeServer.ServerThread killed_server, broken_server;
            PipeClient killed = Connector.Connect("Killed", out killed_server);
            Connector.Connect("Broken", out broken_server);
            bool broken = false;
            // The Broken client is left running. Killing its server thread should have raised
            // PipeBrokenEvent on that server thread by the time the killed thread's log line
            // appears.
            broken_server.PipeBrokenEvent += (sender, e) => broken = true;

            killed.Kill();
            broken_server.Kill();

            Connector.WaitForLog("thread 'PipeServer: Killed', with thread-ID");
            Assert.True(broken);
        }
    }

    [Collection("CloseConnection")]
    public class CloseConnectionTests
    {
        [Fact]
        public void CloseConnectionEndsTheLastWaitingPipe()
        {
            // Starts the connector in case this collection runs on its own. CloseConnection then
            // connects its own client, which the log names Closer.
            Connector.EnsureStarted();

            Connector.Within(PipeServer.CloseConnection);

            Connector.WaitForLog("Client Closer successfully closed");
            Connector.WaitForLog("thread 'PipeServer: Closer', with thread-ID");
        }
    }
}
