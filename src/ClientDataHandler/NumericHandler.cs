/*
 * Turns a list of requested numeric field names into a subscription message and turns each
 * incoming text block into per-field arrays of doubles. A caller first sets DataFields or calls
 * Subscribe, which records the field order and passes the field names, space-separated, to OnSend.
 * GetData then reads the block as newline-separated rows of tab-separated columns, with column i
 * belonging to the i-th subscribed field. It raises NewDataEvent with the resulting dictionary and
 * the row count. The three concrete handlers differ only in the Header text they return.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PipeConnector.ClientDataHandler
{
    /// <summary>
    /// Standard for classes that implement RawData and FilteredData.
    /// </summary>
    public abstract class NumericHandler : SpecificHandler
    {      
        /// <summary>
        /// Event for exposing the data to the subscribers of the NumericalHandler.
        /// </summary>
        public event NumericEventHandler NewDataEvent;

        /// <summary>
        /// Raises NewDataEvent synchronously on the thread that called GetData; with no subscribers
        /// nothing happens and the parsed data is dropped.
        /// </summary>
        private void OnNewData(NumericEventArgs e)
        {
            if (NewDataEvent != null)
            {
                NewDataEvent(this, e);
            }
        }

        /// <summary>
        /// List of the requested numeric data fields.
        /// </summary>
        private string[] _dataFields;

        /// <summary>
        /// List of the requested numeric data fields in the order of their position in the data packet.
        /// This makes the implementation more forward compatible in case of changing data fields in the DLL / API.
        /// </summary>
        private List<string> _position = new List<string>();

        #region Properties

        /// <summary>
        /// Property that expodes the numeric data fields as a list of strings.
        /// Compatibility with ASL500 Simulator ends here.
        /// </summary>
        public string[] DataFields
        {
            get
            {
                return _dataFields;
            }
            // Does the same work as Subscribe: it rebuilds the field order from scratch, so stale
            // fields from an earlier subscription never remain in _position.
            set
            {
                _position = new List<string>();
                _dataFields = value;
                // Each name is followed by one space, so ["A", "B"] becomes "A B " with a trailing
                // space; an empty array sends an empty string.
                string subscribe = "";
                foreach (String item in _dataFields)
                {
                    subscribe += item + " ";
                    _position.Add(item);
                }
                // The subscription text is handed to OnSend only after _position is complete, so
                // replies to it are parsed with the new column order.
                OnSend(new DataEventArgs(subscribe));
            }
        }

        #endregion

        /// <summary>
        /// A constructor for the specific numerical handler.
        /// </summary>
        /// <param name="Handler">The main handler.</param>
        public NumericHandler(MainHandler Handler) : base(Handler) { }

        /// <summary>
        /// A function, that subscribes the requested numeric data fields list.
        /// </summary>
        /// <param name="DataFields"></param>
        public void Subscribe(String[] DataFields)
        {
            // Setting the backing field directly skips the DataFields setter, so the message is
            // built and sent only once, by the code below.
            _dataFields = DataFields;
            _position = new List<string>();

            String subscribe = "";
            foreach (String item in _dataFields)
            {
                subscribe += item + " ";
                _position.Add(item);
            }

            OnSend(new DataEventArgs(subscribe));
        }

        /// <summary>
        /// Returns the zero-based column index of a subscribed field; for an unknown name IndexOf
        /// gives -1, which the byte cast turns into 255.
        /// </summary>
        public byte GetPosition(String Value)
        {
            return (byte)_position.IndexOf(Value);
        }

        /// <summary>
        /// Function, that handles incoming data directed or forwarded to the NumericHandler.
        /// </summary>
        /// <param name="Data">A string with data from ASL500 Simulator or any additional Client.</param>
        public override void GetData(String Data)
        {
            // The text after the final '\n' is never read as a row, so a block must end with a
            // newline. For example, "1\t2\n3\t4\n" gives three pieces and therefore two rows.
            string[] values = Data.Split('\n');
            Dictionary<string, double[]> _data = new Dictionary<string, double[]>();

            string[] splitted_line;
            
            for (int i = 0; i < _position.Count; i++)
            {
                // Every subscribed field gets an array with one slot per row, so all arrays have
                // the same length as NewValues. Slots that are never filled keep the default 0.
                _data.Add(_position[i], new double[(values.Length-1)]);
            }

            for (int j = 0; j < (values.Length-1); j++)
            {
                // Columns are matched to fields by position alone; extra columns beyond the
                // subscribed fields are ignored.
                splitted_line = values[j].Split('\t');

                for (int i = 0; i < _position.Count; i++)
                {
                    // A missing column (index out of range) or a value that does not parse leaves
                    // that slot at 0 instead of aborting the whole block. Parsing uses the current
                    // thread's culture. With fields A,B and the block "1\t2\n3\t4\n", the result
                    // is A=[1,3] and B=[2,4].
                    try 
                    {
                        _data[_position[i]][j] = Convert.ToDouble(splitted_line[i]);
                    }
                    catch(Exception) {}
                }
            }
            
            // An empty input string yields one piece and therefore zero rows, so subscribers still
            // get an event, with empty arrays and NewValues 0.
            var e = new NumericEventArgs(_data, (values.Length-1));
            OnNewData(e);
        }
    }

    /// <summary>
    /// Specific implementation of NumericHandler.
    /// This specific handler exposes the unfiltered, raw data, directly derived from the sensors.
    /// </summary>
    public class RawHandler : NumericHandler
    {
        #region Properties

        /// <summary>
        /// The header identifying this specific handler in its unique way.
        /// </summary>
        public override string Header
        { get { return _header; } }

        #endregion

        /// <summary>
        /// Inserts the requested numerical fields in this specific Header. 
        /// Otherwise, the two handlers (for raw and filtered data) would exhibit the same behaviours.
        /// </summary>
        private static readonly string _header = "Raw:";

        /// <summary>
        /// Standard constructor.
        /// </summary>
        /// <param name="Handler">The main handler.</param>
        public RawHandler(MainHandler Handler) : base(Handler) { }
        
    }

    /// <summary>
    /// Specific implementation of NumericHandler.
    /// This specific handler exposes the filtered data.
    /// Filtering implies removing artifacts, smoothing, and other signal enhancement algorithms.
    /// </summary>
    public class FilteredHandler : NumericHandler
    {
        #region Properties

        /// <summary>
        /// The header identifying this specific handler in its unique way.
        /// </summary>
        public override string Header
        { get { return _header; } }

        #endregion

        /// <summary>
        /// Inserts the requested numerical fields in this specific Header. 
        /// Otherwise, the two handlers (for raw and filtered data) would exhibit the same behaviours.
        /// </summary>
        private static readonly string _header = "Filtered:";

        /// <summary>
        /// Standard constructor.
        /// </summary>
        /// <param name="Handler">The main handler.</param>
        public FilteredHandler(MainHandler Handler) : base(Handler) { }
    }

    /// <summary>
    /// Parses exactly like the raw and filtered handlers; only the returned Header text differs.
    /// </summary>
    public class BreathByBreathHandler : NumericHandler
    {
        #region Properties

        /// <summary>
        /// The header identifying this specific handler in its unique way.
        /// </summary>
        public override string Header
        { get { return _header; } }

        #endregion

        /// <summary>
        /// Inserts the requested numerical fields in this specific Header. 
        /// Otherwise, the two handlers (for raw and filtered data) would exhibit the same behaviours.
        /// </summary>
        private static readonly string _header = "BreathByBreath:";

        /// <summary>
        /// Standard constructor.
        /// </summary>
        /// <param name="Handler">The main handler.</param>
        public BreathByBreathHandler(MainHandler Handler) : base(Handler) { }
    }
}
