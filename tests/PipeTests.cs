using System;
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

            string long_message = "Raw:\n" + new string('x', 30000) + "\täöü";
            client.SendData(long_message);
            server.SendData("Session:\nDevice\t2\tx");

            Assert.Equal(long_message, Connector.Next(at_server));
            Assert.Equal("Session:\nDevice\t2\tx", Connector.Next(at_client));
        }
    }
}
