// Stand-in for the equipment-control host framework (Cimetrix), which cannot be had here:
// data variables, events and the data service that tells subscribers which variables fired.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cimetrix.CimControlFramework.Data
{
    public enum DataType
    {
        Double,
        Int,
        Bool,
        String
    }

    public class DataVariable
    {
        public DataVariable(string owner, string name, DataType type, string description)
        {
            Owner = owner;
            Name = name;
            Type = type;
            Description = description;
        }

        public string Owner { get; private set; }
        public string Name { get; private set; }
        public DataType Type { get; private set; }
        public string Description { get; private set; }

        /// <summary>The boxed value, typed at run time as the host framework's value is.</summary>
        public dynamic Value { get; set; }
    }

    public class DataEvent
    {
        public DataEvent(string owner, string name)
        {
            Owner = owner;
            Name = name;
        }

        public string Owner { get; private set; }
        public string Name { get; private set; }
    }

    public class DataEventTriggeredEventArgs : EventArgs
    {
        public DataEventTriggeredEventArgs(DataEvent dataEvent, Dictionary<string, object> values)
        {
            Event = dataEvent;
            Values = values;
        }

        public DataEvent Event { get; private set; }
        /// <summary>Variable name to the value it had when the event fired.</summary>
        public Dictionary<string, object> Values { get; private set; }
    }

    public interface IDataClientService
    {
        event EventHandler<DataEventTriggeredEventArgs> EventTriggered;
        void RegisterVariables(params DataVariable[] variables);
        void TriggerEvent(DataEvent dataEvent, params DataVariable[] variables);
    }

    public class DataClientService : IDataClientService
    {
        private readonly Dictionary<string, DataVariable> mVariables = new Dictionary<string, DataVariable>();

        public event EventHandler<DataEventTriggeredEventArgs> EventTriggered;

        public void RegisterVariables(params DataVariable[] variables)
        {
            lock (mVariables)
            {
                foreach (DataVariable variable in variables)
                    mVariables[variable.Owner + "." + variable.Name] = variable;
            }
        }

        public void TriggerEvent(DataEvent dataEvent, params DataVariable[] variables)
        {
            Dictionary<string, object> values = variables.ToDictionary(v => v.Name, v => (object)v.Value);
            EventTriggered?.Invoke(this, new DataEventTriggeredEventArgs(dataEvent, values));
        }
    }
}
