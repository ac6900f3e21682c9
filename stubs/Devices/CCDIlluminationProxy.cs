// Stand-in for the camera illumination controller (brightness per channel).
// The device is not rebuilt: brightness values 0..255 are kept per channel.
using System.Collections.Generic;
using Cimetrix.CimControlFramework.Common.Commands;

namespace TALTALOR.PeripheralProxy.CCDIlluminationProxy
{
    public class CCDIlluminationProxy
    {
        private readonly Dictionary<int, int> mBrightness = new Dictionary<int, int>();

        /// <summary>Brightness of the channel last read by GetBrightness.</summary>
        public int mCurrBrightnessVIS;

        public IWaitableCommand SetBrightness(int channel, int value)
        {
            if (value < 0 || value > 255)
                return new WaitableCommand(CommandResults.Failed("Brightness {0} of channel {1} is out of 0..255", value, channel));
            lock (mBrightness)
            {
                mBrightness[channel] = value;
            }
            return new WaitableCommand(CommandResults.Succeeded);
        }

        public IWaitableCommand GetBrightness(int channel)
        {
            lock (mBrightness)
            {
                int value;
                mBrightness.TryGetValue(channel, out value);
                mCurrBrightnessVIS = value;
            }
            return new WaitableCommand(CommandResults.Succeeded);
        }
    }
}
