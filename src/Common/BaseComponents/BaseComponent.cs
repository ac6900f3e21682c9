/*
 * Common base for equipment components. It keeps a module state that subclasses change through
 * SetModuleState, which also logs the change under the component's name, and it creates the
 * OperateCompleted data event in its CreateVariables override.
 */
using Cimetrix.CimControlFramework.Data;
using Cimetrix.CimControlFramework.Equipment.Components;
using TALTALOR.Common.Logging;
using TALTALOR.Common.State;

namespace TALTALOR.Common.BaseComponents
{
    /// <summary>The base of the product's equipment components.</summary>
    public abstract class BaseComponent : EquipmentComponent
    {
        #region members
        /// <summary>Fired when an operation finishes, with the variables it produced.</summary>
        protected DataEvent mOperateCompleted;
        #endregion

        protected BaseComponent(string name) : base(name)
        {
        }

        #region ModuleState
        public CustomModuleState ModuleState { get; private set; }

        protected void SetModuleState(CustomModuleState state)
        {
            ModuleState = state;
            Log.WriteIfEnabled(LogCategory.INFO, Name, "Module state: {0}", state);
        }
        #endregion

        #region CreateVariables
        protected override void CreateVariables()
        {
            // mOperateCompleted stays null until CreateVariables runs.
            mOperateCompleted = new DataEvent(Name, "OperateCompleted");
        }
        #endregion
    }
}
