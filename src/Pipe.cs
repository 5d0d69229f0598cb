using System;
using System.Linq;
using System.Threading;
using System.IO.Pipes;

namespace PipeConnector
{
    /// <summary>
    /// Abstract class, that internally handles two main communication duties.
    /// 1. Sending data to another communication endpoint
    /// 2. Receiving data from another communication endpoint
    /// 
    /// The outer Client or Server Application should hence define this class upon use.
    /// </summary>
    public abstract class Pipe
    {
        /// <summary>
        /// The StreamString used for reading incoming data from the pipe.
        /// </summary>
        protected StreamString in_stream;

        /// <summary>
        /// The StreamString used for sending data from the pipe.
        /// </summary>
        protected StreamString out_stream;

        /// <summary>
        /// Boolean flag for checking closing state.
        /// Might be accessed in a race condition.
        /// </summary>
        protected bool closing;

        #region abstract Methods

        /// <summary>
        /// The Delegate, that defines the event that fires, after new data from the counter endpoint arrives.
        /// </summary>
        public abstract event NewDataEventHandler NewDataEvent;

        /// <summary>
        /// Any class with Delegate EventHandler from ASLEngine should call OnNewData before returning from incoming message handler.
        /// </summary>
        /// <param name="e">NewDataEventArgs - e holds string Data</param>
        protected abstract void OnNewData(NewDataEventArgs e);

        /// <summary>
        /// function for closing connection.
        /// </summary>
        public abstract void Close();

        /// <summary>
        /// function for immediate pipe killing.
        /// </summary>
        public abstract void Kill();
        #endregion

        /*  
         * ------------------------------------------------------------------------------------
         * Public Methods
         * ------------------------------------------------------------------------------------
         */

        /// <summary>
        /// Function for polling for new data from pipe.
        /// This function should be called by a new Thread and remains on this Thread.
        /// </summary>
        public void ReadData()
        {
            // Close or Kill may set closing from another thread. The loop ends only after the
            // current blocking read returns.
            while (!closing)
            {
                #region Exception handling

                try
                {
                    string data = in_stream.ReadString();
                    // A null read means the peer closed the stream. OnNewData still runs with null
                    // Data, which MainHandler.DataSwitcher logs as empty.
                    if (data == null)
                    {
                        Close();
                    }

                    OnNewData(new NewDataEventArgs(data));
                }
                catch (OverflowException err)
                {
                    // OverflowException is passed out, and ServerThread.ThreadTask answers it with
                    // Kill. Every other exception is swallowed and the loop reads again.
                    throw err;
                }
                catch (Exception)
                {
                }
                #endregion
            }
        }

        /// <summary>
        /// Sents the given string of Data into the pipe.
        /// </summary>
        /// <param name="Data">String to be sent.</param>
        public void SendData(String Data)
        {
            try
            {
                // Writes are dropped without notice before the stream exists or once closing is
                // set.
                if (out_stream != null)
                {
                    if (!closing)
                    {
                        out_stream.WriteString(Data);
                    }
                }
            }
            catch (System.IO.IOException)
            {
                // An IOException is taken as a lost peer. Kill closes both pipes and sets closing.
                Kill();
            }
        }
    }
}
