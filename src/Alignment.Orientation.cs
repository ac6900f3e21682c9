/*
 * Finds the stage's rotation center, calibrates the camera's rotation and sets the wafer's zero
 * rotation (mZeroRz) from its flat or notch. The two calibration routines load the cross template
 * image and build matching parameters from it. They move and focus the stage, then match the mark
 * before and after a 180-degree rotation and turn the paired results into stage coordinates or a
 * rotation calibration. The orientation routines read per-diameter settings for the active
 * metrology unit and switch the camera to a dedicated exposure with focus scoring off. They image
 * the edge feature, update mZeroRz, and put back the alignment exposure and focus scoring before
 * leaving once they have changed them. Matching and feature finding report through shared fields
 * (markNo, mPRCompoentCoordinateX/Y), so each caller copies them right after the call that sets
 * them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using Cimetrix.CimControlFramework.Common.Commands;
using Cimetrix.CimControlFramework.Configuration;
using Cimetrix.CimControlFramework.Data;
using Cimetrix.CimControlFramework.Notifications;
using Cimetrix.Library;
using TALTALOR.Common.Base;
using TALTALOR.Common.Equipment;
using TALTALOR.Common.BaseComponents;
using TALTALOR.Common.Logging;
using TALTALOR.PeripheralProxy.CCDProxy;
using TALTALOR.PeripheralProxy.CCDIlluminationProxy;
using TALTALOR.PeripheralProxy.FSProxy;
using TALTALOR.Metrology.AF;
using PR = PatternRecognitionLibrary.PatternRecognitionComponent;
using PatternRecognitionLibrary;
using TALTALOR.Common.CoordinateTransfer;
using TALTALOR.RecipeManager.RecipeRepository;

using System.Diagnostics;
namespace TALTALOR.Logical.AL
{
    public partial class Alignment : BaseComponent
    {
        /// <summary>
        /// Matches the center mark at the current rotation and again after a 180-degree turn. A
        /// point on the rotation axis does not move, so the midpoint of the two pixel positions is
        /// where the axis appears in the image. For example, with the axis at pixel (500,400), a
        /// mark seen at (520,390) is seen at (480,410) after the turn, and the midpoint is
        /// (500,400) again. A failed move, focus or match, or a mark count other than one, ends in
        /// an exception rather than a failed result.
        /// </summary>
        public ICommandResult FindWSRotationCenter()
        {
            Log.WriteIfEnabled(LogCategory.Method, Name, "FindWSRotationCenter --->>>");

            // Starts as success so the machine series that issue no moves below still go on to
            // autofocus and matching.
            ICommandResult cmdResult = CommandResults.Succeeded;
            double markPixPosX = 0;
            double markPixPosY = 0;
            //主要採用PR 3.0S版本的二值化算法找中心而不是原來的Viper中心算法
            //1.專門找中心的十字架圖形

            string templatePath = System.IO.Path.Combine(System.Environment.CurrentDirectory, "Images", "Templates", "WSCenterMark.png");

            // The template is read from Images/Templates under the working directory. This happens
            // before the try block, so a missing file raises the bitmap's own exception, not the
            // wrapped "Find WS rotation center failed." message.
            Bitmap bmp = new Bitmap(templatePath);

            // Height and width are read before Dispose below, since the bitmap can't be used
            // afterwards.
            int height = bmp.Height;
            int width = bmp.Width;
            byte[] bData = null;
            MathLib.GetImgByteData(bmp, out bData);

            bmp.Dispose();

            TemplateMark markInfo = new TemplateMark();
            // The same markInfo serves both matches, so the template and its parameters are
            // identical at 0 and 180 degrees.
            BuildAlgoParams(bData, height, width, ref markInfo);

            //定義先把ws的compoment移動到水平中心,理論上用optimalFocusPlane,適當Z軸動作;以及是否有必要動Rz軸
            try
            {
                // If the active unit is not marked as existing in the components configuration,
                // both stay 0, and the AL101e Y move below then targets Y = 0.
                double vCCDCenterY = 0;
                double vCCDCenterX = 0;

                if (Global.MetroUnitUseNow == MetroUnitType.MetroProbeUnitA)
                {
                    if (Global.ComponentsConfig.MetroUnitA.Exist)
                    {
                        vCCDCenterY = Global.ComponentsConfig.MetroUnitA.CCD.CCDCenterY;
                        vCCDCenterX = Global.ComponentsConfig.MetroUnitA.CCD.CCDCenterX;
                    }
                }
                else if (Global.MetroUnitUseNow == MetroUnitType.MetroProbeUnitB)
                {
                    if (Global.ComponentsConfig.MetroUnitB.Exist)
                    {
                        vCCDCenterY = Global.ComponentsConfig.MetroUnitB.CCD.CCDCenterY;
                        vCCDCenterX = Global.ComponentsConfig.MetroUnitB.CCD.CCDCenterX;
                    }
                }

                // Only AL101e positions the stage before imaging: Rz to 0, then Y to the
                // configured camera center Y. Euro300 and AL201 image wherever the stage already
                // stands.
                if (mComponentsInfo.MachineSeries == MachineSeries.Euro300)
                {
                }
                else if (mComponentsInfo.MachineSeries == MachineSeries.AL201)
                {
                }
                else if (mComponentsInfo.MachineSeries == MachineSeries.AL101e)
                {
                    cmdResult = mWaferStage.AxisMovePosition(Axis.Rz, 0).WaitForCompletion();
                    if (cmdResult.Succeeded) cmdResult = mWaferStage.AxisMovePosition(Axis.Y, vCCDCenterY).WaitForCompletion();
                }

                //Step 1: 以圖像中心為參考點,獲取圖像並且matching
                if (cmdResult.Succeeded) cmdResult = mAutoFocus.CoarseAutoFocusWithCurrentFocusPlane().WaitForCompletion();
                // On success, GetImgDataAndMatching sets markNo to the number of marks found and
                // leaves the match position in mPRCompoentCoordinateX/Y. Exactly one match is
                // accepted.
                if (cmdResult.Succeeded) cmdResult = GetImgDataAndMatching(markInfo, 0, ref markNo);
                if (cmdResult.Succeeded && markNo == 1)
                {
                    // The turn is relative, so the second image is taken 180 degrees from wherever
                    // Rz stood at the first match.
                    cmdResult = mWaferStage.AxisMoveRelative(Axis.Rz, 180).WaitForCompletion();
                }
                else
                {
                    Log.WriteIfEnabled(LogCategory.Error, Name, "FindWSRotationCenter Error,mark No:{0} ---<<<", markNo);
                    throw new Exception(string.Format("Find WS rotation center failed,mark no:{0}.", markNo));
                }

                //Get the fisrt center point
                markPixPosX = mPRCompoentCoordinateX;
                // Copied now because the second matching call overwrites the same shared
                // coordinate fields.
                markPixPosY = mPRCompoentCoordinateY;

                double markPixPosX1 = 0;
                double markPixPosY1 = 0;

                //Step 2: 旋轉晶圓180度,做相同算法處理
                if (cmdResult.Succeeded)
                {
                    // Passes 180 as the angle argument, in step with the relative turn just made.
                    cmdResult = GetImgDataAndMatching(markInfo, 180, ref markNo);
                }

                if (cmdResult.Succeeded && markNo == 1)
                {
                    markPixPosX1 = mPRCompoentCoordinateX;
                    markPixPosY1 = mPRCompoentCoordinateY;
                }
                else
                {
                    Log.WriteIfEnabled(LogCategory.Error, Name, "FindWSRotationCenter Error,mark No:{0} ---<<<", markNo);
                    throw new Exception("Find WS rotation center failed.");
                }

                //Step 3: 求目前晶圓座標系下ws rotation mass center coordinate 
                mWaferStage.AxisFeedBackPosition(Axis.X).WaitForCompletion();
                // The feedback calls refresh mXActualPosition and mYActualPosition before they are
                // read below; their command results are not checked.
                mWaferStage.AxisFeedBackPosition(Axis.Y).WaitForCompletion();
                // Current stage position. The midpoint's millimetre offset from the image center
                // is subtracted from it to give the stage position of the axis.
                double vCoordinateX = (double)mWaferStage.mXActualPosition.Value;
                double vCoordinateY = (double)mWaferStage.mYActualPosition.Value;
                //EC300的Y方向是和其他機型相反的
                double vDistCoordinateX = 0;
                double vDistCoordinateY = 0;
                if (mComponentsInfo.MachineSeries == MachineSeries.Euro300)
                {
                    // The midpoint pixel is converted to a millimetre offset from the image center
                    // using the half image sizes, pixel size and magnification. Euro300 uses the
                    // FD conversion and applies the offset to both stage X and Y.
                    MathLib.CCDPixToMMFD((markPixPosX1 + markPixPosX) / 2, (markPixPosY1 + markPixPosY) / 2, mImgHalfWidth, mImgHalfHeight, mPixelSize, mMagnification, out vDistCoordinateX, out vDistCoordinateY);
                    mCCDCenterY.Value = vCoordinateY - vDistCoordinateY;
                    mCCDCenterX.Value = vCoordinateX - vDistCoordinateX;
                }
                else if (mComponentsInfo.MachineSeries == MachineSeries.AL201)
                {
                    // AL201 stores only the negated X offset, not stage X minus the offset, so the
                    // X center here is relative to the image center. Y is still relative to the
                    // stage.
                    MathLib.CCDPixToMM((markPixPosX1 + markPixPosX) / 2, (markPixPosY1 + markPixPosY) / 2, mImgHalfWidth, mImgHalfHeight, mPixelSize, mMagnification, out vDistCoordinateX, out vDistCoordinateY);
                    mCCDCenterY.Value = vCoordinateY - vDistCoordinateY;
                    mCCDCenterX.Value = -vDistCoordinateX;
                }
                else if (mComponentsInfo.MachineSeries == MachineSeries.AL101e)
                {
                    // AL101e follows the same computation as AL201.
                    MathLib.CCDPixToMM((markPixPosX1 + markPixPosX) / 2, (markPixPosY1 + markPixPosY) / 2, mImgHalfWidth, mImgHalfHeight, mPixelSize, mMagnification, out vDistCoordinateX, out vDistCoordinateY);
                    mCCDCenterY.Value = vCoordinateY - vDistCoordinateY;
                    mCCDCenterX.Value = -vDistCoordinateX;
                }

                // Publishes both center values together with the mOperateCompleted event through
                // the data client service.
                Cimetrix.Library.ServiceLocator<IDataClientService, DataClientService>.Service.TriggerEvent(mOperateCompleted, new DataVariable[] { mCCDCenterX, mCCDCenterY });
            }
            catch (Exception e)
            {
                // The stack trace and exception are logged, then replaced by a fixed message, so
                // callers never see the inner cause.
                Log.WriteIfEnabled(LogCategory.Error, Name, e.StackTrace ?? "");
                Log.WriteExceptionCatch(Name, e);
                throw new Exception("Find WS rotation center failed.");
            }

            Log.WriteIfEnabled(LogCategory.Method, Name, "FindWSRotationCenter ---<<");
            return cmdResult;
        }

        /// <summary>
        /// 標定CCD Y相對WS Y方向的旋轉,需要事先找出WS中心旋轉對應的CCDCenterY.Value和CCDCenterX.Value
        /// </summary>
        /// <returns></returns>
        public ICommandResult CalibrateCCDRotation(TemplateMark markInfo)
        {
            // Runs one match of the caller's template at the stage's current position and succeeds
            // only with exactly one mark found. No stage move and no angle calculation happen in
            // this method.
            Log.WriteIfEnabled(LogCategory.Method, Name, "CalibrateCCDRotation --->>>");
            // Cleared first, so a count left over from an earlier match cannot satisfy the check
            // below.
            markNo = 0;

            //Step 1: 以當前WS的Stage為參考  檢查mark0和Stage的水平位置 
            ICommandResult cmdResult;

            double vRotation=0;

            // Non-Euro300 machines pass the current wafer Rz from GetWaferCoordNow as the matching
            // angle; Euro300 passes 0.
            if (mComponentsInfo.MachineSeries != MachineSeries.Euro300)
            {
                double vCordX = 0, vCordY = 0, vCordR = 0, vRz = 0;
                GetWaferCoordNow(ref vCordX, ref vCordY, ref vRz, ref vCordR);
                vRotation = vRz;
            }
            cmdResult = GetImgDataAndMatching(markInfo, vRotation, ref markNo);


            // Either a failed command or a mark count other than one throws, so the method returns
            // only a successful result.
            if (cmdResult.Failed || markNo != 1)
            {
                Log.WriteIfEnabled(LogCategory.Error, Name, "CalibrateCCDRotation Failed,Mark No:{0} ---<<<", markNo);
                throw new Exception(string.Format("Calibrate CCD rotation failed,mark no:{0}.", markNo));
            }

            Log.WriteIfEnabled(LogCategory.Method, Name, "CalibrateCCDRotation ---<<<");
            return cmdResult;
        }

        /// <summary>
        /// Calibrates the camera's Y direction against stage Y. It matches the mark, steps stage Y
        /// so the mark sits near one image edge, and records the mark's X pixel and the stage Y
        /// there. It then steps back toward the other edge, matches with angle 180, and records a
        /// second X pixel and stage Y. CalibrationRotationAngleY takes the two X pixels and two
        /// stage Ys.
        /// </summary>
        public ICommandResult AutoCalibrateCCDRotation()
        {
            Log.WriteIfEnabled(LogCategory.Method, Name, "AutoCalibrateCCDRotation --->>>");

            ICommandResult cmdResult;

            double vCoordinateX = 0;
            double vCoordinateY = 0;
            double vCoordinateYCalib = 0;
            double vCoordinateYCalib180 = 0;

            double vCoordinateX180 = 0;
            double vCoordinateY180 = 0;

            double motionDelta = 0;

            int height = 0, width = 0;


            TemplateMark markInfo = new TemplateMark();

            try
            {
                //Synthesis the template
                Bitmap bmp = new Bitmap(System.IO.Path.Combine(System.Environment.CurrentDirectory, "Images", "Templates", "WSCenterMark.png"));
                byte[] bData = null;
                MathLib.GetImgByteData(bmp, out bData);
                // BuildAlgoParams needs the pixel bytes and size, so it runs before the bitmap is
                // disposed.
                BuildAlgoParams(bData, bmp.Height, bmp.Width, ref markInfo);
                height = bmp.Height;
                width = bmp.Width;
                bmp.Dispose();

                // Set after BuildAlgoParams so it overrides whatever range was built from the
                // template.
                markInfo.AlgoParameter.AlignRangeX = 0; //限定PR的圖像搜索X方向的范圍為單個像素

                //Step 0:Move to CCDCenterY的位置
                double vCCDCenterY = mCCDInfo.CCDCenterY;
                cmdResult = mWaferStage.AxisMovePosition(Axis.Rz, 0).WaitForCompletion();
                if (cmdResult.Succeeded) cmdResult = mWaferStage.AxisMovePosition(Axis.Y, vCCDCenterY).WaitForCompletion();
                if (cmdResult.Succeeded) cmdResult = mAutoFocus.CoarseAutoFocusWithCurrentFocusPlane().WaitForCompletion();

                //Step 1: 以圖像中心為參考點,獲取圖像並且matching  找到mark0
                if (cmdResult.Succeeded) cmdResult = GetImgDataAndMatching(markInfo, 0, ref markNo);
                if (cmdResult.Succeeded && markNo == 1)
                {
                    vCoordinateX = mPRCompoentCoordinateX;
                    vCoordinateY = mPRCompoentCoordinateY;

                    //換算實際的求得的Mark中心位置和圖像
                    MathLib.PixToDistmm(mImgHalfHeight * 2 - vCoordinateY - height / 2 - 10, mPixelSize, mMagnification, out motionDelta);

                    cmdResult = mWaferStage.AxisMoveRelative(Axis.Y, -motionDelta).WaitForCompletion();

                }
                else
                {
                    Log.WriteIfEnabled(LogCategory.Error, Name, "AutoCalibrateCCDRotation Error,mark No:{0} ---<<<", markNo);
                    throw new Exception(string.Format("Auto calibrate ccd rotation failed,mark no:{0}.", markNo));
                }

                //Step 2: 以圖像中心為參考點 找mark1
                if (cmdResult.Succeeded) cmdResult = GetImgDataAndMatching(markInfo, 0, ref markNo);
                if (cmdResult.Succeeded && markNo == 1)
                {
                    // The stage Y paired with this match's X pixel is the first sample of the
                    // calibration.
                    vCoordinateYCalib = (double)mWaferStage.mYActualPosition.Value;
                    vCoordinateX = mPRCompoentCoordinateX;
                    vCoordinateY = mPRCompoentCoordinateY;

                    // The distance in pixels from the template's upper edge (mark Y − height/2) to
                    // 10 px from the first row. For example, a mark at y = 900 with a 100 px
                    // template gives 900 − 50 − 10 = 840 px.
                    MathLib.PixToDistmm(vCoordinateY - height / 2 - 10, mPixelSize, mMagnification, out motionDelta);

                }
                else
                {
                    Log.WriteIfEnabled(LogCategory.Error, Name, "AutoCalibrateCCDRotation Error,mark No:{0} ---<<<", markNo);
                    throw new Exception("Auto calibrate ccd rotation failed.");
                }

                // Runs only after the successful match above, because every other path has already
                // thrown.
                cmdResult = mWaferStage.AxisMoveRelative(Axis.Y, motionDelta).WaitForCompletion();

                //Step 3: 旋轉晶圓180度,做相同算法處理
                if (cmdResult.Succeeded)
                {
                    cmdResult = GetImgDataAndMatching(markInfo, 180, ref markNo);
                }

                if (cmdResult.Succeeded && markNo == 1)
                {
                    // The stage Y paired with the second X pixel. The two samples differ in Y by
                    // the step just made.
                    vCoordinateYCalib180 = (double)mWaferStage.mYActualPosition.Value;

                    vCoordinateX180 = mPRCompoentCoordinateX;
                    vCoordinateY180 = mPRCompoentCoordinateY;
                }
                else
                {
                    Log.WriteIfEnabled(LogCategory.Error, Name, "AutoCalibrateCCDRotation Error,mark No:{0} ---<<<", markNo);
                    throw new Exception("Auto calibrate ccd rotation failed.");
                }

                //Step 5: 標定
                mPRComponent.CalibrationRotationAngleY(vCoordinateX, vCoordinateX180, vCoordinateYCalib, vCoordinateYCalib180, 0);

            }
            catch (Exception e)
            {
                // Any failure, including a missing template file, is logged and rethrown under a
                // fixed message.
                Log.WriteExceptionCatch(Name, e);

                throw new Exception("Auto calibrate ccd rotation failed.");
            }

            Log.WriteIfEnabled(LogCategory.Method, Name, "AutoCalibrateCCDRotation ---<<<");
            return cmdResult;
        }

        /// <summary>
        /// 找flat兩端角點,修正ZeroRz
        /// </summary>
        public ICommandResult FlatOrientation(int waferDiamter)
        {
            // Measures the angle of the wafer flat by finding both flat corners and subtracts it
            // from mZeroRz. The corner positions and Z height come from configuration for the
            // wafer diameter, with built-in defaults when a key is missing. Diameters without flat
            // settings return a failed result, not an exception.
            Log.WriteIfEnabled(LogCategory.Method, Name, "FlatOrientation --->>>");
            ICommandResult cmdResult;

            double offsetLimit = 0;
            try
            {
                string vConfigName = "";
                // Any unit other than A uses the CCD2 keys. The default limit of 0.05 is compared
                // against an angle in degrees below.
                if (Global.MetroUnitUseNow == MetroUnitType.MetroProbeUnitA)
                {
                    vConfigName = "ECS.CCD.Orientation.";
                    offsetLimit = Cimetrix.Library.ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>("ECS.CCD.FlatAngleOffsetLimit", 0.05);
                }
                else
                {
                    vConfigName = "ECS.CCD2.Orientation.";
                    offsetLimit = Cimetrix.Library.ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>("ECS.CCD2.FlatAngleOffsetLimit", 0.05);
                }

                // Focus scoring is turned off and the exposure changed for flat finding. The normal
                // exit, the catch path and the early returns in the diameter switch restore them.
                mCCD.SetFocusScoreMode(false);
                mCCD.SetExposureTime(mFindFlatExposureTime);

                double xFlat1 = 0, yFlat1 = 0, xFlat2 = 0, yFlat2 = 0, zCor = 0;


                // The 300, 75 and default cases put back focus scoring and the alignment exposure
                // before returning, because they leave before the shared restore at the end.
                switch (waferDiamter)
                {
                    case 300:
                        mCCD.SetFocusScoreMode(true);
                        mCCD.SetExposureTime(mAlignmentExposureTime);
                        return CommandResults.Failed(string.Format("Do not have diameter{0}'s flat parameter", waferDiamter));
                    case 200:
                        vConfigName += "8inch.";
                        xFlat1 = Cimetrix.Library.ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>(vConfigName + "FlatCornerCartesianXLeft", -29.3273);
                        yFlat1 = Cimetrix.Library.ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>(vConfigName + "FlatCornerCartesianYLeft", -68.9140);
                        xFlat2 = Cimetrix.Library.ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>(vConfigName + "FlatCornerCartesianXRight", 29.2788);
                        yFlat2 = Cimetrix.Library.ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>(vConfigName + "FlatCornerCartesianYRight", -68.9183);
                        zCor = Cimetrix.Library.ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>(vConfigName + "FindCenterOfWaferCordZ", 1);
                        break;
                    case 150:
                        // 125 mm and 100 mm wafers default to the corners of their 40 mm and 30 mm
                        // flats on the wafer edge.
                        vConfigName += "6inch.";
                        xFlat1 = Cimetrix.Library.ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>(vConfigName + "FlatCornerCartesianXLeft", -29.3273);
                        yFlat1 = Cimetrix.Library.ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>(vConfigName + "FlatCornerCartesianYLeft", -68.9140);
                        xFlat2 = Cimetrix.Library.ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>(vConfigName + "FlatCornerCartesianXRight", 29.2788);
                        yFlat2 = Cimetrix.Library.ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>(vConfigName + "FlatCornerCartesianYRight", -68.9183);
                        zCor = Cimetrix.Library.ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>(vConfigName + "FindCenterOfWaferCordZ", 1);
                        break;
                    case 125:
                        vConfigName += "5inch.";
                        xFlat1 = Cimetrix.Library.ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>(vConfigName + "FlatCornerCartesianXLeft", -20.0);
                        yFlat1 = Cimetrix.Library.ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>(vConfigName + "FlatCornerCartesianYLeft", -59.2136);
                        xFlat2 = Cimetrix.Library.ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>(vConfigName + "FlatCornerCartesianXRight", 20.0);
                        yFlat2 = Cimetrix.Library.ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>(vConfigName + "FlatCornerCartesianYRight", -59.2136);
                        zCor = Cimetrix.Library.ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>(vConfigName + "FindCenterOfWaferCordZ", 1);
                        break;
                    case 100:
                        vConfigName += "4inch.";
                        xFlat1 = Cimetrix.Library.ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>(vConfigName + "FlatCornerCartesianXLeft", -15.0);
                        yFlat1 = Cimetrix.Library.ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>(vConfigName + "FlatCornerCartesianYLeft", -47.6970);
                        xFlat2 = Cimetrix.Library.ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>(vConfigName + "FlatCornerCartesianXRight", 15.0);
                        yFlat2 = Cimetrix.Library.ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>(vConfigName + "FlatCornerCartesianYRight", -47.6970);
                        zCor = Cimetrix.Library.ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>(vConfigName + "FindCenterOfWaferCordZ", 1);
                        break;
                    case 75:
                        mCCD.SetFocusScoreMode(true);
                        mCCD.SetExposureTime(mAlignmentExposureTime);
                        return CommandResults.Failed(string.Format("Do not have diameter{0}'s flat parameter", waferDiamter));
                    default:
                        mCCD.SetFocusScoreMode(true);
                        mCCD.SetExposureTime(mAlignmentExposureTime);
                        return CommandResults.Failed(string.Format("Do not have diameter{0}'s flat parameter", waferDiamter));
                }
                Branch it = Cimetrix.Library.ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetBranch("ECS.WS");

                double coordinateXLeft = 0, coordinateYLeft = 0, coordinateXRight = 0, coordinateYRight = 0;

                // Each step runs only if the previous one succeeded. The stage moves to the
                // configured left corner at height zCor, and the corner found there fills
                // coordinateXLeft/YLeft.
                cmdResult = Move2PointAbs(xFlat1, yFlat1, zCor);
                if (cmdResult.Succeeded) cmdResult = GetImgAndFindFlat(ref coordinateXLeft, ref coordinateYLeft);

                if (cmdResult.Succeeded) cmdResult = Move2PointAbs(xFlat2, yFlat2, zCor);
                if (cmdResult.Succeeded) cmdResult = GetImgAndFindFlat(ref coordinateXRight, ref coordinateYRight);


                if (cmdResult.Succeeded)
                {
                    double vAngle;
                    // The slope of the line from the left to the right corner, in degrees. For
                    // example, left (−29.33, −68.91) and right (29.28, −68.88) give atan2(0.03,
                    // 58.61) ≈ 0.029°.
                    vAngle = Math.Atan2(coordinateYRight - coordinateYLeft, coordinateXRight - coordinateXLeft) / Math.PI * 180;

                    Log.WriteIfEnabled(LogCategory.Debug, Name, "First ZeroRz:{0}, vAngle:{1},vFlatCornerCartesianXRightReal:{2},vFlatCornerCartesianYRightReal:{3},vFlatCornerCartesianXLeftReal:{4},vFlatCornerCartesianYLeftReal:{5}", mZeroRz, vAngle, coordinateXRight, coordinateYRight, coordinateXLeft, coordinateYLeft);
                    // An angle beyond the limit is discarded. For example, a 0.09 mm rise over
                    // 58.61 mm gives about 0.088°, which exceeds 0.05 and becomes 0, leaving
                    // mZeroRz unchanged.
                    if (Math.Abs(vAngle) > offsetLimit)
                    {
                        vAngle = 0;
                    }

                    // A positive measured slope lowers mZeroRz by the same number of degrees.
                    mZeroRz -= vAngle;
                    Log.WriteIfEnabled(LogCategory.Debug, Name, "First ZeroRz:{0}, vAngle:{1},vFlatCornerCartesianXRightReal:{2},vFlatCornerCartesianYRightReal:{3},vFlatCornerCartesianXLeftReal:{4},vFlatCornerCartesianYLeftReal:{5}", mZeroRz, vAngle, coordinateXRight, coordinateYRight, coordinateXLeft, coordinateYLeft);

                }
                else
                {
                    // On a failed move or corner search, mZeroRz is left as it was, and the failed
                    // result is returned after the camera settings are put back.
                    Log.WriteIfEnabled(LogCategory.Error, Name, "FlatOrientation ---<<<");
                }
            }
            catch (Exception e)
            {
                // The camera settings are put back before rethrowing, so a failure does not leave
                // the flat-finding exposure active.
                mCCD.SetFocusScoreMode(true);
                mCCD.SetExposureTime(mAlignmentExposureTime);
                Log.WriteExceptionCatch(Name, e);
                throw new Exception("Flat Orientation failed.");
            }

            mCCD.SetFocusScoreMode(true);
            mCCD.SetExposureTime(mAlignmentExposureTime);
            Log.WriteIfEnabled(LogCategory.Method, Name, "FlatOrientation ---<<<");  
            return cmdResult;
        }
        
        /// <summary>
        /// 獲取當前情形下的flat仔圖像
        /// </summary>
        public ICommandResult GetImgAndFindFlatCorner(ref double WSCordX, ref double WSCordY)
        {
            // Takes one live image, asks the pattern-recognition component for the flat peak and
            // converts the found pixel into wafer Cartesian coordinates in the ref arguments. If
            // image capture or the search fails, the ref arguments keep their incoming values.
            Log.WriteIfEnabled(LogCategory.Method, Name, "FlatOrientation --->>>");

            // The Rz feedback is read first so the saved image can be labelled with the rotation;
            // this command result is replaced by the capture result below.
            ICommandResult cmdResult = mWaferStage.AxisFeedBackPosition(Axis.Rz).WaitForCompletion();
            double vRzActualPos = (double)mWaferStage.mRzActualPosition.Value;

            byte[] imgData = new byte[0];
            int imgWidth = 0;
            int imgHeight = 0;
            // A failed capture returns at once, before the search, so no image is saved.
            cmdResult = TryGetRealTimeImg(ref imgData, ref imgWidth, ref imgHeight);

            if (cmdResult.Failed)
            {
                Log.WriteIfEnabled(LogCategory.Error, Name, cmdResult.ErrorCode);
                return cmdResult;
            }

            // The search uses the configured flat threshold and blur size. On success it leaves
            // the peak in mPRCompoentCoordinateX/Y; the debug line after it prints those fields
            // either way.
            cmdResult = mPRComponent.FindFlatPeakCoordX(imgData, imgWidth, imgHeight, mFindFlatThreshold, mFindFlatBlurSize, 1).WaitForCompletion();
            Log.WriteIfEnabled(LogCategory.Debug, Name, "ImgData Length:{0}, CoordinateX:{1}, CoordinateY:{2}",
                imgData.Length, mPRCompoentCoordinateX, mPRCompoentCoordinateY);

            if (cmdResult.Succeeded)
            {
                double coordinateX = mPRCompoentCoordinateX;
                double coordinateY = mPRCompoentCoordinateY;

                double relativeAngle = 0;
                // Only the Cartesian outputs are passed back; relativeAngle is computed and then
                // dropped.
                CalcMarkCartesianCord(coordinateX, coordinateY, ref WSCordX, ref WSCordY, ref relativeAngle);

            }

            // The image is saved after any failed search, or after every search when
            // mSavePreAlignmentImg is set. It is labelled with Rz measured from the current
            // mZeroRz.
            if (cmdResult.Failed || mSavePreAlignmentImg)
                SaveImg(vRzActualPos - mZeroRz, imgData, imgWidth, imgHeight, "FindFlatCorner", cmdResult.Succeeded, true, "Test");

            Log.WriteIfEnabled(LogCategory.Method, Name, "FlatOrientation ---<<<");

            return cmdResult;
        }

        /// <summary>
        /// Reads the notch settings for the active unit and wafer diameter. If notch finding is
        /// disabled, it returns success without touching the camera, the stage or mZeroRz.
        /// Otherwise it moves to the configured notch position in one Move2Point, finds the notch
        /// and replaces mZeroRz with the zero Rz it reports. Diameters outside the six listed fail
        /// before any configuration is read.
        /// </summary>
        public ICommandResult NotchOrientation(int waferDiamter)
        {
            Log.WriteIfEnabled(LogCategory.Method, Name, "NotchOrientation --->>>");
            ICommandResult cmdResult;

            try
            {
                string vConfigName = "";
                if (Global.MetroUnitUseNow == MetroUnitType.MetroProbeUnitA)
                {
                    vConfigName = "ECS.CCD";
                }
                else
                {
                    vConfigName = "ECS.CCD2";
                }
                string sizeConfigName = "";
                switch (waferDiamter)
                {
                    case 300:
                        sizeConfigName = "12inch";
                        break;
                    case 200:
                        sizeConfigName = "8inch";
                        break;
                    case 150:
                        sizeConfigName = "6inch";
                        break;
                    case 125:
                        sizeConfigName = "5inch";
                        break;
                    case 100:
                        sizeConfigName = "4inch";
                        break;
                    case 75:
                        sizeConfigName = "3inch";
                        break;
                    default:
                        return CommandResults.Failed(string.Format("Do not have diameter{0}'s Notch parameter", waferDiamter));
                }

                // Stored in fields, so each call overwrites the previous diameter's values. With
                // missing keys, FindNotchEnable defaults to false and notch finding is skipped.
                mFindNotchEnable = Cimetrix.Library.ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<bool>(vConfigName + ".Orientation." + sizeConfigName + ".FindNotchEnable", false);
                mFindNotchType = Cimetrix.Library.ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<int>(vConfigName + ".Orientation." + sizeConfigName + ".FindNotchFunctionType", 0);
                mFindNotchWaferCordX = Cimetrix.Library.ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>(vConfigName + ".Orientation." + sizeConfigName + ".FindNotchCordX", 0);
                mFindNotchWaferCordY = Cimetrix.Library.ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>(vConfigName + ".Orientation." + sizeConfigName + ".FindNotchCordY", 0);
                mFindNotchWaferCordRz = Cimetrix.Library.ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>(vConfigName + ".Orientation." + sizeConfigName + ".FindNotchCordRz", 0);
                mFindNotchWaferCordZ = Cimetrix.Library.ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>(vConfigName + ".Orientation." + sizeConfigName + ".FindNotchCordZ", 0);

                double notchZeroRz = 0;

                if (!mFindNotchEnable)
                {
                    Log.WriteIfEnabled(LogCategory.Information, Name, "NotchOrientation disabled.---<<<");
                    return CommandResults.Succeeded;
                }

                mCCD.SetFocusScoreMode(false);
                mCCD.SetExposureTime(mFindNotchExposureTime);

                List<MotionParam> mtPars = new List<MotionParam>();

                // Only Euro300 moves X; other series keep their current X and position the notch
                // with Y, Rz and Z.
                if (mComponentsInfo.MachineSeries == MachineSeries.Euro300)
                {
                    mtPars.Add(new MotionParam() { Ax = Axis.X, Pos = mFindNotchWaferCordX });
                }
                mtPars.Add(new MotionParam() { Ax = Axis.Y, Pos = mFindNotchWaferCordY });
                // The field is passed by reference, so the adjusted Rz becomes the move target and
                // is also kept in mFindNotchWaferCordRz.
                MathLib.StdRz0ToN360(ref mFindNotchWaferCordRz);
                mtPars.Add(new MotionParam() { Ax = Axis.Rz, Pos = mFindNotchWaferCordRz });
                mtPars.Add(new MotionParam() { Ax = Axis.Z, Pos = mFindNotchWaferCordZ });

                cmdResult = mWaferStage.Move2Point(mtPars).WaitForCompletion();

                // A failed move is only logged here; it skips the notch search, and the failed
                // result is returned after the camera settings are put back.
                if (cmdResult.Failed)
                {
                    Log.WriteIfEnabled(LogCategory.Error, Name, cmdResult.ErrorCode);
                }

                if (cmdResult.Succeeded) cmdResult = GetImgAndFindNotchPosition(mFindNotchType, ref notchZeroRz);

                if (cmdResult.Succeeded)
                {
                    Log.WriteIfEnabled(LogCategory.Information, Name, string.Format("FindNotch info: Refresh ZeroRz:{0}", notchZeroRz));
                    // Unlike FlatOrientation, which subtracts a measured angle, this replaces
                    // mZeroRz outright with the reported value.
                    mZeroRz = notchZeroRz;
                }
            }
            catch (Exception e)
            {
                Log.WriteExceptionCatch(Name, e);
                // The camera settings are put back before the exception is rethrown under a fixed
                // message.
                mCCD.SetFocusScoreMode(true);
                mCCD.SetExposureTime(mAlignmentExposureTime);
                throw new Exception("Notch Orientation failed.");
            }

            mCCD.SetFocusScoreMode(true);
            mCCD.SetExposureTime(mAlignmentExposureTime);
            Log.WriteIfEnabled(LogCategory.Method, Name, "NotchOrientation ---<<<");
            return cmdResult;
        }
    }
}
