/*
 * Connects a client process to the ASLConnector server over a pair of named pipes. It starts the
 * server first if needed and waits for the server to release it through a shared named event.
 * Start must succeed before ReadOnce, Close or Kill, since they use the streams and pipes it
 * creates. Incoming messages go to NewDataEvent subscribers, each invoked asynchronously, and
 * their failures are logged in EndAsyncEvent. Close runs a small protocol: it sends disconnect and
 * close requests and closes the pipes when a reply ending in "ACK" is read.
 */
using System;
using System.Linq;
using System.Threading;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace PipeConnector
{
    /// <summary>
    /// Class for pipe client side communication, inherited by Pipe.
    /// </summary>
    public class PipeClient : Pipe
    {
        /// <summary>
        /// Used only in log messages; Start overwrites it with the name sent to the server.
        /// </summary>
        string clientName = "PipeClient";

        /// <summary>
        /// Handles for the two named pipes, that allow the Client to communicate with the ASLConnector.
        /// </summary>
        NamedPipeClientStream in_pipeClient;
        /// <summary>
        /// The client writes on this pipe, which connects to the server's "ASLInPipe". It reads on
        /// in_pipeClient, which connects to "ASLOutPipe", so the direction names are swapped
        /// between the two ends.
        /// </summary>
        NamedPipeClientStream out_pipeClient;

        /// <summary>
        /// Wrapper function in order to overload OnNewData for PipeClient.
        /// </summary>
        public override event NewDataEventHandler NewDataEvent;

        /// <summary>
        /// OnNewData function. Calls all assigned listeners in an asynchronous fashion.
        /// </summary>
        /// <param name="e">NewDataEventArgs - e holds string Data</param>
        protected override void OnNewData(NewDataEventArgs e)
        {
            // Each subscriber is started on its own asynchronous call, so a slow or throwing
            // listener does not block or cancel the others. The method returns before any listener
            // has run.
            if (NewDataEvent == null)
                return;
            Delegate[] subscribers = NewDataEvent.GetInvocationList();
            for (int i = 0; i < subscribers.Count(); i++)
            {
                ((NewDataEventHandler) subscribers[i]).BeginInvoke(this, e, EndAsyncEvent, null);
            }
        }
        
        /// <summary>
        /// Callback for OnNewData - executed when event listeners are done.
        /// </summary>
        /// <param name="iar"></param>
        private void EndAsyncEvent(IAsyncResult iar)
        {
            // The delegate that was invoked is recovered from the async result, because EndInvoke
            // has to be called on that same delegate.
            var ar = (System.Runtime.Remoting.Messaging.AsyncResult)iar;
            var invokedMethod = (NewDataEventHandler)ar.AsyncDelegate;

            try
            {
                // EndInvoke rethrows any exception the listener threw; catching it here keeps a
                // faulty listener from going unnoticed while the other listeners keep running.
                invokedMethod.EndInvoke(iar);
            }
            catch (Exception error)
            {
                ASLFileHandler.GlobalLogger.Log("PipeClient", "An event listener was destroyed!\n\n" + error?.ToString());
            }
        }

        /// <summary>
        /// function for starting the pipe client with a concatenated string).
        /// </summary>
        /// <returns>boolean, indicating success of starting the Client.</returns>
        public bool Start()
        {
            return Start("Default");
        }

        /// <summary>
        /// Function for starting the Pipe Client.
        /// Starts the ASLConnector.exe, if it is not running yet.
        /// </summary>
        /// <param name="ClientName">The name of the Client Application, which will be displayed on the server side.</param>
        /// <returns></returns>
        public bool Start(String ClientName)
        {
            // Fixes the culture of the calling thread, so number formatting done on it is the same
            // on every machine.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("EN-US");
            clientName = ClientName;

            EventWaitHandle connector_wait_handle_client;
            // If the named event already exists, a server or another client has created it, so no
            // launch is attempted. Otherwise this client creates it and becomes responsible for
            // starting ASLConnector.exe.
            if (!EventWaitHandle.TryOpenExisting("WaitForASLConnector", out connector_wait_handle_client))
            {
                // Built-in users may wait on and signal the event, so processes running as other
                // ordinary users can use the same handshake.
                EventWaitHandleAccessRule rule = new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), EventWaitHandleRights.Synchronize | EventWaitHandleRights.Modify, AccessControlType.Allow);
                EventWaitHandleSecurity event_wait_handle_rules = new EventWaitHandleSecurity();
                event_wait_handle_rules.AddAccessRule(rule);

                bool mutex_created;
                // Auto-reset and initially unsignaled, so every Set by a server thread releases
                // exactly one waiting client.
                connector_wait_handle_client = new EventWaitHandle(false, EventResetMode.AutoReset, "WaitForASLConnector", out mutex_created, event_wait_handle_rules);

                ASLFileHandler.GlobalLogger.Initialize();
                ASLFileHandler.GlobalLogger.Log("PipeConnector", "Client " + ClientName + " is starting the ASLConnector");
                // try to kill the process first:
                var processes = System.Diagnostics.Process.GetProcessesByName("ASLConnector");
                // Only the first process found is killed before a fresh instance is launched.
                if (processes.Length > 0)
                {
                    ASLFileHandler.GlobalLogger.Log("PipeConnector", string.Format("Found existing ASLConnector instance with ID {0}. Killing process...", processes[0].Id));
                    processes[0].Kill();
                    processes[0].WaitForExit();
                }
             
                System.Diagnostics.Process process = new System.Diagnostics.Process();
                process.StartInfo.FileName = "ASLConnector.exe";
                process.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                process.StartInfo.CreateNoWindow = true;
                process.Start();
            }

            ASLFileHandler.GlobalLogger.Log("PipeConnector", "Client " + ClientName + " is waiting for permission to connect with ASLConnector");

            int waiting_timeout_ms = 5000;

            bool got_mutex;
            try
            {
                // Waits up to 5000 ms for a server thread to signal that a fresh pipe pair is
                // ready.
                got_mutex = connector_wait_handle_client.WaitOne(waiting_timeout_ms);
                if (!got_mutex)
                {
                    ASLFileHandler.GlobalLogger.Log("PipeConnector", "Client " + ClientName + " waiting timed out. Retry.");
                    // The retry runs before the finally block closes this handle, so the named
                    // event still exists and the retry waits again without relaunching the server.
                    // The retry repeats for as long as each wait times out.
                    return Start(ClientName);
                }
            }
            catch (Exception err_connect)
            {
                // An exception from the wait is only logged, and the method goes on to connect
                // anyway.
                ASLFileHandler.GlobalLogger.Log("PipeConnector Mutex", String.Format("Exception {0}", err_connect));
            }
            finally
            {
                connector_wait_handle_client.Close();
            }



            ASLFileHandler.GlobalLogger.Log("PipeConnector", "Client " + ClientName + " got permission to connect with ASLConnector and is invoking connection...");

            out_pipeClient = new NamedPipeClientStream(".", "ASLInPipe", PipeDirection.Out, PipeOptions.None, TokenImpersonationLevel.Impersonation);
            in_pipeClient = new NamedPipeClientStream(".", "ASLOutPipe", PipeDirection.In, PipeOptions.Asynchronous, TokenImpersonationLevel.Impersonation);

            // Connects in the same order the server waits (its in pipe first, then its out pipe),
            // so each Connect call pairs with the matching WaitForConnection.
            out_pipeClient.Connect();
            in_pipeClient.Connect();

            out_stream = new StreamString(out_pipeClient);
            in_stream = new StreamString(in_pipeClient);

            // The server writes this string first, so this read blocks until the server side of
            // the handshake runs.
            string verification = in_stream.ReadString();
            if (verification == "I am the one true server!")
            {
                ASLFileHandler.GlobalLogger.Log("PipeConnector", "Client " + ClientName + " established connection with ASLConnector");
                // Sending the name completes the handshake; the server names its thread after it.
                out_stream.WriteString(ClientName);

                return true;
            }
            else
            {
                ASLFileHandler.GlobalLogger.Log("PipeConnector", "Client " + ClientName + " refused connection with ASLConnector: Wrong verification string: " + verification + " ");
                in_pipeClient.Close();
                out_pipeClient.Close();
                return false;
            }
        }

        /// <summary>
        /// FunctionT for reading data just once.
        /// There is no need for making this a continuous function.
        /// </summary>
        public void ReadOnce()
        {
            // Blocks for exactly one framed message and then hands it to the listeners
            // asynchronously; any listener added by Close runs here.
            OnNewData(new NewDataEventArgs(in_stream.ReadString()));
        }

        /// <summary>
        /// function for closing connection.
        /// </summary>
        public override void Close()
        {
            // Does nothing if Start never created the output stream.
            if (out_stream != null)
            {
                ASLFileHandler.GlobalLogger.Log("PipeConnector", "Client " + clientName + " is closing the connection with ASLConnector.");
                closing = true;

                // client is the boss!
                out_stream.WriteString("Server:\ndisconnect");
                // Both requests go out before the reply listener is added, so the reply still has
                // to be read by a later ReadOnce (as PipeServer.CloseConnection does) for the
                // pipes to close.
                out_stream.WriteString("Server:\nclose");

                NewDataEvent += new NewDataEventHandler((sender, e) =>
                {
                    //  defensive programming:
                    int pos = e.Data.IndexOf("\n");
                    // Replies without a newline have no header part to strip and are ignored.
                    if (pos == -1)
                    {
                        return;
                    }

                    // Takes everything after the first newline, so "Server:\nACK" yields "ACK".
                    string message = e.Data.Substring(pos + 1, e.Data.Length - pos - 1);

                    if (message == "ACK")
                    {
                        in_pipeClient.Close();
                        out_pipeClient.Close();
                    }

                    // This log line is written for every reply that contains a newline, whether or
                    // not it was the ACK.
                    ASLFileHandler.GlobalLogger.Log("PipeConnector", "Client " + clientName + " successfully closed connecction with ASLConnector.");
                });
            }
        }

        /// <summary>
        /// function for immediate pipe killing.
        /// </summary>
        public override void Kill()
        {
            // Closes both pipes at once, without sending the disconnect and close messages.
            ASLFileHandler.GlobalLogger.Log("PipeConnector", "Client " + clientName + " was killed, because the connection to the server was lost.");
            closing = true;
            in_pipeClient.Close();
            out_pipeClient.Close();
        }

    }
}
