using System;
using System.Collections.Generic;
using System.Linq;

namespace PipeConnector.ClientDataHandler
{
    /// <summary>
    /// Class, that defines the main handler for the ClientDataHandler.
    /// While each single data flow is handled by one specific handler, there needs to be a main authority, mediating all data.
    /// </summary>
    public class MainHandler
    {
        /// <summary>
        /// Mediator event, called after communication is closed properly.
        /// </summary>
        public event EventHandler CloseEvent;
        private void OnClose(EventArgs e)
        {
            if (CloseEvent != null) CloseEvent(this, e);
        }

        private ASLFileHandler.Logger logger = new ASLFileHandler.Logger();

        /// <summary>
        /// Dictionary for all currently subscribed specific handlers.
        /// </summary>
        Dictionary<string, SpecificHandler> subscribers = new Dictionary<string, SpecificHandler>();

        /// <summary>
        /// Pipe that was established with the server.
        /// The MainHandler has unique and sole control over sending and receiving data.
        /// 
        /// After the client programs connects with the ASLConnector all resulting
        /// data from the handlers within the ClientDataHandler library is sent
        /// back to the client program. Vice versa, the client application sends the data
        /// requests for the ClientDataHandler library over the pipe.
        /// </summary>
        Pipe data_pipe;

        #region Constructor

        /// <summary>
        /// A constructor for the main handler.
        /// </summary>
        /// <param name="DataPipe">Pipe used for talking to the server.</param>
        public MainHandler(Pipe DataPipe)
        {
            data_pipe = DataPipe;
            // Every packet read from the pipe is routed through DataSwitcher.
            data_pipe.NewDataEvent += new NewDataEventHandler(DataSwitcher);
        }
        #endregion

        /// <summary>
        /// Property for assigning a Logger class, that exists within the ClientDataHandler library.
        /// When the Logger class is assigned, its settings are distributed to all DataHandlers within the subscribers dictionary.
        /// </summary>
        public ASLFileHandler.Logger MainLogger{
            get
            {
                return logger;
            }
            set
            {
                // Only handlers that are already subscribed receive the logger; handlers assigned
                // later keep their own.
                logger = value;
                foreach(KeyValuePair<string, SpecificHandler> item in subscribers)
                {
                    item.Value.SpecificLogger = value;
                }
            }
        }

        /// <summary>
        /// Function, that adds a specific handler to the subscribers dictionary.
        /// </summary>
        /// <param name="Handler">Sublasses from SpecificHandler, which handler data for all functionality exposed by the ClientDataHandler library.</param>
        public void AssignSpecificHandler(SpecificHandler Handler)
        {
            // SendEvent is hooked before Add. If a second handler has the same Header, Add throws
            // ArgumentException after that hook is already in place.
            Handler.SendEvent += new EventHandler<DataEventArgs>(SendData);
            subscribers.Add(Handler.Header, Handler);
        }

        /// <summary>
        /// Runs after receiving new data in the pipe stream.
        /// Evaluates the header string and distributes the rest of the incoming string to the specific handler.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void DataSwitcher(Object sender, NewDataEventArgs e)
        {
            if (String.IsNullOrEmpty(e.Data))
            {
                logger.Log("MainHandler", "Received empty data.");
                return;
            }

            // A packet is "Header\nmessage". For example, "Config:\ncomplete" gives header
            // "Config:" and message "complete". Data without a newline is dropped without logging.
            int pos = e.Data.IndexOf("\n");
            if (pos == -1)
            {
                return;
            }

            string header = e.Data.Substring(0, pos);
            // Only the first newline splits the packet. Any further newlines stay in the message,
            // where NumericHandler uses them as row breaks.
            string message = e.Data.Substring(pos + 1, e.Data.Length - pos - 1);
            if (subscribers.ContainsKey(header))
            {
                // Runs on whatever thread raised NewDataEvent. For PipeClient that is a
                // thread-pool thread.
                subscribers[header].GetData(message);
            }
            else
            {
                logger.Log("MainHandler", "Header \"" + header + "\" doesn't exist ");
            }
        }

        /// <summary>
        /// Takes data from one specific handler and routes this data into the pipe, that is directed to the Client.
        /// </summary>
        /// <param name="sender">One of the ClientDataHandler library specific handler, like RawHandler, ConfigHandler, etc.</param>
        /// <param name="e"></param>
        public void SendData(Object sender, DataEventArgs e)
        {
            var handler = sender as SpecificHandler;
            // Prefixes the sender's header so the receiving DataSwitcher can route the message.
            // The sender must be a SpecificHandler.
            data_pipe.SendData(handler.Header + "\n" + e.Data);  
        }

        /// <summary>
        /// Stops taking data from the pipe, detaches all subscribers and sets subscribers to null.
        /// </summary>
        public void Close()
        {
            // CloseEvent listeners run while the handlers are still attached.
            OnClose(EventArgs.Empty);
            // Removing a fresh delegate works because delegate equality compares target and
            // method.
            data_pipe.NewDataEvent -= new NewDataEventHandler(DataSwitcher);

            foreach (KeyValuePair<string, SpecificHandler> item in subscribers)
            {
                item.Value.SendEvent -= new EventHandler<DataEventArgs>(SendData);
            }
            // After Close, the MainLogger setter and AssignSpecificHandler throw
            // NullReferenceException.
            subscribers = null;
        }
    }
}
