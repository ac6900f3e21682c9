// Stand-in for the equipment-control host framework (Cimetrix), which cannot be had here:
// the configuration service, a dictionary of named parameters kept as text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Cimetrix.CimControlFramework.Configuration
{
    public class ConfigurationChangedEventArgs : EventArgs
    {
        public ConfigurationChangedEventArgs(string[] names)
        {
            Names = names;
        }

        public string[] Names { get; private set; }
    }

    /// <summary>The parameters whose names start with one prefix.</summary>
    public class Branch
    {
        public Branch(string name, Dictionary<string, string> parameters)
        {
            Name = name;
            Parameters = parameters;
        }

        public string Name { get; private set; }
        public Dictionary<string, string> Parameters { get; private set; }
    }

    public interface IConfigurationClientService
    {
        event EventHandler<ConfigurationChangedEventArgs> ConfigurationChanged;
        T GetParameterValue<T>(string name, T defaultValue);
        void SetParameterValues(string[] names, string[] values);
        Branch GetBranch(string prefix);
    }

    public class ConfigurationClientService : IConfigurationClientService
    {
        private readonly Dictionary<string, string> mParameters = new Dictionary<string, string>();

        public event EventHandler<ConfigurationChangedEventArgs> ConfigurationChanged;

        /// <summary>
        /// The stored text converted to T (enums by name); the default when the parameter is absent
        /// or its text does not convert.
        /// </summary>
        public T GetParameterValue<T>(string name, T defaultValue)
        {
            string text;
            lock (mParameters)
            {
                if (!mParameters.TryGetValue(name, out text))
                    return defaultValue;
            }
            try
            {
                if (typeof(T).IsEnum)
                    return (T)Enum.Parse(typeof(T), text.Trim(), true);
                return (T)Convert.ChangeType(text.Trim(), typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public void SetParameterValues(string[] names, string[] values)
        {
            lock (mParameters)
            {
                for (int i = 0; i < names.Length; i++)
                    mParameters[names[i]] = values[i];
            }
            ConfigurationChanged?.Invoke(this, new ConfigurationChangedEventArgs(names));
        }

        public Branch GetBranch(string prefix)
        {
            lock (mParameters)
            {
                return new Branch(prefix, mParameters.Where(p => p.Key.StartsWith(prefix)).ToDictionary(p => p.Key, p => p.Value));
            }
        }
    }
}
