/*
 * Builds space-separated text commands for a peer and hands them to SendEvent listeners through
 * OnSend, and parses tab-separated replies that carry variable values. ParameterHandler keeps a
 * module-to-variable table of subscriptions. Subscribe and Unsubscribe edit that table and emit
 * "subscribe" and "unsubscribe" lines, while GetData fills in each variable's type, unit and
 * value. A variable whose SendEvent fires calls back into SendData, which either sends a "set"
 * line at once or, between BeginSet() and EndSet(), buffers values per module. PneumoHandler only
 * sends two fixed inflate commands and ignores incoming data.
 */
using System;
using System.Collections.Generic;

using System.IO.Pipes;
using System.Security.Principal;
using System.Security.AccessControl;


using System.Diagnostics;

namespace PipeConnector.ClientDataHandler
{
    public class ParameterHandler : SpecificHandler
    {
        private static List<ParameterHandler> subscribers = new List<ParameterHandler>();
        private static readonly string _header = "Parameter:";

        /// <summary>
        /// Buffered outgoing values, mapping module to variable to latest value; BeginSet() creates
        /// it, EndSet() flushes it and resets it to null.
        /// </summary>
        Dictionary<string, Dictionary<string, string>> to_send_modules;
        /// <summary>
        /// True only between BeginSet() and EndSet(); while true, SendData buffers values instead
        /// of sending them.
        /// </summary>
        private bool more_to_set = false;

        private Dictionary<string, ASLFileHandler.ModuleData> _modules = new Dictionary<string, ASLFileHandler.ModuleData>();
        public Dictionary<string, ASLFileHandler.ModuleData> Modules 
        { 
            get { return _modules; }
        }

        public ParameterHandler(MainHandler Handler) : base(Handler) { }
        public ParameterHandler() : base() { }

        /// <summary>
        /// Registers with the handler, then resends one "subscribe" line per stored module listing
        /// all its variables, so subscriptions made before registering (for example after the
        /// parameterless constructor) reach the peer.
        /// </summary>
        public void ConnectMainHandler(MainHandler Handler)
        {
            Handler.AssignSpecificHandler(this);
            foreach (KeyValuePair<string,ASLFileHandler.ModuleData> module in Modules)
            {
                data_field_string = "subscribe " + module.Key + " ";
                foreach (KeyValuePair<string, ASLFileHandler.VariableData> variable in module.Value.Variables)
                    data_field_string += variable.Key + " ";

                OnSend(new DataEventArgs(data_field_string));
                data_field_string = "";
            }
        }

        /// <summary>
        /// Pending command text shared by Subscribe, Unsubscribe, Set and BeginSet; each call
        /// overwrites it, so only the latest unsent command is left for SendSubscription.
        /// </summary>
        private string data_field_string = "";

        public override string Header {[System.Diagnostics.DebuggerStepThrough] get { return _header; } }

        /// <summary>
        /// Only variables not yet known are added; if none are new, nothing is sent and the pending
        /// text is cleared. Example: Subscribe("Heart", ["HR","HR"], true) sends "subscribe Heart
        /// HR " once, because the second HR is already present.
        /// </summary>
        public void Subscribe(string Module, string[] Variables, bool SendNow)
        {
            bool update = false;
            if (!Modules.ContainsKey(Module))
            {
                Modules.Add(Module, new ASLFileHandler.ModuleData());
                Modules[Module].Variables = new Dictionary<string, ASLFileHandler.VariableData>();
            }
            data_field_string = "subscribe " + Module + " ";

            foreach (string Variable in Variables)
                if (!Modules[Module].Variables.ContainsKey(Variable))
                {
                    data_field_string += Variable + " ";
                    // Type "default" marks the variable as lacking type information, which makes
                    // GetData read the extra type and unit fields for it.
                    Modules[Module].Variables.Add(Variable, new ASLFileHandler.VariableData("default", "", Module, Variable));
                    update = true;
                }
            if (update)
            {
                if (SendNow)
                {
                    OnSend(new DataEventArgs(data_field_string));
                    data_field_string = "";
                }
            }
            else
                data_field_string = "";

        }
        /// <summary>
        /// Module must already be in Modules, otherwise the indexer throws KeyNotFoundException;
        /// variables that are not subscribed are skipped.
        /// </summary>
        public void Unsubscribe(string Module, string[] Variables, bool SendNow)
        {
            bool update = false;
            data_field_string = "unsubscribe " + Module + " ";

            foreach (string Variable in Variables)
                if (Modules[Module].Variables.ContainsKey(Variable))
                {
                    data_field_string += Variable + " ";
                    Modules[Module].Variables.Remove(Variable);
                    update = true;
                }
            if (update)
            {
                // Drops the module once its last variable is gone, so a later Subscribe creates it
                // afresh.
                if (Modules[Module].Variables.Count == 0)
                    Modules.Remove(Module);
                if (SendNow)
                {
                    OnSend(new DataEventArgs(data_field_string));
                    data_field_string = "";
                }
            }
            else
                data_field_string = "";
        }

        /// <summary>
        /// Values is paired with Variables by index and must be at least as long. Example:
        /// Set("Heart", ["HR","BP"], ["80","120"]) sends "set Heart HR 80 BP 120 ".
        /// </summary>
        public void Set(string Module, string[] Variables, string[] Values)
        {
            data_field_string = "set " + Module + " ";
            for (int i = 0; i < Variables.Length; i++)
                data_field_string += Variables[i] + " " + Values[i] + " ";
            OnSend(new DataEventArgs(data_field_string));
            data_field_string = "";
        }

        public void BeginSet(string Module, string[] Variables, string[] Values)
        {
            data_field_string = "beginset " + Module + " ";
            for (int i = 0; i < Variables.Length; i++)
                data_field_string += Variables[i] + " " + Values[i] + " ";
            OnSend(new DataEventArgs(data_field_string));
            data_field_string = "";

        }
        public void BeginSet()
        {
            to_send_modules = new Dictionary<string, Dictionary<string, string>>();
            more_to_set = true;
        }

        /// <summary>
        /// Sends one "beginset" line per buffered module and then a single "endset"; without a
        /// prior BeginSet() it sends only "endset", which also closes a sequence started with
        /// BeginSet(Module, Variables, Values).
        /// </summary>
        public void EndSet()
        {
            if (to_send_modules != null)
            {
                foreach (KeyValuePair<string, Dictionary<string, string>> module in to_send_modules)
                {
                    string set_string = "beginset " + module.Key + " ";
                    foreach (KeyValuePair<string, string> variable in module.Value)
                        set_string += variable.Key + " " + variable.Value + " ";
                    OnSend(new DataEventArgs(set_string));
                }
                OnSend(new DataEventArgs("endset"));
                to_send_modules = null;
                more_to_set = false;
            }
            else
                OnSend(new DataEventArgs("endset"));
        }

        /// <summary>
        /// Parses "module\tvariable\tvalue" pairs. A variable still typed "default" carries two
        /// more fields, type and unit, which set its info and attach SendData to its SendEvent
        /// before the value is applied. Example: "Heart\tHR\t80\tint\tbpm" for a new HR gives type
        /// int, unit bpm and value 80, and i goes 1 to 5, ending the loop. Unknown modules or
        /// variables are logged once per pair and skipped.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough]
        public override void GetData(string Data)
        {
            string[] field = Data.Split('\t');
            string module = field[0];
            string variable;
            string value;
            for (int i = 1; i < field.Length - 1; i += 2)
            {
                variable = field[i];
                value = field[i + 1];
                if (Modules.ContainsKey(module))
                {
                    if (Modules[module].Variables.ContainsKey(variable))
                    {
                        if (Modules[module].Variables[variable].Type == "default")
                        {
                            string string_type = field[i + 2];
                            string unit = field[i + 3];
                            Modules[module].Variables[variable].SetInfo(string_type, unit);
                            Modules[module].Variables[variable].SendEvent += new EventHandler(SendData);
                            // Together with the loop's own += 2, this steps past all four fields:
                            // name, value, type and unit.
                            i += 2;
                        }
                        Modules[module].Variables[variable].SetValue(value);
                    }
                    else
                        logger.Log("ParameterHandler", "Received variable not recognized", null);
                }
                else
                    logger.Log("ParameterHandler", "Received module not recognized", null);
            }
        }

        /// <summary>
        /// Raised by a VariableData's SendEvent. In a batch, a variable that changes twice before
        /// EndSet keeps its latest value.
        /// </summary>
        void SendData(object sender, EventArgs e)
        {
            ASLFileHandler.VariableData v = sender as ASLFileHandler.VariableData;
            if (more_to_set)
            {
                // Creates the module's bucket on first use, so values from several modules can be
                // batched together.
                if (!to_send_modules.ContainsKey(v.Module))
                    to_send_modules.Add(v.Module, new Dictionary<string, string>());
                to_send_modules[v.Module][v.Variable] = v.Value;
            }
            else
                OnSend(new DataEventArgs("set " + v.Module + " " + v.Variable + " " + v.Value));
        }



        /// <summary>
        /// Sends text left pending by Subscribe or Unsubscribe called with SendNow false; does
        /// nothing when nothing is pending.
        /// </summary>
        public void SendSubscription()
        {
            if (data_field_string != "") 
            { 
                OnSend(new DataEventArgs(data_field_string));
                data_field_string = "";
            }
        }

    }

    /// <summary>
    /// Handles outgoing commands only: GetData ignores incoming text, and each of the two methods
    /// sends one fixed command.
    /// </summary>
    public class PneumoHandler : SpecificHandler
    {
        private static readonly string _pneumothorax = "PneumoThorax:";

        public override string Header { [System.Diagnostics.DebuggerStepThrough] get { return _pneumothorax; } }

        public PneumoHandler(MainHandler Handler) : base(Handler) { }


        [System.Diagnostics.DebuggerStepThrough]
        public override void GetData(string Data)
        {
        }

        public void InflateRight()
        {
            OnSend(new DataEventArgs("inflate_right"));
        }
        public void InflateLeft()
        {
            OnSend(new DataEventArgs("inflate_left"));
        }
    }
}
