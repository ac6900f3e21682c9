using Cimetrix.CimControlFramework.Configuration;
using Cimetrix.Library;

namespace TALTALOR.Common.Base
{
    /// <summary>A setting read from the configuration service each time its value is asked for.</summary>
    public class ConfigParameter<T>
    {
        public ConfigParameter(string key, T defaultValue)
        {
            Key = key;
            DefaultValue = defaultValue;
        }

        public string Key { get; private set; }
        public T DefaultValue { get; private set; }

        public T Value
        {
            get { return ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<T>(Key, DefaultValue); }
        }
    }

    /// <summary>Named settings, grouped by component.</summary>
    public static class ParameterBase
    {
        /// <summary>Alignment settings.</summary>
        public static class AL
        {
            /// <summary>Image display mode; 2 runs a mark search on the image shown.</summary>
            public static readonly ConfigParameter<int> DisplayMode = new ConfigParameter<int>("ECS.Alignment.DisplayMode", 0);
        }
    }
}
