// Stand-in for the auto-focus unit (moves the stage Z until the focus sensor reads the focus plane).
// The device is not rebuilt: every focus call moves stage Z straight to the focus plane through the stage.
using Cimetrix.Library;
using Cimetrix.CimControlFramework.Common.Commands;
using Cimetrix.CimControlFramework.Configuration;
using TALTALOR.Common.Equipment;
using TALTALOR.Logical.WS;
using TALTALOR.PeripheralProxy.FSProxy;

namespace TALTALOR.Metrology.AF
{
    public class AutoFocus
    {
        public BaseWaferStage mWaferStage;
        public FSProxy mFocusSensor;
        /// <summary>Stage Z (mm) at which the wafer is in focus.</summary>
        public double mFocusPlane;

        public AutoFocus(BaseWaferStage stage, FSProxy focusSensor)
        {
            mWaferStage = stage;
            mFocusSensor = focusSensor;
            mFocusPlane = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service
                .GetParameterValue<double>("ECS.AF.FocusPlane", 0.0);
        }

        #region Focus
        public IWaitableCommand CoarseAutoFocusWithCurrentFocusPlane()
        {
            return FocusTo(mFocusPlane);
        }

        public IWaitableCommand CoarseAutoFocusAutomaticJudgment(string s = "")
        {
            return FocusTo(mFocusPlane);
        }

        public IWaitableCommand CoarseAutoFocusVariables(double plane, int times)
        {
            return FocusTo(plane);
        }

        public IWaitableCommand FineAutoFocus(double plane)
        {
            return FocusTo(plane);
        }

        private IWaitableCommand FocusTo(double plane)
        {
            ICommandResult result = mWaferStage.AxisMovePosition(Axis.Z, plane).WaitForCompletion();
            if (result.Succeeded)
                mFocusSensor.mCurrentUnitMeasureResult = 0;
            return new WaitableCommand(result);
        }
        #endregion
    }
}
