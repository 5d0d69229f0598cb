/*
 * Tracks a manikin's type and connection state from tab-separated messages routed to this handler,
 * and sends connect, subscribe and disconnect commands outward through OnSend. GetData parses
 * "ManikinType:" and "ManikinState:" records and updates the backing fields. It raises
 * PropertyChanged for each affected property, then raises NewData for every message, whether or
 * not it parsed one. InvokeConnection reads the server name from the manikin created in the
 * constructor.
 */
using System;
using System.Linq;
using System.ComponentModel;
using LaerdalSimulatorAPI;

namespace PipeConnector.ClientDataHandler
{
    public class LaerdalHandler : SpecificHandler, INotifyPropertyChanged
    {
        public enum ManikinStateEnum : byte
        {
            UNCONNECTED,
            CONNECTING,
            CONNECTED,
            PAUSED, 
            DISCONNECTING,
            WAITING
        };

        private static readonly string _header = "Laerdal:";

        IManikin manikin;

        ManikinNameEnum _manikinType = ManikinNameEnum.Unknown;
        /// <summary>
        /// This is an index into ManikinStateStrings, so it starts as "Unconnected"; the strings
        /// follow the ManikinStateEnum order.
        /// </summary>
        byte _manikinstate = 0;
        string[] ManikinStateStrings = {
            "Unconnected", "Connecting", "Connected", "Paused", "Disconnecting", "Waiting"
        };
        string _manikinName = "";


        #region properties
        public ManikinNameEnum ManikinType
        {
            get { return _manikinType; }
        }

        public string ManikinStateString
        {
            // Only state bytes 0 to 5 have a string here.
            get { return ManikinStateStrings[_manikinstate]; }
        }

        public byte ManikinState
        {
            get { return _manikinstate; }
        }

        public string ManikinName
        {
            get { return _manikinName; }
        }

        public override string Header
        {
            get { return _header; }
        }

        #endregion

        public LaerdalHandler()
        {
            manikin = Tools.CreateManikin();
            manikin.SetParameterListName("asl");
        }

        public event EventHandler NewData;
        private void OnNewData(EventArgs e)
        {
            if (NewData != null)
            {
                NewData(this, e);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }

        public void InvokeConnection()
        {
            // The value is read from the "asl" parameter list chosen in the constructor and sent
            // after "connect: ".
            var servername = manikin.GetParameterAppValue<String>("SAPS_ManikinServerName");
            OnSend(new DataEventArgs("connect: " + servername.Value));    
        }

        public void SubscribeType()
        {
            OnSend(new DataEventArgs("subscribetype:"));
        }

        public void Disconnect()
        {
            OnSend(new DataEventArgs("disconnect:"));
        }

        /// <summary>
        /// Function, that handles incoming data directed or forwarded to the LaerdalHandler.
        /// </summary>
        /// <param name="Data">A string with data from ASL500 Simulator or any additional Client.</param>
        public override void GetData(string Data)
        {
            // Each message is a tag followed by tab-separated values; for example
            // "ManikinState:\t2" sets the state byte to 2, which reads as "Connected".
            string[] args = Data.Split('\t');

            if (args[0] == "ManikinType:")
            {
                // Enum.Parse needs args[1] to match a ManikinNameEnum member name.
                _manikinType = (ManikinNameEnum)Enum.Parse(typeof(ManikinNameEnum), args[1]);
                OnPropertyChanged(new PropertyChangedEventArgs("ManikinType"));
            }
            else if (args[0] == "ManikinState:")
            {
               _manikinstate = Convert.ToByte(args[1]);
               OnPropertyChanged(new PropertyChangedEventArgs("ManikinState"));
               // ManikinStateString is derived from the same byte, so both notifications are
               // raised.
               OnPropertyChanged(new PropertyChangedEventArgs("ManikinStateString"));
            }
            // This event is raised after every message, including ones with unrecognized tags.
            OnNewData(EventArgs.Empty);                
        }
    }
}
