using System.Collections.Generic;
using TALTALOR.Common.Equipment;

namespace TALTALOR.Common.Base.Messages
{
    /// <summary>A message one component leaves for the others.</summary>
    public abstract class BaseMessage
    {
    }

    /// <summary>Tells the others that the metrology unit in use changed.</summary>
    public class SwitchMetroUnitMessage : BaseMessage
    {
        public MetroUnitType MetroUnitNow { get; set; }
    }

    /// <summary>A thread-safe store of the items added, in order.</summary>
    public class CommandRepository<T>
    {
        private readonly List<T> mItems = new List<T>();

        public void Add(T item)
        {
            lock (mItems)
            {
                mItems.Add(item);
            }
        }

        /// <summary>A copy of the items added so far.</summary>
        public IReadOnlyList<T> Items
        {
            get
            {
                lock (mItems)
                {
                    return mItems.ToArray();
                }
            }
        }
    }

    /// <summary>The process-wide message store.</summary>
    public static class MessageRespository
    {
        private static readonly CommandRepository<BaseMessage> mInstance = new CommandRepository<BaseMessage>();

        public static CommandRepository<BaseMessage> Instance
        {
            get { return mInstance; }
        }
    }
}
