/*
 * Holds a variable's value, type and unit, and tells listeners when the value is assigned, so a
 * handler can forward the change. The ParameterHandler test shows an outside assignment to Value
 * turning into a set message at the server.
 */
using System;

namespace ASLFileHandler
{
    /// <summary>
    /// One variable of a module. Setting Value raises SendEvent; SetInfo and SetValue store what came in and raise nothing.
    /// </summary>
    public class VariableData
    {
        private string _value;

        public string Type { get; private set; }
        public string Unit { get; private set; }
        public string Module { get; private set; }
        public string Variable { get; private set; }

        public string Value
        {
            get { return _value; }
            set
            {
                // The value is stored before the event, so handlers read the new one. The event
                // fires on each assignment, an unchanged value included.
                _value = value;
                if (SendEvent != null)
                    SendEvent(this, EventArgs.Empty);
            }
        }

        public event EventHandler SendEvent;

        public VariableData(string Type, string Unit, string Module, string Variable)
        {
            SetInfo(Type, Unit);
            this.Module = Module;
            this.Variable = Variable;
        }

        /// <summary>
        /// With this constructor Module and Variable stay null.
        /// </summary>
        public VariableData(string Type, string Unit, string Value)
        {
            SetInfo(Type, Unit);
            _value = Value;
        }

        public void SetInfo(string Type, string Unit)
        {
            this.Type = Type;
            this.Unit = Unit;
        }

        public void SetValue(string Value)
        {
            _value = Value;
        }
    }
}
