/*
 * Finds the wafer centre and the SE light-spot centre for the alignment component, and stores the
 * calibration values it derives. FindCenterOfWafer reads settings for the active unit and wafer
 * size, switches the CCD to a search exposure and full brightness, moves the stage, then calls
 * FindCoW. FindCoW images the wafer edge at three Rz angles, fits a circle through the three
 * points, stores the offset in mCOWX/mCOWY and can amend mZeroRz. FindSECenter dims the
 * illumination, grabs a frame, has the pattern-recognition component locate the spot and writes
 * the result to configuration. Each stage, CCD, illumination or autofocus call is awaited with
 * WaitForCompletion before the next step, and a failed step generally ends the sequence and goes
 * back to the caller.
 */
using Cimetrix.CimControlFramework.Common.Commands;
using Cimetrix.CimControlFramework.Configuration;
using Cimetrix.CimControlFramework.Data;
using Cimetrix.Library;
using TALTALOR.Common.BaseComponents;
using TALTALOR.Common.Equipment;
using TALTALOR.Common.Logging;
using TALTALOR.Metrology.AF;
using TALTALOR.PeripheralProxy.CCDIlluminationProxy;
using TALTALOR.PeripheralProxy.CCDProxy;
using TALTALOR.Common.Base;
using PatternRecognitionLibrary;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using static System.Threading.Thread;

namespace TALTALOR.Logical.AL
{
    public partial class Alignment : BaseComponent
    {
        /// <summary>
        /// Places the given coordinates under the CCD with MovetoCCDCenterPolar, then runs a coarse
        /// autofocus on the current focus plane. The focus step runs only if the move succeeded.
        /// The first failed result is logged and returned unchanged, so the caller sees that step's
        /// error code.
        /// </summary>
        public ICommandResult CenterMarkAndAutoFocus(double cordx, double cordy)
        {
            Log.WriteIfEnabled(LogCategory.Method, Name, string.Format("CenterMarkAndAutoFocus：cordx({0}),cordy({1}) --->>>", cordx, cordy));
            ICommandResult results = MovetoCCDCenterPolar(cordx, cordy, false);

            if (results.Failed)
            {
                Log.WriteIfEnabled(LogCategory.Abnormal, Name, results.ErrorCode);
                return results;
            }

            results = this.mAutoFocus.CoarseAutoFocusWithCurrentFocusPlane().WaitForCompletion();
            if (results.Failed)
            {
                Log.WriteIfEnabled(LogCategory.Abnormal, Name, results.ErrorCode);
                return results;
            }

            Log.WriteIfEnabled(LogCategory.Method, Name, "CenterMarkAndAutoFocus ---<<<");
            return results;
        }



        /// <summary>
        /// Reads the wafer-centre search settings, sets up the camera and light, moves to the
        /// search pose and runs FindCoW. waferDiameter is in millimetres and picks the
        /// configuration group. For example, 200 on unit A gives the key prefix
        /// "ECS.CCD.Orientation.8inch.".
        /// </summary>
        public ICommandResult FindCenterOfWafer(int waferDiameter)
        {
            ICommandResult results = null;
            string cordX = "FindCenterOfWaferCordX";
            string cordY = "FindCenterOfWaferCordY";
            string cordZ = "FindCenterOfWaferCordZ";
            string cordRzFirst = "FindCenterOfWaferCordRzFirst";
            string cordRzSecond = "FindCenterOfWaferCordRzSecond";
            string cordRzThird = "FindCenterOfWaferCordRzThird";
            string XRangeLimit = "FindCOWCordXOverRangeLimit";
            string YRangeLimit = "FindCOWCordYOverRangeLimit";
            string enableZeroRzModification = "FindCOWZeroRzModificationEnable";
            string Enable = "FindCOWEnable";
            string XDefault = "FindCOWDefaultX";
            string YDefault = "FindCOWDefaultY";
            // The key prefix starts from the active metrology unit and the wafer size is appended
            // to it. Every parameter read below uses this prefix.
            string machineModelName = "";  //机台CCD型号名称
            int findCOWBrightness = 0;  //寻找wafer中心时CCD专用亮度

            #region 获取参数
            // Unit A reads its keys and brightness from the "ECS.CCD" group. Every other unit
            // reads from the "ECS.CCD2" group.
            if (Global.MetroUnitUseNow == MetroUnitType.MetroProbeUnitA)
            {
                machineModelName = "ECS.CCD.Orientation.";
                findCOWBrightness = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<int>("ECS.CCD.Brightness", 100);
            }
            else
            {
                machineModelName = "ECS.CCD2.Orientation.";
                findCOWBrightness = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<int>("ECS.CCD2.Brightness", 100);
            }

            switch (waferDiameter)
            {
                case 75:
                    machineModelName += "3inch.";
                    break;
                case 100:
                    machineModelName += "4inch.";
                    break;
                case 150:
                    machineModelName += "6inch.";
                    break;
                case 200:
                    machineModelName += "8inch.";
                    break;
                case 300:
                    machineModelName += "12inch.";
                    break;
                // For a diameter not listed here, the error is only logged and the method carries
                // on. The lookups below then use the unit prefix with no size segment, and the
                // default values passed to GetParameterValue apply wherever no such key is found.
                default:
                    Log.WriteIfEnabled(LogCategory.Error, Name, string.Format("Do not have diameter {0} type parameter !", waferDiameter));
                    break;
            }

            mFindCenterOfWaferCordX = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>(machineModelName + cordX, 0);
            // The key named for Y is stored in the R-axis target, and the move below drives the R
            // axis to this value.
            mFindCenterOfWaferCordR = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>(machineModelName + cordY, -150);
            mFindCenterOfWaferCordZ = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>(machineModelName + cordZ, 1);
            mFindCenterOfWaferCordRzFirst = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>(machineModelName + cordRzFirst, 0);
            mFindCenterOfWaferCordRzSecond = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>(machineModelName + cordRzSecond, -90);
            mFindCenterOfWaferCordRzThird = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>(machineModelName + cordRzThird, -270);
            mFindCOWCordXOverRangeLimit = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>(machineModelName + XRangeLimit, 0.5);
            mFindCOWCordYOverRangeLimit = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>(machineModelName + YRangeLimit, 0.5);
            mFindCOWZeroRzModificationEnable = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<bool>(machineModelName + enableZeroRzModification, true);
            mFindCOWEnable = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<bool>(machineModelName + Enable, true);
            mFindCOWDefaultX = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>(machineModelName + XDefault, 0);
            mFindCOWDefaultY = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>(machineModelName + YDefault, 0);

            // The wafer centre is reset to the configured defaults before the enable check. A
            // disabled search therefore still leaves mCOWX/mCOWY at these defaults and does not
            // keep a centre from an earlier run.
            mCOWX = mFindCOWDefaultX;
            mCOWY = mFindCOWDefaultY;
            #endregion

            if (!mFindCOWEnable)
            {
                Log.WriteIfEnabled(LogCategory.Method, Name, "FindCOWEnable is false, do not execute.");
                return CommandResults.Succeeded;
            }


            // The search uses its own exposure time. On each failure return below and at the
            // normal end, the alignment exposure time is written back so later imaging is not left
            // at the search setting.
            mCCD.SetExposureTime(mFindCOWExposureTime);
            double exposureTime = mCCD.GetExposureTime();
            Log.WriteIfEnabled(LogCategory.Method, Name, $"Get exposure time after setting exporsure time: {exposureTime}");
            // Channel 1 is driven to 255 for the edge search. It is set back to the unit's
            // configured brightness after the search succeeds.
            results = mIllumination.SetBrightness(1, 255).WaitForCompletion();
            if (results.Failed)
            {
                Log.WriteIfEnabled(LogCategory.Abnormal, Name, results.ErrorCode);
                return results;
            }

            List<MotionParam> poss = new List<MotionParam>(2);

            // JCPro machines also position the X axis. Other series move only R and Z before the
            // edge search, and X stays where it is.
            if (mComponentsInfo.MachineSeries == MachineSeries.JCPro)
            {
                poss.Add(new MotionParam { Ax = Axis.X, Pos = mFindCenterOfWaferCordX });
                poss.Add(new MotionParam { Ax = Axis.R, Pos = mFindCenterOfWaferCordR });
                poss.Add(new MotionParam { Ax = Axis.Z, Pos = mFindCenterOfWaferCordZ });
                results = mWaferStage.Move2Point(poss).WaitForCompletion();
                if (results.Failed)
                {
                    Log.WriteIfEnabled(LogCategory.Abnormal, Name, results.ErrorCode);
                    mCCD.SetExposureTime(mAlignmentExposureTime);
                    return results;
                }

                results = FindCoW();
                if (results.Failed)
                {
                    Log.WriteIfEnabled(LogCategory.Abnormal, Name, results.ErrorCode);
                    mCCD.SetExposureTime(mAlignmentExposureTime);
                    return results;
                }
            }
            else
            {
                poss.Add(new MotionParam { Ax = Axis.R, Pos = mFindCenterOfWaferCordR });
                poss.Add(new MotionParam { Ax = Axis.Z, Pos = mFindCenterOfWaferCordZ });
                results = mWaferStage.Move2Point(poss).WaitForCompletion();
                if (results.Failed)
                {
                    Log.WriteIfEnabled(LogCategory.Abnormal, Name, results.ErrorCode);
                    mCCD.SetExposureTime(mAlignmentExposureTime);
                    return results;
                }

                results = FindCoW();
                if (results.Failed)
                {
                    Log.WriteIfEnabled(LogCategory.Abnormal, Name, results.ErrorCode);
                    mCCD.SetExposureTime(mAlignmentExposureTime);
                    return results;
                }
            }
            // The exposure time is read back only so it can be logged. The value is not checked.
            exposureTime = mCCD.GetExposureTime();
            Log.WriteIfEnabled(LogCategory.Method, Name, $"The values after FindCOW - exposure time: {exposureTime}, Brightness is 255");
            mCCD.SetExposureTime(mAlignmentExposureTime);
            // Brightness goes back to the configured per-unit value read at the start, which has
            // the same fallback of 100 as SetDefaultBrightness.
            results = mIllumination.SetBrightness(1, findCOWBrightness).WaitForCompletion();
            if (results.Failed)
            {
                Log.WriteIfEnabled(LogCategory.Abnormal, Name, results.ErrorCode);
                return results;
            }
            exposureTime = mCCD.GetExposureTime();
            Log.WriteIfEnabled(LogCategory.Method, Name, $"The values in the end of FindCenterOfWafer - exposure time: {exposureTime}, Brightness {findCOWBrightness}");
            return results;
        }

        /// <summary>
        /// Restores the configured CCD brightness for the active metrology unit.
        /// </summary>
        public ICommandResult SetDefaultBrightness()
        {
            ICommandResult results = CommandResults.Succeeded;
            int findCOWBrightness = 0;  //寻找wafer中心时CCD专用亮度

            #region 获取参数
            // Uses the same unit choice and keys as FindCenterOfWafer, so after a search both
            // methods leave channel 1 at the same brightness.
            if (Global.MetroUnitUseNow == MetroUnitType.MetroProbeUnitA)
            {
                findCOWBrightness = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<int>("ECS.CCD.Brightness", 100);
            }
            else
            {
                findCOWBrightness = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<int>("ECS.CCD2.Brightness", 100);
            }
            #endregion

            results = mIllumination.SetBrightness(1, findCOWBrightness).WaitForCompletion();
            if (results.Failed)
            {
                Log.WriteIfEnabled(LogCategory.Abnormal, Name, results.ErrorCode);
                return results;
            }
            return results;
        }

        /// <summary>
        /// Applies mAlignmentExposureTime, the same value FindCenterOfWafer writes back when it
        /// finishes or fails.
        /// </summary>
        public void SetDefaultExposureTime()
        {
            mCCD.SetExposureTime(mAlignmentExposureTime);
        }

        /// <summary>
        /// Measures a reference height for a standard chuck. The stage focuses at the configured
        /// SE_Sys_25nm point, then again at X/Y 0 with Z -5000, and the focus-sensor and Z readings
        /// of the two places are combined. The result is saved as "ECS.WS.SrStandardChuck" and
        /// returned.
        /// </summary>
        private double CalculateSRStandardChuck()
        {

            double thicknessRef = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>("ECS.WS.ThicknessRef", 5);
            double stressFocusPlane = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>("ECS.FocusSensor.StressFocusPlane", 0.06);
            double SE_Sys_25nm_x = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>("ECS.Metrology.MetrologyPoint.SE_Sys_25nm.X", 0);
            double SE_Sys_25nm_y = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>("ECS.Metrology.MetrologyPoint.SE_Sys_25nm.Y", 0);
            double SE_Sys_25nm_rz = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>("ECS.Metrology.MetrologyPoint.SE_Sys_25nm.Rz", 0);
            double SE_Sys_25nm_z = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>("ECS.Metrology.MetrologyPoint.SE_Sys_25nm.Z", 0);

            List<MotionParam> poss = new List<MotionParam>();
            // As in FindCenterOfWafer, only JCPro includes an X target. The configured Y value is
            // sent to the R axis.
            if (mComponentsInfo.MachineSeries == MachineSeries.JCPro)
            {
                poss.Add(new MotionParam() { Ax = Axis.X, Pos = SE_Sys_25nm_x });
                poss.Add(new MotionParam() { Ax = Axis.R, Pos = SE_Sys_25nm_y });
                poss.Add(new MotionParam() { Ax = Axis.Rz, Pos = SE_Sys_25nm_rz });
                poss.Add(new MotionParam() { Ax = Axis.Z, Pos = SE_Sys_25nm_z });
            }
            else
            {
                poss.Add(new MotionParam() { Ax = Axis.R, Pos = SE_Sys_25nm_y });
                poss.Add(new MotionParam() { Ax = Axis.Rz, Pos = SE_Sys_25nm_rz });
                poss.Add(new MotionParam() { Ax = Axis.Z, Pos = SE_Sys_25nm_z });
            }
            ICommandResult results = mWaferStage.Move2Point(poss).WaitForCompletion();
            Log.WriteIfEnabled(LogCategory.Method, Name, "#### Moved (SR_CalculateSRStandardChuck) ####");

            // Both focus passes use the configured stress focus plane and the same second
            // argument, so the two readings are taken under the same focus conditions.
            if (results.Succeeded)
            {
                results = mAutoFocus.CoarseAutoFocusVariables(stressFocusPlane, 3).WaitForCompletion();
                Log.WriteIfEnabled(LogCategory.Method, Name, "#### Focus (SR_CalculateSRStandardChuck) ####");
            }

            // These readings are taken even if the move or focus step failed. In that case the
            // stage position and sensor value at that moment are used.
            double z_actual = mWaferStage.mZActualPosition.Value;
            double fs_get = mAutoFocus.mFocusSensor.mCurrentUnitMeasureResult;
            if (results.Succeeded)
            {
                // The move to the reference point and its focus run only while results is still a
                // success.
                results = Move2PointAbs(0, 0, -5000);
                Log.WriteIfEnabled(LogCategory.Method, Name, "#### Moved (00_CalculateSRStandardChuck) ####");
            }

            if (results.Succeeded)
            {
                mAutoFocus.CoarseAutoFocusVariables(stressFocusPlane, 3).WaitForCompletion();
                Log.WriteIfEnabled(LogCategory.Method, Name, "#### Focus (00_CalculateSRStandardChuck) ####");
            }

            double z_ref = mWaferStage.mZActualPosition.Value;
            Log.WriteIfEnabled(LogCategory.Message, Name, $"z_ref = {z_ref}");
            double fs_ref = mAutoFocus.mFocusSensor.mCurrentUnitMeasureResult;
            Log.WriteIfEnabled(LogCategory.Message, Name, $"fs_ref = {fs_ref}");

            // Worked example: fs_ref 0.10, fs_get 0.05, z_ref 2.0, z_actual 1.5 and thicknessRef 5
            // give 0.05 + 0.5 + 5 = 5.55.
            double sr_standard_chuck = fs_ref - fs_get + z_ref - z_actual + thicknessRef;
            Log.WriteIfEnabled(LogCategory.Message, Name, $"sr_standard_chuck = {sr_standard_chuck} = {fs_ref} - {fs_get} + {z_ref} - {z_actual} + {thicknessRef}");
            string[] names = { "ECS.WS.SrStandardChuck" };
            string[] values = { sr_standard_chuck.ToString() };
            // The value is stored as text in the current culture's number format, and it is
            // written whether or not the moves and focus succeeded.
            ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.SetParameterValues(names, values);

            return sr_standard_chuck;
        }

        #region FindWafer


        /// <summary>
        /// Takes one edge point at each of the three configured Rz angles, with each angle first
        /// normalised by StdRz0ToN360. MathLib.CalcCircleCenter then fits the circle through the
        /// three points to give the wafer-centre offset in mm. If any edge capture fails, the
        /// method returns that result and mCOWX/mCOWY keep their earlier values.
        /// </summary>
        public ICommandResult FindCoW()
        {
            Log.WriteIfEnabled(LogCategory.Method, Name, "FindCoW --->>>");
            ICommandResult results;
            double x1 = 0, y1 = 0, x2 = 0, y2 = 0, x3 = 0, y3 = 0;    //mm

            double Rz = mFindCenterOfWaferCordRzFirst;
            MathLib.StdRz0ToN360(ref Rz);
            results = GetImgAndFindEdge(Rz, ref x1, ref y1);
            if (results.Failed)
                return results;

            Rz = mFindCenterOfWaferCordRzSecond;
            MathLib.StdRz0ToN360(ref Rz);
            results = GetImgAndFindEdge(Rz, ref x2, ref y2);
            if (results.Failed)
                return results;

            Rz = mFindCenterOfWaferCordRzThird;
            MathLib.StdRz0ToN360(ref Rz);
            results = GetImgAndFindEdge(Rz, ref x3, ref y3);
            if (results.Failed)
                return results;

            double dCOWX = 0, dCOWY = 0;
            MathLib.CalcCircleCenter(x1, y1, x2, y2, x3, y3, ref dCOWX, ref dCOWY);

            // Each axis is checked against its own limit, and only that axis is zeroed. For
            // example, with a limit of 0.5, a COWX of 0.7 becomes 0 while a COWY of 0.2 is kept.
            if (System.Math.Abs(dCOWX) > mFindCOWCordXOverRangeLimit)
            {
                Log.WriteIfEnabled(LogCategory.Error, Name, $"Find COW over range, COWX = {dCOWX},Limit = {mFindCOWCordXOverRangeLimit}, change to default 0.");
                dCOWX = 0;
            }

            if (System.Math.Abs(dCOWY) > mFindCOWCordYOverRangeLimit)
            {
                Log.WriteIfEnabled(LogCategory.Error, Name, $"Find COW over range, COWY = {dCOWY},Limit = {mFindCOWCordYOverRangeLimit}, change to default 0.");
                dCOWY = 0;
            }
            mCOWX = dCOWX;
            mCOWY = dCOWY;
            Log.WriteIfEnabled(LogCategory.Method, Name, $"FindCoW:X={mCOWX},Y={mCOWY} ---<<<");

            // The amendment applies only when enabled and the machine series is JCSystem, so
            // within this block the += branch is the one taken.
            if (mFindCOWZeroRzModificationEnable && (mComponentsInfo.MachineSeries == MachineSeries.JCSystem))
            {
                // Converts the centre offset into an angle in degrees, with 150 as the constant in
                // the divisor. For example, mCOWX 0.3 and mCOWY 0 give atan(0.002), about 0.1146
                // degrees.
                double dRzAmend = System.Math.Atan(mCOWX / (150 - mCOWY)) * 180 / Math.PI;

                if (mComponentsInfo.MachineSeries == MachineSeries.JCPro)
                    mZeroRz -= dRzAmend;
                else
                    mZeroRz += dRzAmend;
                Log.WriteIfEnabled(LogCategory.Method, Name, $"FindCoW:ZeorRzAmendment={dRzAmend},ZeroRz={mZeroRz} ---<<<");
            }
            else
                Log.WriteIfEnabled(LogCategory.Method, Name, "FindCoW:ZeorRzAmendment doesn't enable ---<<<");

            return CommandResults.Succeeded;
        }

        /// <summary>
        /// Steps x or y by mSearchStep to the next point of a square spiral. Leg lengths go 1, 1,
        /// 2, 2, 3, 3 and so on, and each pair is an X leg followed by a Y leg. Odd lengths move in
        /// the + direction and even lengths in the - direction. Calls 1 to 6 give X+, Y+, X-, X-,
        /// Y-, Y-. A searchTimes of zero or less counts as the first step, X+. The result is
        /// written into the caller's x and y.
        /// </summary>
        public void CalcSearchPos(int searchTimes, ref double x, ref double y)
        {
            bool isXLeg = false;
            int searchRange = 1;
            while (true)
            {
                // searchTimes is consumed leg by leg. The loop stops in the leg where the count
                // reaches zero or below, and searchRange is then that leg's length.
                searchTimes -= searchRange;
                if (searchTimes <= 0)
                {
                    isXLeg = true;
                    break;
                }

                searchTimes -= searchRange;
                if (searchTimes <= 0)
                {
                    isXLeg = false;
                    break;
                }

                ++searchRange;
            }

            int offsetType = 0; // 偏移类型
            // The parity of the leg length sets the sign of the step, and the leg type sets the
            // axis. Offset types 1 and 2 are X+ and X-, and 3 and 4 are Y+ and Y-.
            int modulusResult = searchRange % 2;
            if (isXLeg)
            {
                if (modulusResult == 0)
                    offsetType = 2;
                else
                    offsetType = 1;
            }
            else
            {
                if (modulusResult == 0)
                    offsetType = 4;
                else
                    offsetType = 3;
            }

            switch (offsetType)
            {
                case 1:
                    x = x + mSearchStep;
                    break;
                case 2:
                    x = x - mSearchStep;
                    break;
                case 3:
                    y = y + mSearchStep;
                    break;
                case 4:
                    y = y - mSearchStep;
                    break;
            }
        }


        /// <summary>
        /// 当前焦面进行过一次粗调后，求SE光斑中心
        /// </summary>
        ///1. WaitPosAchieved for Mover1(R) and Mover3(Z) to ViewSpot
        ///2. Set brightness of Up CCD
        ///3. Get Real Time image and transfer to Bitmap
        ///4. Call PR func to get X and Y of SE Center
        ///5. Record X and Y to Config file
        public ICommandResult FindSECenter(bool moveToViewSpot, bool autoFocus)
        {
            // The move to the view spot and the fine autofocus are optional. When skipped, the
            // spot is found from the current stage position and focus.
            Log.WriteIfEnabled(LogCategory.Method, Name, "FindSECenter --->>>");
            ICommandResult results;
            if (moveToViewSpot)
            {
                // R, Rz and Z are moved together to the stored view-spot positions. X is not
                // included.
                List<MotionParam> motions = new List<MotionParam>(3);
                motions.Add(new MotionParam { Ax = Axis.R, Pos = this.mPositionRViewSpot });
                motions.Add(new MotionParam { Ax = Axis.Rz, Pos = this.mPositionRzViewSpot });
                motions.Add(new MotionParam { Ax = Axis.Z, Pos = this.mPositionZViewSpot });

                results = mWaferStage.Move2Point(motions).WaitForCompletion();
                if (results.Failed)
                {
                    Log.WriteIfEnabled(LogCategory.Abnormal, Name, "FindSECenter Failed.---<<<");
                    return CommandResults.Failed(results.ErrorCode);
                }
            }

            if (autoFocus)
            {
                // Fine autofocus uses the focus plane held by the autofocus component.
                results = mAutoFocus.FineAutoFocus(mAutoFocus.mFocusPlane).WaitForCompletion();
                if (results.Failed)
                {
                    Log.WriteIfEnabled(LogCategory.Abnormal, Name, "FindSECenters Failed.---<<<");
                    return CommandResults.Failed(results.ErrorCode);
                }
            }

            int origBrightness = 0; //当前亮度
            #region SetBrightness to 0,lest the image is too bright
            // The current VIS brightness is read back through mCurrBrightnessVIS so it can be
            // restored once the spot is found.
            results = mIllumination.GetBrightness(1).WaitForCompletion();
            if (results.Failed)
            {
                Log.WriteIfEnabled(LogCategory.Abnormal, Name, "FindSECenters Failed.---<<<");
                return CommandResults.Failed(results.ErrorCode);
            }
            origBrightness = mIllumination.mCurrBrightnessVIS;
            results = mIllumination.SetBrightness(1, 0).WaitForCompletion();
            if (results.Failed)
            {
                Log.WriteIfEnabled(LogCategory.Abnormal, Name, "FindSECenters Failed.---<<<");
                return CommandResults.Failed(results.ErrorCode);
            }

            //关闭FS快门
            results = mWaferStage.WriteOutput(0, 6, false).WaitForCompletion();
            if (results.Failed)
            {
                Log.WriteIfEnabled(LogCategory.Abnormal, Name, "Close FS shutter failed.---<<<");
                return CommandResults.Failed(results.ErrorCode);
            }
            #endregion       
            try
            {
                #region GetRealTimeImg
                //拍摄
                mCCD.SetCameraTriggerMode();
                Byte[] ImgData = new Byte[0];
                int Width = 0, Height = 0;
                // TryGetRealTimeImg fills the byte buffer and the frame size. A failed capture is
                // turned into an exception so the catch block below handles it.
                results = TryGetRealTimeImg(ref ImgData, ref Width, ref Height);


                Bitmap bmp=new Bitmap("SELightSpot.png");
                bmp.Dispose();

                if (results.Failed)
                    throw new Exception("Calibrate SE center failed.");
                #endregion
                #region PatternRecognition

                //图像识别SE光斑中心
                results = mPRComponent.FindSECenter(ImgData, Width, Height, mFindSESpotThreshHold, mFindSESpotBlurSize).WaitForCompletion();

                if (results.Failed)
                    throw new Exception("Calibrate SE Center Failed.");
                mSECenterX.Value = (double)mPRComponent.mSECenterX.Value;
                mSECenterY.Value = (double)mPRComponent.mSECenterY.Value;

                //触发事件
                ServiceLocator<IDataClientService, DataClientService>.Service.TriggerEvent(mOperateCompleted, mSECenterX, mSECenterY);


                string labelName_x;
                string labelName_y;

                // The spot position is saved under the active unit's group, "ECS.CCD" for unit A
                // and "ECS.CCD2" for the others.
                if (Global.MetroUnitUseNow == MetroUnitType.MetroProbeUnitA)
                {
                    labelName_x = "ECS.CCD.LightSpotX";
                    labelName_y = "ECS.CCD.LightSpotY";
                }
                else
                {
                    labelName_x = "ECS.CCD2.LightSpotX";
                    labelName_y = "ECS.CCD2.LightSpotY";
                }
                string[] names = { labelName_x, labelName_y };
                // Stored rounded to four decimals. For example, 123.456789 is saved as "123.4568".
                string[] values = {Math.Round(mSECenterX.Value,4).ToString(), Math.Round(mSECenterY.Value, 4).ToString() };

                ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.SetParameterValues(names, values);
                #endregion
            }
            catch (Exception ex)
            {
                // Any failure inside the block is logged with its details and rethrown as a new
                // general exception, so callers get an exception here rather than a failed result.
                Log.WriteExceptionCatch(Name, ex);
                throw new Exception("Calibrate SE spot center failed.");
            }
            #region ResetBrightness
            //恢复原亮度
            {

                // The returned result comes from restoring the original brightness. If that
                // restore fails, the failure is logged and that failed result is what the caller
                // receives, even though the spot was found and saved.
                results = mIllumination.SetBrightness(1, origBrightness).WaitForCompletion();
                if (results.Failed)
                    Log.WriteIfEnabled(LogCategory.Abnormal, Name, "SetBrightness failed.");
            }
            #endregion
            Log.WriteIfEnabled(LogCategory.Method, Name, "FindSECenter ---<<<");
            return results;
        }

        #endregion
    }

}
