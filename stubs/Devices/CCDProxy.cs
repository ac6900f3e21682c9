// Stand-in for the camera (CCD) and its driver.
// The device is not rebuilt: it serves the frames it was given (image files, or frames added in code)
// as 8-bit grey bytes, row by row, one per grab, in turn, cycling; settings are only kept.
using System.Collections.Generic;
using System.Drawing;
using Cimetrix.CimControlFramework.Common.Commands;
using TALTALOR.Common.Base;
using TALTALOR.Common.Equipment;

namespace TALTALOR.PeripheralProxy.CCDProxy
{
    public class CCDProxy
    {
        private readonly object mLock = new object();
        private readonly List<(byte[] data, int width, int height)> mFrames = new List<(byte[] data, int width, int height)>();
        private int mNextFrame;

        public int mGrabCount;
        public double mExposureTime;
        public bool mFocusScoreMode;
        public double mImageRotationAngle;

        /// <summary>Loads each image file as a grey frame.</summary>
        public CCDProxy(params string[] imageFiles)
        {
            foreach (string file in imageFiles)
            {
                using (Bitmap bmp = new Bitmap(file))
                {
                    byte[] data;
                    MathLib.GetImgByteData(bmp, out data);
                    AddFrame(data, bmp.Width, bmp.Height);
                }
            }
        }

        /// <summary>Adds a grey frame (width x height bytes, row by row).</summary>
        public void AddFrame(byte[] data, int width, int height)
        {
            lock (mLock)
            {
                mFrames.Add((data, width, height));
            }
        }

        #region Grab
        /// <summary>The next frame (a copy); null with width = height = 0 when there is none.</summary>
        public byte[] GetRealTimeImgDataByte(ImageUsage usage, out int width, out int height)
        {
            lock (mLock)
            {
                mGrabCount++;
                if (mFrames.Count == 0)
                {
                    width = 0;
                    height = 0;
                    return null;
                }
                var frame = mFrames[mNextFrame];
                mNextFrame = (mNextFrame + 1) % mFrames.Count;
                width = frame.width;
                height = frame.height;
                return (byte[])frame.data.Clone();
            }
        }

        /// <summary>Answers the kept image rotation angle.</summary>
        public ICommandResult GetMarkBestScore(int markNo, ImageUsage usage, out double angle, bool b)
        {
            angle = mImageRotationAngle;
            return CommandResults.Succeeded;
        }
        #endregion

        #region Settings
        public int SetExposureTime(double exposureTime)
        {
            mExposureTime = exposureTime;
            return 0;
        }

        public double GetExposureTime()
        {
            return mExposureTime;
        }

        public int SetCameraTriggerMode()
        {
            return 0;
        }

        public int CameraLink()
        {
            return 0;
        }

        public void SetFocusScoreMode(bool on)
        {
            mFocusScoreMode = on;
        }

        public void SetImageRotationAngle(double angle)
        {
            mImageRotationAngle = angle;
        }
        #endregion
    }
}
