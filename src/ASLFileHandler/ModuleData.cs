using System.Collections.Generic;

namespace ASLFileHandler
{
    /// <summary>
    /// The variables of one module, by name.
    /// </summary>
    public class ModuleData
    {
        public Dictionary<string, VariableData> Variables { get; set; } = new Dictionary<string, VariableData>();
    }
}
