/*
 * Runs the ASLConnector side: the process keeps one listening ServerThread and starts another each
 * time a client connects. Run opens or creates the same named event the clients wait on and starts
 * the first thread. It then polls all threads forever. Each ThreadTask creates a fresh pipe pair
 * and signals the event to release one waiting client. When that client connects, it raises
 * ConnectedEvent so NewConnection starts the next listener, and then it performs the handshake.
 * Messages are then served until the client sends a close request, which Close answers with an
 * ACK, or breaks the pipe, which Kill handles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.IO.Pipes;
using System.Security.Principal;
using System.Security.AccessControl;
using ASLFileHandler;

namespace PipeConnector
{
    /// <summary>
    /// Class for pipe server side communication, running one ServerThread per connection.
    /// </summary>
    public static class PipeServer
    {
        /// <summary>
        /// A list of all threads, that are currently running a Named Pipe Server.
        /// </summary>
        private static List<Thread> servers = new List<Thread>();

        /// <summary>
        /// Attribute, that handles the multi-threaded reading and writing access.
        /// </summary>
        private static EventWaitHandle connector_wait_handle;

        /// <summary>
        /// The count, below which the Pipe Server reports that it plans to exit.
        /// </summary>
        private static byte mincount = 3;
        /// <summary>
        /// While set, NewConnection starts no new listener; CloseConnection sets it so its own
        /// temporary client does not cause another thread.
        /// </summary>
        private static bool _closing = false;

        /// <summary>
        /// Event for connection to the ASLConnector server application.
        /// </summary>
        public static event ConnectedEventHandler ConnectedEvent;
        /// <summary>
        /// Raised on the server thread right after both pipes are connected, with a null sender
        /// because the class is static.
        /// </summary>
        private static void OnConnected(ConnectedEventArgs e)
        {
            if (ConnectedEvent != null)
            {
                ConnectedEvent(null, e);
            }
        }

        /// <summary>
        /// Server side endpoint of one in-/output pipe connection with a single client.
        /// </summary>
        public class ServerThread : Pipe
        {
            /// <summary>
            /// The Named Pipes that create the communication channel between the Client and the ASLConnector application.
            /// </summary>
            private NamedPipeServerStream in_pipe;
            private NamedPipeServerStream out_pipe;

            /// <summary>
            /// Defines, what happens after the Client enters new data into the in-Pipe.
            /// </summary>
            public override event NewDataEventHandler NewDataEvent;

            /// <summary>
            /// Overriding the OnNewData method from the Pipe by defining, that the NewDataEvent needs to be fired.
            /// This triggers the event in the current class, derinving from Pipe.
            /// </summary>
            /// <param name="e">Object with the data, that should be handled.</param>
            protected override void OnNewData(NewDataEventArgs e)
            {
                // Listeners see every message, including the close request, before the thread acts
                // on it.
                if (NewDataEvent != null)
                {
                    NewDataEvent(this, e);
                }
                // Only the exact text "Server:\nclose" triggers shutdown; the client's earlier
                // "Server:\ndisconnect" goes only to listeners.
                if (e.Data == "Server:\nclose")
                    Close();
            }

            #region Event-handlers

            /// <summary>
            /// Fired, after the client disconnected unexpectedly and the pipes were closed.
            /// </summary>
            public event EventHandler PipeBrokenEvent;
            protected void OnPipeBroken()
            {
                if (PipeBrokenEvent != null)
                {
                    PipeBrokenEvent(this, EventArgs.Empty);
                }
            }
            #endregion


            /// <summary>
            /// Task for a server thread.
            /// </summary>
            public void ThreadTask()
            {
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("EN-US");

                // Each thread creates a new instance of both pipes; the last argument caps the
                // number of simultaneous instances per name at 10.
                in_pipe = new NamedPipeServerStream("ASLInPipe", PipeDirection.In, 10);
                out_pipe = new NamedPipeServerStream("ASLOutPipe", PipeDirection.Out, 10);

                GlobalLogger.Log("PipeServer", "New Pipe created.");

                int threadId = Thread.CurrentThread.ManagedThreadId;
                // The event is set only after both pipe instances exist, so the client it releases
                // can connect right away.
                PipeServer.connector_wait_handle.Set();
                GlobalLogger.Log("PipeServer", "Release next waiting client.");

                // Waits on the in pipe first, matching the order in which PipeClient.Start
                // connects.
                in_pipe.WaitForConnection();
                out_pipe.WaitForConnection();
                // Raised before the handshake so that a new listener is already being started
                // while this client is served.
                OnConnected(new ConnectedEventArgs(this, threadId));
                try
                {
                    in_stream = new StreamString(in_pipe);
                    out_stream = new StreamString(out_pipe);

                    // The client rejects the connection unless this exact text arrives first.
                    out_stream.WriteString("I am the one true server!");
                    string clientname = in_stream.ReadString();

                    Thread.CurrentThread.Name = "PipeServer: " + clientname;
                    GlobalLogger.Log("Pipeserver", "Client '" + clientname + "' connected on thread-ID [" + threadId.ToString() + "].");

                    // Stays here serving messages until the connection ends.
                    ReadData();
                }
                catch (OverflowException)
                {
                    // An OverflowException is handled as a lost client.
                    Kill();
                }
                catch (System.Threading.AbandonedMutexException err)
                {
                    GlobalLogger.Log("GENERAL", String.Format("Mutex Exception  {0}", err));
                }
                catch (Exception err)
                {
                       
                    System.IO.StringWriter writer = new System.IO.StringWriter();
                    writer.WriteLine("Exception caught: {0}", err);
                    GlobalLogger.Log("PipeServer", writer.ToString());   
                    Kill();
                }  
            }

            public override void Close()
            {
                // The shared closing flag makes Close and Kill mutually exclusive and lets either
                // run only once per thread.
                if (!closing)
                {
                    closing = true;
                    // The ACK is written before the pipes close, so the client's reply listener
                    // can close its own ends.
                    out_stream.WriteString("Server:\nACK");
                    in_pipe.Close();
                    out_pipe.Close();
                }
            }

            public override void Kill()
            {
                if (!closing)
                {
                    GlobalLogger.Log("PipeServer", "Client disconnected unexpectedly without following the protocol. Recovering...");
                    closing = true;
                    in_pipe.Close();
                    out_pipe.Close();
                    // Raised only on unexpected loss, never after an orderly Close.
                    OnPipeBroken();
                }
            }
        }

        /// <summary>
        /// Function for running the server with a Thread for each in-/Output-Pipe-connection.
        /// </summary>
        public static void Run()
        {
            GlobalLogger.Log("GENERAL", "STARTING MAIN THREAD");
            try
            {
                // If a client has already created the event, this process was launched by that
                // client, which is now waiting on it.
                if (EventWaitHandle.TryOpenExisting("WaitForASLConnector", out connector_wait_handle))
                {
                    GlobalLogger.Log("PipeServer", "ASL500 pipe server started on client request");
                    GlobalLogger.Log("PipeServer", "Released waiting clients");
                }
                else
                {
                    EventWaitHandleAccessRule rule = new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), EventWaitHandleRights.Synchronize | EventWaitHandleRights.Modify, AccessControlType.Allow);
                    EventWaitHandleSecurity event_wait_handle_rules = new EventWaitHandleSecurity();
                    event_wait_handle_rules.AddAccessRule(rule);

                    bool mutex_created;
                    // Uses the same name, auto-reset mode and access rule as PipeClient.Start, so
                    // whichever side creates the event, both can use it.
                    connector_wait_handle = new EventWaitHandle(false, EventResetMode.AutoReset, "WaitForASLConnector", out mutex_created, event_wait_handle_rules);

                    GlobalLogger.Initialize();
                    GlobalLogger.Log("PipeServer", "ASL500 pipe server started");
                    GlobalLogger.Log("PipeServer", "Waiting for client connect...");
                }
                // Subscribes before the first thread starts, so the first connection already
                // starts a replacement listener.
                ConnectedEvent += new ConnectedEventHandler(NewConnection);
                ServerThread newserver = new ServerThread();
                servers.Add(new Thread(new ThreadStart(newserver.ThreadTask)));
                servers[servers.Count - 1].Start();
                Thread.Sleep(10);
                while (true)
                {
                    for (int i = 0; i < servers.Count; i++)
                    {
                        if (servers[i] != null)
                        {
                            // Polls each thread for up to 250 ms; a thread that has ended is
                            // dropped and mincount is lowered.
                            if ((servers[i]).Join(250))
                            {
                                GlobalLogger.Log("PipeServer", "thread '" + servers[i].Name + "', with thread-ID [" + servers[i].ManagedThreadId.ToString() + "] finished");
                                lock (servers)
                                {
                                    servers[i] = null;
                                    servers.Remove(servers[i]);
                                    mincount--;
                                }
                            }
                        }
                    }
                    // mincount starts at 3, rises with every connection and falls with every
                    // finished thread. After two threads finish with no new connections it is 1
                    // and this message is logged on every later pass. The loop itself continues.
                    if (mincount <= 1)
                    {
                        GlobalLogger.Log("PipeServer", String.Format("Planning to Exit - Servers: {0}\tMinCount: {1}", servers.Count, mincount));
                    }

                    Thread.Sleep(500);
                }
            }
            catch (Exception e)
            {
                GlobalLogger.Log("GENERAL", "UNCAUGHT " + e.Message + "\n\n" + e.StackTrace);
            }
        }

        private static void NewConnection(object sender, ConnectedEventArgs e)
        {
            if (!_closing)
            {
                // The lock is taken on the list shared with the polling loop in Run, while the
                // counter and list are updated.
                lock (servers)
                {
                    mincount++;
                    ServerThread next_server = new ServerThread();
                    Thread next_thread = new Thread(new ThreadStart(next_server.ThreadTask));
                    next_thread.Start();
                    servers.Add(next_thread);
                }
            }
        }

        public static void CloseConnection()
        {
            // The flag covers the temporary client's connection: the server raises ConnectedEvent
            // before it sends the handshake string that Start waits for, so NewConnection has
            // already run when Start returns.
            _closing = true;
            GlobalLogger.Log("PipeServer", "Close the last opened pipe");
            PipeClient tempclient = new PipeClient();
            // Occupies the thread that is currently listening.
            tempclient.Start("Closer");
            tempclient.Close();
            // Reads the server's ACK so the reply listener added by Close closes the temporary
            // client's pipes.
            tempclient.ReadOnce();
            _closing = false;
        }
    }
}
