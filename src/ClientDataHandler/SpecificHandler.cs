/*
 * Tracks the device session and sends session commands as plain text through the shared OnSend
 * path. SpecificHandler is the common base: it can register a handler with a MainHandler, relays
 * outgoing text through SendEvent, and requires a Header and a GetData parser for incoming text.
 * SessionHandler sends fixed command words and parses replies into a device name, a state byte and
 * a waveform flag. It raises PropertyChanged for each property it updates and NewData after every
 * parsed message.
 */
using System;
using ASLFileHandler;
using System.ComponentModel;

namespace PipeConnector.ClientDataHandler
{
    public class SessionHandler : SpecificHandler, INotifyPropertyChanged
    {
        private static readonly string _header = "Session:";

        public enum StateEnum: byte
        {
            UNCONNECTED = 0,
            CONNECTING = 1,
            CONNECTED = 2,
            SIMULATING = 3,
            PAUSED = 4,
            INITIALIZESIMULATION = 5,
            SIMULATIONSTARTED = 6,
            STOPSIMULATING = 7,
            DISCONNECTING = 8,
            WAITING = 9,
        }
        /// <summary>
        /// Indexed by the state byte, so its order must match StateEnum; _state must stay within
        /// 0–9 or StateString throws IndexOutOfRangeException. Example: state 5
        /// (INITIALIZESIMULATION) reads "Starting".
        /// </summary>
        private string[] StateStrings = new string[] { "Unconnected", "Connecting", 
                                                       "Connected", "Simulating", 
                                                       "Paused", "Starting", 
                                                       "Started", "Stopping",
                                                       "Disconnecting", "Waiting" };
        public string StateString { get { return StateStrings[_state]; } }

        private byte _state;
        public byte State { get { return _state; } }

        /// <summary>
        /// True for every state except UNCONNECTED, so DISCONNECTING (8) still counts as connected.
        /// </summary>
        public Boolean Connection { get { return State >= 1; } }
        
        public event EventHandler NewData;  
        private void OnNewData(EventArgs e)
        {
            if (NewData != null)
                NewData(this, e);
        }

        public event EventHandler WaveformSelectionChanged;
        private void OnWaveformSelectionChanged(EventArgs e)
        {
            if (WaveformSelectionChanged != null)
                WaveformSelectionChanged(this, e);
        }

        private string _device = "Default";
        public string Device { get { return _device; } }

        public override string Header { [System.Diagnostics.DebuggerStepThrough] get { return _header; } }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, e);
        }

        private bool _showAllWaveforms;
        public bool ShowAllWaveforms
        {
            // Raises PropertyChanged on every assignment, even when the value is unchanged; unlike
            // updateShowAllWaveforms, it sends nothing to the peer.
            set {  _showAllWaveforms = value;
                    OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("ShowAllWaveforms"));
            }
            get { return _showAllWaveforms; }
        }



        public SessionHandler(MainHandler Handler) : base(Handler) { }
        public SessionHandler() : base() { }

        public void Announce()
        {
            OnSend(new DataEventArgs("announcement"));
        }

        public void GetDevice()
        {
            OnSend(new DataEventArgs("getdevice"));
        }

        /// <summary>
        /// Only sends the request; State changes when a reply reaches GetData, so listeners
        /// notified here still read the old Connection value.
        /// </summary>
        public void Connect()
        {
            OnSend(new DataEventArgs("connect"));
            OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Connection"));
        }

        public void updateFirmware()
        {
            OnSend(new DataEventArgs("updateFirmware"));
            OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Connection"));
        }
        
        public void Simulate()
        {
            OnSend(new DataEventArgs("simulate"));
        }

        public void PauseSimulation()
        {
            OnSend(new DataEventArgs("pausesimulation"));
        }

        public void EndSimulation()
        {
            OnSend(new DataEventArgs("endsimulation"));
        }

        public void Disconnect()
        {
            Disonnect();
        }

        /// <summary>
        /// Disconnect and this method send the same command.
        /// </summary>
        public void Disonnect()
        {
            OnSend(new DataEventArgs("disconnect"));
            OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Connection"));
        }

        public void updateConversion(string newCondition)
        {
            OnSend(new DataEventArgs("updateConversion\t" + newCondition));
        }

        public void updateManikinPresent(string manikinPresent)
        {
            OnSend(new DataEventArgs("updateManikinPresent\t" + manikinPresent));
        }

        /// <summary>
        /// Sends the raw string first, then parses it with Convert.ToBoolean, which accepts "True"
        /// or "False" in any case and throws FormatException on other text after the command has
        /// already gone out.
        /// </summary>
        public void updateShowAllWaveforms(string showAllWaveforms)
        {
            OnSend(new DataEventArgs("updateShowAllWaveforms\t" + showAllWaveforms));
            _showAllWaveforms = Convert.ToBoolean(showAllWaveforms);
            OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("ShowAllWaveforms"));
        }

        public void SubscribeWaveformType()
        {
            OnSend(new DataEventArgs("subscribeWaveformToggle"));
        }

        public void GetWaveformOption()
        {
            OnSend(new DataEventArgs("getWaveformToggle"));
        }

        /// <summary>
        /// Accepts three tab-separated layouts. "ShowAllWaveforms\t&lt;bool&gt;" updates the flag;
        /// three or more fields read the device and then the state; anything else takes the first
        /// field as the state. Example: "Default\t2\tx" sets Device to "Default" and State to 2, so
        /// StateString is "Connected" and Connection is true.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough]
        public override void GetData(string Data)
        {
            string[] field = Data.Split('\t');
            if (field[0] == "ShowAllWaveforms")
            {
                _showAllWaveforms = Convert.ToBoolean(field[1]);
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("ShowAllWaveforms"));
            }
            else 
            if (field.Length > 2)
            {
                _device = field[0];
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Device"));
                _state = Convert.ToByte(field[1]);
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("State"));
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("StateString"));
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Connection"));
            }
            else
            {
                _state = Convert.ToByte(field[0]);
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("State"));
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("StateString"));
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Connection"));
            }
            
            OnNewData(EventArgs.Empty);
        }
    }

    /// <summary>
    /// Each subclass supplies a Header string and a GetData parser for incoming text; outgoing text
    /// leaves through SendEvent.
    /// </summary>
    public abstract class SpecificHandler
    {
        public abstract string Header { [System.Diagnostics.DebuggerStepThrough] get; }

        /// <summary>
        /// Registers itself with the MainHandler at construction; the parameterless constructor
        /// leaves registration to the caller, as ParameterHandler.ConnectMainHandler does.
        /// </summary>
        public SpecificHandler(MainHandler Handler)
        {
            Handler.AssignSpecificHandler(this);
            
        }
        public SpecificHandler() { }

        public event EventHandler<DataEventArgs> SendEvent;
        /// <summary>
        /// When SendEvent has no subscriber, the message is dropped without error.
        /// </summary>
        protected void OnSend(DataEventArgs e)
        {
            if (SendEvent != null)
                SendEvent(this, e);
        }
        /// <summary>
        /// Replaceable through SpecificLogger; ParameterHandler logs unrecognized input here.
        /// </summary>
        protected Logger logger = new Logger(null, false);
        public Logger SpecificLogger { set { logger = value; } }

        public abstract void GetData(string Data);
    }
}
