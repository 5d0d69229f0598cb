/*
 * Tests the client-side data handlers against a live server thread. Each test connects a named
 * client and collects, in order, what that server thread receives. It then either drives a
 * handler's methods and checks the exact text that arrives, or sends header-tagged text from the
 * server and checks the handler's properties and events. Because Expect compares the next messages
 * one by one, any unexpected message sent earlier makes the test fail.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ASLFileHandler;
using LaerdalSimulatorAPI;
using PipeConnector.ClientDataHandler;
using Xunit;

namespace PipeConnector.Tests
{
    /// <summary>
    /// Each test plays the simulator's part on the real ServerThread at the other end of a PipeClient and its MainHandler.
    /// </summary>
    public class HandlerTests : IDisposable
    {
        /// <summary>
        /// Set by Connect. Dispose relies on it, so every test calls Connect first.
        /// </summary>
        private PipeClient client;
        private PipeServer.ServerThread server;
        /// <summary>
        /// Every message the server thread receives, in arrival order; Expect and Connector.Next
        /// take from its front.
        /// </summary>
        private BlockingCollection<string> at_server;

        private MainHandler Connect(string Name)
        {
            client = Connector.Connect(Name, out server);
            at_server = Connector.Received(server);
            return new MainHandler(client);
        }

        /// <summary>
        /// Closes the client, so that its server's pipe instances are free for the next.
        /// </summary>
        public void Dispose()
        {
            client.Close();
        }

        private void Expect(params string[] Messages)
        {
            // Each message must be the next one received, within Connector.Next's five seconds, so
            // order matters.
            foreach (string message in Messages)
                Assert.Equal(message, Connector.Next(at_server));
        }

        private static void WaitUntil(Func<bool> Condition)
        {
            // Values set from server messages arrive asynchronously, so state is polled for up to
            // five seconds instead of checked once.
            Assert.True(SpinWait.SpinUntil(Condition, 5000));
        }

        [Fact]
        public void MainHandlerRoutesByHeaderLogsTheRestAndDetaches()
        {
            MainHandler main = Connect("MainHandler");
            SessionHandler session = new SessionHandler(main);
            ParameterHandler parameters = new ParameterHandler(main);
            // A separate temp file keeps these log lines apart from the shared connector log.
            // Logger writes to it through GlobalLogger.Append.
            string log = Path.GetTempFileName();
            main.MainLogger = new Logger(log, true);
            var states = new BlockingCollection<byte>();
            session.NewData += (sender, e) => states.Add(session.State);

            // Three unusable messages precede a valid one: an empty one, an unknown header, and a
            // Parameter row for a module nobody subscribed. Each should only be logged.
            server.SendData("");
            server.SendData("Unknown:\n5");
            server.SendData("Parameter:\nunknown_module\tR\t5");
            server.SendData("Session:\n2");

            // The session state is awaited first, then the log checks poll the temp file.
            Assert.Equal(2, Connector.Next(states));
            Connector.WaitForLog("Received empty data.", log);
            Connector.WaitForLog("Header \"Unknown:\" doesn't exist", log);
            Connector.WaitForLog("Received module not recognized", log);
            // No second state was collected, so none of the bad messages raised a session event.
            Assert.Empty(states);

            // After Close, the server's next message is the one sent directly through
            // main.SendData, prefixed with the sender's header "Session:". Announce therefore put
            // nothing on the pipe ahead of it.
            main.Close();
            session.Announce();
            main.SendData(session, new DataEventArgs("after close"));
            Expect("Session:\nafter close");
        }

        [Fact]
        public void SessionHandlerSendsCommandsAndTakesState()
        {
            SessionHandler session = new SessionHandler(Connect("Session"));
            var changed = new BlockingCollection<string>();
            // Property names are collected so the test can check that setting Device raised a
            // change.
            session.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
            var handled = new BlockingCollection<bool>();
            session.NewData += (sender, e) => handled.Add(true);

            // Each command goes out as its own message, in call order; updateConversion's argument
            // follows a tab.
            session.Connect();
            session.updateConversion("BTPS");
            session.Disconnect();
            Expect("Session:\nconnect", "Session:\nupdateConversion\tBTPS", "Session:\ndisconnect");

            // Fields are tab-separated: the device name, then state 3, which StateString should
            // show as Simulating, then a third field the test leaves unchecked.
            server.SendData("Session:\nASL 5000\t3\t0");
            // Waiting for NewData makes sure the properties are set before they are read.
            Connector.Next(handled);
            Assert.Equal("ASL 5000", session.Device);
            Assert.Equal(3, session.State);
            Assert.Equal("Simulating", session.StateString);
            Assert.Contains("Device", changed);

            // A name and value pair sets the named flag; the string True becomes the bool true.
            server.SendData("Session:\nShowAllWaveforms\tTrue");
            Connector.Next(handled);
            Assert.True(session.ShowAllWaveforms);
        }

        [Fact]
        public void NumericHandlersSubscribeAndTakeRows()
        {
            MainHandler main = Connect("Numeric");
            RawHandler raw = new RawHandler(main);
            FilteredHandler filtered = new FilteredHandler(main);
            var rows = new BlockingCollection<NumericEventArgs>();
            raw.NewDataEvent += (sender, e) => rows.Add(e);

            // A subscription lists the fields, each followed by a space, the last one included.
            // Setting DataFields on the filtered handler sends the same kind of request under its
            // own header.
            raw.Subscribe(new string[] { "Flow", "Volume" });
            filtered.DataFields = new string[] { "Pressure" };
            Expect("Raw:\nFlow Volume ", "Filtered:\nPressure ");
            // Positions are zero-based in subscription order: Flow is 0 and Volume is 1.
            Assert.Equal(1, raw.GetPosition("Volume"));

            // Each line is one row, with columns tab-separated in subscription order. Two rows
            // give NewValues 2, Flow {0.5, 1.25} and Volume {10, 20}.
            server.SendData("Raw:\n0.5\t10\n1.25\t20\n");
            NumericEventArgs numbers = Connector.Next(rows);
            Assert.Equal(2, numbers.NewValues);
            Assert.Equal(new double[] { 0.5, 1.25 }, numbers.Data["Flow"]);
            Assert.Equal(new double[] { 10, 20 }, numbers.Data["Volume"]);
        }

        [Fact]
        public void ConfigHandlerReadsVerboseAndPlain()
        {
            ConfigHandler config = new ConfigHandler(Connect("Config"));
            // Here the test plays the simulator. A verbose read of a.vr3 gets one lung_model row
            // with R 5 and C 20. Every verbose read or diff gets complete, which the test expects
            // to let the waiting call return.
            server.NewDataEvent += (sender, e) =>
            {
                if (e.Data.StartsWith("Config:\nverbosereadpart: a.vr3"))
                    server.SendData("Config:\nlung_model\tR\t5\tC\t20");
                if (e.Data.StartsWith("Config:\nverbosereadpart") || e.Data.StartsWith("Config:\ndiffpartagainst"))
                    server.SendData("Config:\ncomplete");
            };

            Dictionary<string, ModuleData> modules = null;
            Connector.Within(() => modules = config.SetConfigFile("a.vr3", true));
            // The rows are handled asynchronously, possibly after "complete", into the returned dictionary.
            WaitUntil(() => modules.ContainsKey("lung_model") && modules["lung_model"].Variables.Count == 2);
            Assert.Equal("20", modules["lung_model"].Variables["C"].Value);
            // The request names the file, then the two modules in parentheses.
            Expect("Config:\nverbosereadpart: a.vr3 (lung_model) (spont_breath)");

            // DiffAgainst takes no file name, yet its request names a.vr3, the file set just
            // before.
            Connector.Within(() => config.DiffAgainst());
            Expect("Config:\ndiffpartagainst: a.vr3 (lung_model) (spont_breath)");

            // readpart is the non-verbose read. No reply is sent for it here, and the test expects
            // null.
            Assert.Null(config.GetConfigFile("b.vr3", false));
            Expect("Config:\nreadpart: b.vr3 (lung_model) (spont_breath)");
        }

        [Fact]
        public void ConfigRequestsWaitingTogetherKeepTheirOwnData()
        {
            ConfigHandler config = new ConfigHandler(Connect("ConfigTogether"));
            Dictionary<string, ModuleData> first = null, all = null;
            // The first request waits on its own task, so the test can send its row while that
            // request is open.
            Task first_read = Task.Run(() => first = config.GetConfigFile("a.vr3", true));
            Expect("Config:\nverbosereadpart: a.vr3 (lung_model) (spont_breath)");
            // This row is meant for the first request only; the pause gives it time to be handled
            // before the second request starts.
            server.SendData("Config:\nlung_model\tR\t5");
            Thread.Sleep(200);
            // The second call, for all current parameters, starts while the first one still waits
            // for complete.
            Task all_read = Task.Run(() => all = config.GetAllCurrentParams());
            Thread.Sleep(200);

            // After the first complete, the next message the server sees is the second request,
            // with an empty file name before the module list.
            server.SendData("Config:\ncomplete");
            Expect("Config:\nverbosereadpart:  (lung_model) (spont_breath)");
            // The second complete ends the second request. It got no rows, so all stays empty
            // while first keeps lung_model.
            server.SendData("Config:\ncomplete");
            Connector.Within(() => Task.WaitAll(first_read, all_read));
            Assert.True(first.ContainsKey("lung_model"));
            Assert.Empty(all);
        }

        [Fact]
        public void ParameterHandlerSubscribesTakesValuesAndSets()
        {
            MainHandler main = Connect("Parameter");
            ParameterHandler parameters = new ParameterHandler();
            // R is subscribed both before and after the MainHandler is attached. Even so, the
            // server sees exactly one message per name, R then C, before the next expected
            // message.
            parameters.Subscribe("lung", new string[] { "R" }, true);
            parameters.ConnectMainHandler(main);
            parameters.Subscribe("lung", new string[] { "R", "C" }, true);
            Expect("Parameter:\nsubscribe lung R ", "Parameter:\nsubscribe lung C ");

            // The row holds name, value, type and unit for each variable: R is 5 float mbar and C
            // is 20 float ml.
            server.SendData("Parameter:\nlung\tR\t5\tfloat\tmbar\tC\t20\tfloat\tml");
            VariableData resistance = parameters.Modules["lung"].Variables["R"];
            VariableData compliance = parameters.Modules["lung"].Variables["C"];
            // The test waits for C, the last in the row, and then expects R to be set already.
            WaitUntil(() => compliance.Value == "20");
            Assert.Equal("5", resistance.Value);
            Assert.Equal("float", resistance.Type);
            Assert.Equal("mbar", resistance.Unit);
            Assert.Equal("ml", compliance.Unit);

            // Assigning Value from outside sends a set message with the module, the name and the
            // value.
            resistance.Value = "6";
            Expect("Parameter:\nset lung R 6");

            // Between BeginSet and EndSet the changes are gathered into one beginset message. R,
            // assigned twice, appears once with its last value 8; C follows with 25. EndSet then
            // sends a separate endset.
            parameters.BeginSet();
            resistance.Value = "7";
            compliance.Value = "25";
            resistance.Value = "8";
            parameters.EndSet();
            Expect("Parameter:\nbeginset lung R 8 C 25 ", "Parameter:\nendset");

            // More than 255 fields, in and out.
            server.SendData("Parameter:\nlung" + string.Concat(Enumerable.Repeat("\tX\t0", 130)) + "\tR\t9");
            // 130 filler pairs plus R give 262 fields after the module name, and R, the last of
            // them, must still be read.
            WaitUntil(() => resistance.Value == "9");
            string[] many = Enumerable.Range(0, 300).Select(n => "V" + n).ToArray();
            // 300 names with 300 values make 600 fields in one message. The test only checks its
            // end: the last name and its value, each followed by a space.
            Connector.Within(() => parameters.Set("lung", many, many));
            Assert.EndsWith("V299 V299 ", Connector.Next(at_server));

            // With false, the test expects the heart subscription to reach the server once
            // SendSubscription is called.
            parameters.Subscribe("heart", new string[] { "HR" }, false);
            parameters.SendSubscription();
            Expect("Parameter:\nsubscribe heart HR ");
        }

        [Fact]
        public void LaerdalHandlerConnectsAndTakesManikin()
        {
            MainHandler main = Connect("Laerdal");
            // The manikin reads each parameter's app value from the environment variable of that
            // parameter's name, so the server name is set there before connecting.
            Environment.SetEnvironmentVariable("SAPS_ManikinServerName", "ManikinServer");
            LaerdalHandler laerdal = new LaerdalHandler();
            // This handler is created without a MainHandler and attached afterwards.
            main.AssignSpecificHandler(laerdal);
            var handled = new BlockingCollection<bool>();
            laerdal.NewData += (sender, e) => handled.Add(true);

            laerdal.InvokeConnection();
            // The server name taken from the environment follows "connect:" in the request.
            Expect("Laerdal:\nconnect: ManikinServer");

            // Manikin values come as a name, a colon, a tab and the value; state 2 should read as
            // Connected.
            server.SendData("Laerdal:\nManikinState:\t2");
            Connector.Next(handled);
            Assert.Equal("Connected", laerdal.ManikinStateString);
            // Type 0 converts to ManikinNameEnum.Unknown, the enum's first and only member.
            server.SendData("Laerdal:\nManikinType:\t0");
            Connector.Next(handled);
            Assert.Equal(ManikinNameEnum.Unknown, laerdal.ManikinType);
        }

        [Fact]
        public void PneumoHandlerInflates()
        {
            PneumoHandler pneumo = new PneumoHandler(Connect("Pneumo"));

            pneumo.InflateLeft();
            pneumo.InflateRight();

            // The two commands arrive in call order under the PneumoThorax header.
            Expect("PneumoThorax:\ninflate_left", "PneumoThorax:\ninflate_right");
        }
    }
}
