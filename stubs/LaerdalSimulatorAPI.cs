// Stand-in for the manikin maker's SDK (namespace LaerdalSimulatorAPI), which no registry serves:
// only what PipeConnector's LaerdalHandler calls. A parameter's app value is read from the
// environment variable of the parameter's name.
using System;
using System.Collections.Generic;

namespace LaerdalSimulatorAPI
{
    public enum ManikinNameEnum
    {
        Unknown
    }

    public interface IManikin
    {
        void SetParameterListName(string Name);
        KeyValuePair<string, T> GetParameterAppValue<T>(string Name);
    }

    public static class Tools
    {
        public static IManikin CreateManikin()
        {
            return new EnvironmentManikin();
        }

        private class EnvironmentManikin : IManikin
        {
            // Every list reads the same environment.
            public void SetParameterListName(string Name) { }

            public KeyValuePair<string, T> GetParameterAppValue<T>(string Name)
            {
                return new KeyValuePair<string, T>(Name, (T)Convert.ChangeType(Environment.GetEnvironmentVariable(Name), typeof(T)));
            }
        }
    }
}
