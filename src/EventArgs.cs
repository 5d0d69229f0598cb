/*
 * Holds the payload types passed to the pipe and handler events. Each class takes its values in
 * the constructor and exposes them only through getters. NumericEventArgs carries the
 * field-to-values dictionary built by NumericHandler.GetData, together with its row count.
 * ConnectedEventArgs carries the server thread that accepted a client.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;

namespace PipeConnector
{
    public class NumericEventArgs : EventArgs
    {
        /// <summary>
        /// The dictionary is kept by reference, so readonly stops reassignment only; a subscriber
        /// that changes an array changes it for every other subscriber too.
        /// </summary>
        private readonly Dictionary<string, double[]> _data;
        /// <summary>
        /// Equals the length of every array in the dictionary.
        /// </summary>
        private readonly int _newValues;

        public Dictionary<string, double[]> Data
        {
            get { return _data; }
        }

        public int NewValues
        {
            get { return _newValues; }
        }

        public NumericEventArgs(Dictionary<string, double[]> Data, int NewValues)
        {
            _data = Data;
            _newValues = NewValues;
        }
    }

    public class DataEventArgs : EventArgs
    {
        private readonly string _data;

        public string Data
        {
            get { return _data; }
        }

        public DataEventArgs(string Data)
        {
            _data = Data;
        }
    }


    /// <summary>
    /// Event arguments holding a string of data, that arrived through a pipe.
    /// </summary>
    public class NewDataEventArgs : EventArgs
    {
        private readonly string _data;

        public string Data
        {
            get { return _data; }
        }

        public NewDataEventArgs(string Data)
        {
            _data = Data;
        }
    }

    /// <summary>
    /// Event arguments holding the server thread, that a client connected to, and its thread id.
    /// </summary>
    public class ConnectedEventArgs : EventArgs
    {
        /// <summary>
        /// The server endpoint that accepted the connection; PipeServer.NewConnection receives it
        /// but uses it only as the trigger to start another listener.
        /// </summary>
        private readonly PipeServer.ServerThread server;
        private readonly int thread_id;

        public PipeServer.ServerThread Server
        {
            get { return server; }
        }

        public int ThreadID
        {
            get { return thread_id; }
        }

        public ConnectedEventArgs(PipeServer.ServerThread Server, int ThreadID)
        {
            server = Server;
            thread_id = ThreadID;
        }
    }

}
