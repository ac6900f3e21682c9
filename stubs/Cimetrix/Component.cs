// Stand-in for the equipment-control host framework (Cimetrix), which cannot be had here:
// the base of every equipment component, with the start and stop the host calls.
using Cimetrix.CimControlFramework.Common.Commands;

namespace Cimetrix.CimControlFramework.Equipment.Components
{
    public abstract class EquipmentComponent
    {
        protected EquipmentComponent(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        /// <summary>Called by the host: creates the component's variables, then initializes it.</summary>
        public ICommandResult Initialize()
        {
            CreateVariables();
            return PerformInitialize();
        }

        /// <summary>Called by the host when the tool shuts down.</summary>
        public ICommandResult Shutdown()
        {
            return PerformShutdown();
        }

        protected virtual void CreateVariables()
        {
        }

        protected virtual void RegisterNotificationServiceServices()
        {
        }

        protected virtual ICommandResult PerformInitialize()
        {
            return CommandResults.Succeeded;
        }

        protected virtual ICommandResult PerformShutdown()
        {
            return CommandResults.Succeeded;
        }
    }
}
