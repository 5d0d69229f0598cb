using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace PipeConnector.ClientDataHandler
{
    /// <summary>
    /// Class, that defines a handler for configuration data.
    /// </summary>
    public class ConfigHandler : SpecificHandler
    {
        /// <summary>
        /// The header, that an incoming configuration data packet is requested to have.
        /// The ASL500 Simulator uses this header to forward data to the according handler.
        /// </summary>
        private static readonly string _header = "Config:";

        /// <summary>
        /// A waiter, that is used to wait for complete configuration data.
        /// </summary>
        private static EventWaitHandle waiter = new EventWaitHandle(false, EventResetMode.AutoReset);

        /// <summary>
        /// A mutex, that is used to prevent multiple simultaneous configuration file reading processes.
        /// </summary>
        private static Mutex mutex = new Mutex();

        #region Properties

        /// <summary>
        /// The header, that an incoming configuration data packet is requested to have.
        /// The ASL500 Simulator uses this header to forward data to the according handler.
        /// </summary>
        public override string Header
        { get { return _header; } }

        #endregion

        /// <summary>
        /// The path to the current .vr3 configuration file, that is loaded in the Laerdal Student Response Systems software.
        /// </summary>
        string current_vr3;

        /// <summary>
        /// Dictionary, that is filled, after the complete configuration data arrived.
        /// </summary>
        Dictionary<string, ASLFileHandler.ModuleData> _modules;

        /// <summary>
        /// A standard constructor for a specific data handler.
        /// </summary>
        /// <param name="Handler">The main handler. The controlling class of all specific handlers.</param>
        public ConfigHandler(MainHandler Handler) : base(Handler) { }

        /// <summary>
        /// Sends a read request only when FileName differs from the last name given; a repeat call
        /// with the same name sends nothing and returns null. In verbose mode it blocks until
        /// GetData sees "complete" and returns the filled dictionary. Otherwise it returns null
        /// without waiting.
        /// </summary>
        public Dictionary<string, ASLFileHandler.ModuleData> SetConfigFile(string FileName, bool verbose)
        {
            if (current_vr3 != FileName)
            {
                current_vr3 = FileName;
                if (verbose)
                {
                    // The mutex lets only one request fill a dictionary at a time. _modules is
                    // replaced before the request goes out, so every reply line lands in the new
                    // dictionary.
                    mutex.WaitOne();
                    Dictionary<string, ASLFileHandler.ModuleData> modules = _modules = new Dictionary<string, ASLFileHandler.ModuleData>();
                    OnSend(new DataEventArgs("verbosereadpart: " + FileName + " (lung_model) (spont_breath)"));
                    // Released only when GetData receives "complete". There is no timeout.
                    waiter.WaitOne();
                    mutex.ReleaseMutex();
                    return modules;
                }
                else
                {
                    OnSend(new DataEventArgs("readpart: " + FileName + " (lung_model) (spont_breath)"));
                }
            }
            return null;
        }

        /// <summary>
        /// Works like SetConfigFile, but always sends the request and leaves current_vr3 unchanged.
        /// </summary>
        public Dictionary<string, ASLFileHandler.ModuleData> GetConfigFile(string FileName, bool verbose)
        {
            if (verbose)
            {
                mutex.WaitOne();
                Dictionary<string, ASLFileHandler.ModuleData> modules = _modules = new Dictionary<string, ASLFileHandler.ModuleData>();
                OnSend(new DataEventArgs("verbosereadpart: " + FileName + " (lung_model) (spont_breath)"));
                waiter.WaitOne();
                mutex.ReleaseMutex();
                return modules;
            }
            else
            {
                OnSend(new DataEventArgs("readpart: " + FileName + " (lung_model) (spont_breath)"));
            }
            return null;
        }

        /// <summary>
        /// Computes a difference between the current loaded configuration file and a control file.
        /// Only differing parts will be returned.
        /// </summary>
        /// <param name="FileName">The control file, the current loaded configuration is diffed against.</param>
        /// <returns>A dictionary, where all differences are presented.</returns>
        public Dictionary<string, ASLFileHandler.ModuleData> DiffAgainst(string FileName)
        {    
            // Uses the same mutex and waiter protocol as the read requests. The reply lines hold
            // only the differing values.
            mutex.WaitOne();
            Dictionary<string, ASLFileHandler.ModuleData> modules = _modules = new Dictionary<string, ASLFileHandler.ModuleData>();
            OnSend(new DataEventArgs("diffpartagainst: " + FileName + " (lung_model) (spont_breath)"));
            waiter.WaitOne();
            mutex.ReleaseMutex();
            return modules;
        }

        /// <summary>
        /// This function is provided in case, no control file is available.
        /// Compares current configuration paramters with the same data as before.
        /// Naturally, no difference would be provided here.
        /// </summary>
        /// <returns>A dictionary, where all differences are presented.</returns>
        public Dictionary<string, ASLFileHandler.ModuleData> DiffAgainst()
        {
            // Diffs against the file last set through SetConfigFile.
            return DiffAgainst(current_vr3);
            
        }

        /// <summary>
        /// A verbose read of the current file. It blocks until the full module list has arrived.
        /// </summary>
        public Dictionary<string, ASLFileHandler.ModuleData> GetAllCurrentParams()
        {
            return GetConfigFile(current_vr3, verbose: true);
        }

        /// <summary>
        /// Function, that handles incoming data directed or forwarded to the ConfigHandler.
        /// </summary>
        /// <param name="Data">A string with data from ASL500 Simulator or any additional Client.</param>
        public override void GetData(string Data)
        {
            // Reply line format is the module name followed by alternating keys and values, all
            // tab separated. For example, "M\tk1\tv1\tk2\tv2" gives module M with k1=v1 and k2=v2.
            string[] args = Data.Split('\t');

            // A lone "complete" ends the transfer and releases the thread waiting in the request
            // method.
            if (args[0] == "complete")
            {
                waiter.Set();
                return;
            }

            string module = args[0];
            // Module lines must arrive after a request method has set _modules.
            if(!_modules.ContainsKey(module))
            {
                _modules.Add(module, new ASLFileHandler.ModuleData());
            }

            // Stops before the last field, so a trailing key without a value is ignored. With 6
            // fields, pairs 1-2 and 3-4 are read and field 5 is dropped.
            for (int i = 1; i < (args.Length-1); i+=2)
            {
                string key = args[i];
                string value = args[i + 1];

                // A later value for the same key overwrites the earlier one. Only the value is
                // filled in.
                _modules[module].Variables[key] = new ASLFileHandler.VariableData("", "", value);
            }

       
        }
    }
}
