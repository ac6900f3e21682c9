// Stand-in for the focus sensor (height sensor read by the auto-focus unit).
// The device is not rebuilt: the reading is the stage Z distance to the focus plane last focused to,
// set by the AutoFocus stand-in (0 after a focus).
namespace TALTALOR.PeripheralProxy.FSProxy
{
    public class FSProxy
    {
        /// <summary>The sensor's height reading.</summary>
        public double mCurrentUnitMeasureResult;
    }
}
