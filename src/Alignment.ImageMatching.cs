/*
 * Camera-based alignment steps for the wafer stage. They grab a live CCD image with retries, then
 * either match a template mark or find an edge point through the pattern-recognition component.
 * The found pixel position is converted to stage coordinates, and the stage is moved so that point
 * lands at the view center. Each recognition result is read right after the call from shared
 * fields (mPRCompoentCoordinateX/Y, mPRCompoentAlignmentScore, mPRCompoentMarkNo), so a matching
 * or edge step must run before JudgeMoveAndSaveMessage or any conversion that reads them. Motion
 * and focus calls block on WaitForCompletion, and a failed step logs its error code and returns
 * early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cimetrix.CimControlFramework.Common.Commands;
using TALTALOR.Common.BaseComponents;
using TALTALOR.Metrology.AF;
using TALTALOR.Common.Equipment;
using TALTALOR.PeripheralProxy.CCDProxy;
using System.Diagnostics;
using PatternRecognitionLibrary;
using TALTALOR.RecipeManager.RecipeRepository;
using TALTALOR.Common.Base;
using TALTALOR.Common.Logging;
using TALTALOR.PeripheralProxy.CCDIlluminationProxy;
using TALTALOR.Common.CoordinateTransfer;
using System.Collections.ObjectModel;
using Cimetrix.CimControlFramework.Data;
using Cimetrix.CimControlFramework.Configuration;
using Cimetrix.Library;

namespace TALTALOR.Logical.AL
{
    public partial class Alignment : BaseComponent
    {
        #region 方法

        /// <summary>
        /// Converts the last matched pixel point and the SE pixel point to wafer coordinates, logs
        /// their offset, and then moves so the matched point is centered. With
        /// moveToDestPointWithoutJudge left true it always moves. When false, it skips the move if
        /// both coordinate offsets are inside the tolerance, and otherwise marks the field as over
        /// range and moves anyway.
        /// </summary>
        public ICommandResult JudgeMoveAndSaveMessage(bool saveTestResult = false, bool moveToDestPointWithoutJudge = true, bool moveToSE = true)
        {
            ICommandResult cResult = CommandResults.Succeeded;
            // Cleared on every call, because it is only ever set true on the judge path, so a
            // previous call's over-range result cannot leak into this one.
            mFieldAlignmentOverRange = false;
            // Read on each call so a configuration change takes effect without a restart; 10 is
            // used when the parameter is missing.
            mMaxAlignmentDifferenceValue = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>("ECS.Alignment.MaxAlignmentDifferenceValue", 10);

            // Pixel position left in the shared fields by the most recent recognition call; this
            // method does no matching itself.
            double mPointImgPixX = mPRCompoentCoordinateX;
            double mPointImgPixY = mPRCompoentCoordinateY;
            double mWafercordXBefore = 0;
            double mWafercordYBefore = 0;
            double mWafercordRBefore = 0;
            double mWafercordRzBefore = 0;

            // The ref order is X, Y, Rz, R, which differs from the order the log below prints them
            // (R before Rz).
            GetWaferCoordNow(ref mWafercordXBefore, ref mWafercordYBefore, ref mWafercordRzBefore, ref mWafercordRBefore);
            Log.WriteIfEnabled(LogCategory.TMP, "Alignment", "FieldAlignment BeforeMovePosition X = {0}mm, Y = {1}mm, R = {2}mm, Rz = {3}mm", Math.Round(mWafercordXBefore, 4), Math.Round(mWafercordYBefore, 4), Math.Round(mWafercordRBefore, 4), Math.Round(mWafercordRzBefore, 4));

            double mPointWscordX = 0;
            double mPointWscordY = 0;
            double mPointWscordRz = 0;

            CalcMarkCartesianCord(mPointImgPixX, mPointImgPixY, ref mPointWscordX, ref mPointWscordY, ref mPointWscordRz);

            Log.WriteIfEnabled(LogCategory.TMP, base.Name, "Positon Info(Pix):[SE(X = {0},Y = {1}), TestPad(X = {2}, Y = {3})], Deviation:[TestPad - SE:(DeltaX = {4}, DeltaY = {5})]", mSEPosPixX, mSEPosPixY, mPointImgPixX, mPointImgPixY, mPointImgPixX - mSEPosPixX, mPointImgPixY - mSEPosPixY);
            double mSECordX = 0;
            double mSECordY = 0;
            double mSECordRz = 0;
            // The SE pixel point goes through the same conversion so both points are in one frame
            // and their difference is meaningful.
            CalcMarkCartesianCord(mSEPosPixX, mSEPosPixY, ref mSECordX, ref mSECordY, ref mSECordRz);

            double pointDifferenceValueX = mPointImgPixX - mSEPosPixX;
            double pointDifferenceValueY = mPointImgPixY - mSEPosPixY;
            double cordDifferenceValueX = mPointWscordX - mSECordX;
            double cordDifferenceValueY = mPointWscordY - mSECordY;
            Log.WriteIfEnabled(LogCategory.TMP, base.Name, "Positon Info(mm):[SE(X = {0},Y = {1}), TestPad(X = {2}, Y = {3})]", mSECordX, mSECordY, mPointWscordX, mPointWscordY);

            // Appends exactly one entry to each of the six result lists, keeping them
            // index-aligned per call. Nothing here clears them, so they grow with every saved
            // call, and mFieldAlignmentSuccess is whatever an earlier step left.
            if (saveTestResult)
            {
                ///保存结果
                mPointScoreList.Add(mPRCompoentAlignmentScore);
                mPointPixDifferenceXList.Add(pointDifferenceValueX);
                mPointPixDifferenceYList.Add(pointDifferenceValueY);
                mPointCordDifferenceXList.Add(cordDifferenceValueX);
                mPointCordDifferenceYList.Add(cordDifferenceValueY);

                mFieldAlignmentSuccessList.Add(mFieldAlignmentSuccess);
            }

            // Math.Round with no digit count rounds to whole numbers, so any offset smaller than
            // 0.5 prints as 0 in this line.
            Log.WriteIfEnabled(LogCategory.TMP, "Alignment", "FieldAlignment PixDifference X = {0}mm, Y = {1}mm, CordDifference X = {2}mm, Y = {3}mm", Math.Round(pointDifferenceValueX), Math.Round(pointDifferenceValueY), Math.Round(cordDifferenceValueX), Math.Round(cordDifferenceValueY));
            if (!moveToDestPointWithoutJudge)
            {
                // The tolerance is the parameter divided by 1000. Example: default 10 gives 0.01;
                // offsets of 0.004 and -0.006 are both below it, so the method returns Succeeded
                // without moving. The comparison is strict, so an offset of exactly 0.01 still
                // triggers the move.
                if (Math.Abs(cordDifferenceValueX) < mMaxAlignmentDifferenceValue / 1000.0 && Math.Abs(cordDifferenceValueY) < mMaxAlignmentDifferenceValue / 1000.0)
                {
                    return cResult;
                }
                mFieldAlignmentOverRange = true;
            }

            // Reached either on the default no-judge path or after an out-of-range judgment. The
            // move is computed from the pixel point, not from the coordinate offset above.
            cResult = MovetoCCDCenterPolar(mPointImgPixX, mPointImgPixY, moveToSE);
            // On failure the method returns before reading the after-move position, so the second
            // pair of logs only appears for completed moves.
            if (cResult.Failed)
            {
                Log.WriteIfEnabled(LogCategory.Error, base.Name, cResult.ErrorCode);
                return cResult;
            }
            double mWafercordXAfter = 0;
            double mWafercordYAfter = 0;
            double mWafercordRAfter = 0;
            double mWafercordRzAfter = 0;
            GetWaferCoordNow(ref mWafercordXAfter, ref mWafercordYAfter, ref mWafercordRzAfter, ref mWafercordRAfter);
            Log.WriteIfEnabled(LogCategory.TMP, "Alignment", "FieldAlignment AfterMovePosition X = {0}mm, Y = {1}mm, R = {2}mm, Rz = {3}mm", Math.Round(mWafercordXAfter, 4), Math.Round(mWafercordYAfter, 4), Math.Round(mWafercordRAfter, 4), Math.Round(mWafercordRzAfter, 4));
            // Puts the pixel offset from the image center next to the actual stage travel, which
            // lets a reader check the pixel-to-stage scale from the log.
            Log.WriteIfEnabled(LogCategory.TMP, "Alignment", "FieldAlignment PixDifference X = {0}pix, Y = {1}pix, CordDifference X = {2}mm, Y = {3}mm", Math.Round(mPointImgPixX - mImgHalfWidth, 4), Math.Round(mPointImgPixY - mImgHalfHeight, 4), Math.Round(mWafercordXAfter - mWafercordXBefore, 4), Math.Round(mWafercordYAfter - mWafercordYBefore, 4));

            return cResult;
        }

        /// <summary>
        /// 移动后聚焦
        /// </summary>
        /// <param name="posX"></param>
        /// <param name="posY"></param>
        /// <param name="posRz"></param>
        /// <returns></returns>
        public ICommandResult MoveAndFocus(double posX, double posY, double posRz)
        {
            ICommandResult cResult;
            List<MotionParam> mcparams = new List<MotionParam>();
            // DREAM drives X, Y and Rz. Every other series drives only Y and Rz, so posX has no
            // effect there.
            if (mComponentsInfo.MachineSeries == MachineSeries.DREAM)
            {
                mcparams.Add(new MotionParam { Ax = Axis.X, Pos = posX });
                mcparams.Add(new MotionParam { Ax = Axis.Y, Pos = posY });
                mcparams.Add(new MotionParam { Ax = Axis.Rz, Pos = posRz });
            }
            else
            {
                mcparams.Add(new MotionParam { Ax = Axis.Y, Pos = posY });
                mcparams.Add(new MotionParam { Ax = Axis.Rz, Pos = posRz });
            }
            // The move must finish before focusing, since the coarse autofocus works at the new
            // position.
            cResult = mWaferStage.Move2Point(mcparams).WaitForCompletion();
            if (cResult.Failed)
            {
                Log.WriteIfEnabled(LogCategory.Error, base.Name, cResult.ErrorCode);
                return cResult;
            }

            // Uses the current focus plane, unlike MoveAndFocusWithRotation and the matching
            // retries, which use automatic judgment.
            cResult = mAutoFocus.CoarseAutoFocusWithCurrentFocusPlane().WaitForCompletion();
            if (cResult.Failed)
            {
                Log.WriteIfEnabled(LogCategory.Error, base.Name, cResult.ErrorCode);
                return cResult;
            }

            return cResult;
        }

        /// <summary>
        /// 获取Template图并进行对准
        /// </summary>
        /// <param name="markInfo"></param>
        /// <param name="rotation"></param>
        /// <param name="markNo"></param>
        /// <returns></returns>
        public ICommandResult GetImgDataAndMatching(TemplateMark markInfo, double rotation, ref int markNo, string processName = "")
        {
            // Runs up to three matching passes. Mark number 1 counts as found. A pass that
            // completes with another number triggers a coarse refocus and a retry. If that also
            // misses, Y is shifted relative by moveDistanceMm, focus is redone, and a third pass
            // runs. A command failure at any step stops further retries and is returned as is.
            ICommandResult cResult = CommandResults.Succeeded;
            // Passed straight to AxisMoveRelative; the log prints it times 1000, i.e. 70. The
            // stage is not moved back afterwards, so the caller is left at the shifted Y.
            double moveDistanceMm = 0.07;
            cResult = GetImgDataAndMatchingExec(markInfo, rotation, ref markNo, processName);
            if (markNo != 1 && cResult.Succeeded)
            {
                // 聚焦
                Log.WriteIfEnabled(LogCategory.Warning, base.Name, "Template match failed, try again.");
                // If the refocus fails, the retry is skipped and the failure is returned, while
                // markNo keeps the value from the previous pass.
                cResult = mAutoFocus.CoarseAutoFocusAutomaticJudgment().WaitForCompletion();
                if (cResult.Succeeded)
                    cResult = GetImgDataAndMatchingExec(markInfo, rotation, ref markNo, processName + "Retry");
                if (markNo != 1 && cResult.Succeeded)
                {
                    //Move Y, 重新聚焦
                    Log.WriteIfEnabled(LogCategory.Warning, base.Name, string.Format("Template match failed, move Y +{0}um and retry.", moveDistanceMm * 1000));
                    cResult = mWaferStage.AxisMoveRelative(Axis.Y, moveDistanceMm).WaitForCompletion();
                    if (cResult.Failed)
                    {
                        Log.WriteIfEnabled(LogCategory.Error, base.Name, cResult.ErrorCode);
                        return cResult;
                    }

                    cResult = mAutoFocus.CoarseAutoFocusAutomaticJudgment().WaitForCompletion();
                    if (cResult.Succeeded)
                        cResult = GetImgDataAndMatchingExec(markInfo, rotation, ref markNo, processName + "MoveYAndRetry");
                }
            }
            return cResult;
        }

        /// <summary>
        /// 创建模板特征
        /// </summary>
        /// <param name="patternImg">模板数据</param>
        /// <param name="highThreshold">高阀值</param>
        /// <param name="lowThreshold">低阀值</param>
        /// <param name="rotation">旋转角度</param>
        /// <param name="num_Feature">特征量</param>
        /// <param name="mode">算法类型</param>
        /// <param name="pyramid_level">金字塔层次</param>
        /// <param name="blurSize">中值滤波尺寸</param>
        /// <param name="template_pinhole_d">PatternIgnoray直径</param>
        /// <param name="template_pinhole_x">PatternIgnoreray中心X</param>
        /// <param name="template_pinhole_y">PatternIgnoreray中心Y</param>
        /// <returns></returns>
        public ICommandResult CreateTemplateFeature(byte[] patternImg, int imgWidth, int imgHeight, double highThreshold, double lowThreshold,
            double rotation, int num_Feature, int mode, int pyramid_level, int blurSize,
            double template_pinhole_d, double template_pinhole_x, double template_pinhole_y)
        {
            // Blocking pass-through to the recognition component. Unlike the feature build inside
            // GetImgDataAndMatchingExec, it forwards the caller's rotation instead of 0.
            return mPRComponent.CreateTemplateFeatureAndUpload(patternImg, imgWidth, imgHeight, highThreshold, lowThreshold,
            rotation, num_Feature, mode, pyramid_level, blurSize,
            template_pinhole_d, template_pinhole_x, template_pinhole_y).WaitForCompletion();
        }

        /// <summary>
        /// 执行对准指令流程
        /// </summary>
        /// <param name="pattern"></param>
        /// <param name="rotation"></param>
        /// <returns></returns>
        public ICommandResult GetImgDataAndMatchingExec(TemplateMark markInfo, double rotation, ref int markNo, string processName)
        {
            // One matching pass. It grabs a frame, clamps the search range, computes the crop
            // offsets, builds template features from configuration if the mark lacks them, and
            // matches. It then copies the mark number out of the shared field and saves images
            // when the result or the mark's save option calls for it. markInfo.AlgoParameter and
            // the feature lists are changed in place, so those changes persist for later passes on
            // the same TemplateMark.
            ICommandResult cResult;

            //初始化变量
            byte[] ImgData = new byte[] { };
            int ImgWidth = 0;
            int ImgHeight = 0;

            Stopwatch grabStopwatch = new Stopwatch();
            Stopwatch matchStopwatch = new Stopwatch();

            grabStopwatch.Start();
            cResult = TryGetRealTimeImg(ref ImgData, ref ImgWidth, ref ImgHeight);
            grabStopwatch.Stop();
            if (cResult.Failed)
            {
                Log.WriteIfEnabled(LogCategory.Error, base.Name, cResult.ErrorCode);
                return cResult;
            }

            //将模板以长方形切割成正方形
            int maxLen = markInfo.MarkWidth > markInfo.MarkHeight ? markInfo.MarkWidth : markInfo.MarkHeight;

            #region 搜索范围限制
            // 搜索范围至少为模板最大边长加误差窗口（不超过图像短边减40pix）
            if (markInfo.AlgoParameter.AlignRangeX >= 100)
            {
                // Ranges of 100 or more are raised to at least min(maxLen +
                // AlignmentRangeErrWindow, shorter image side - 40). Example: a 1280x1024 grab
                // caps the minimum at 984, so a 200-pixel mark's minimum never exceeds that. The
                // range is only raised here, never lowered.
                int minImgLen = ImgWidth > ImgHeight ? ImgHeight : ImgWidth;
                minImgLen -= 40;
                int minAlignRange = maxLen + AlignmentRangeErrWindow;
                if (minAlignRange > minImgLen)
                    minAlignRange = minImgLen;
                if (markInfo.AlgoParameter.AlignRangeX < minAlignRange)
                    markInfo.AlgoParameter.AlignRangeX = minAlignRange;
            }
            #endregion

            matchStopwatch.Start();
            int cuttingX = 0;
            int cuttingY = 0;
            if (markInfo.AlgoParameter.AlignRangeX >= 100)
            {
                // Offsets that center a square of side AlignRangeX in the image. Example: half
                // sizes 640 and 512 with range 400 give cuttingX = (1280-400)/2 = 440 and cuttingY
                // = (1024-400)/2 = 312. The fields mImgHalfWidth/mImgHalfHeight are used, not the
                // grabbed ImgWidth/ImgHeight.
                cuttingX = ((int)mImgHalfWidth * 2 - markInfo.AlgoParameter.AlignRangeX) / 2;
                cuttingY = ((int)mImgHalfHeight * 2 - markInfo.AlgoParameter.AlignRangeX) / 2;
            }
            else
            {
                // Ranges under 100 are written back as 0 and sent to the matcher with zero crop
                // offsets.
                markInfo.AlgoParameter.AlignRangeX = 0;
            }

            // Both stay 0 and are passed unchanged as the last two matcher arguments.
            double iTemplatePinHoleX = 0;
            double iTemplatePinHoleY = 0;
            // Features are (re)built when Pattern1Accur or Pattern3SuperPrecise has no
            // FeatureList, or when any other type lacks either FeatureList or FeatureListPyr. &&
            // binds tighter than ||, so the grouping reads as written.
            if ((markInfo.AlgoParameter.AlgoType == AlgoType.Pattern1Accur || markInfo.AlgoParameter.AlgoType == AlgoType.Pattern3SuperPrecise)
                && (markInfo.FeatureList == null || markInfo.FeatureList.Count == 0)
                || markInfo.AlgoParameter.AlgoType != AlgoType.Pattern1Accur && markInfo.AlgoParameter.AlgoType != AlgoType.Pattern3SuperPrecise
                && (markInfo.FeatureList == null || markInfo.FeatureList.Count == 0 || markInfo.FeatureListPyr == null || markInfo.FeatureListPyr.Count == 0))
            {
                Log.WriteIfEnabled(LogCategory.TMP, this.Name, "Get Pattern Fearure:AlgoType:{0}, FeatureCount:{1}, FeaturePyrCount:{2}. ", markInfo.AlgoParameter.AlgoType, markInfo.FeatureList == null ? 0 : markInfo.FeatureList.Count, markInfo.FeatureListPyr == null ? 0 : markInfo.FeatureListPyr.Count);
                //参数设置
                markInfo.AlgoParameter.HighThreshHold = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>("ECS.Alignment.PatternRecogParams.PattemAccur.HighThreshHold", 0);
                markInfo.AlgoParameter.LowThreshHold = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>("ECS.Alignment.PatternRecogParams.PattemAccur.LowThreshHold", 0);
                markInfo.AlgoParameter.FeatureNo = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<int>("ECS.Alignment.PatternRecogParams.PattemAccur.FeatureNo", 0);
                markInfo.AlgoParameter.AlgoType = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<AlgoType>("ECS.Alignment.PatternRecogParams.PattemAccur.AlgoType", AlgoType.Pattern1Accur);
                markInfo.AlgoParameter.PyramidLevel = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<int>("ECS.Alignment.PatternRecogParams.PattemAccur.PyramidLevel", 0);
                markInfo.AlgoParameter.BlurSize = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<int>("ECS.Alignment.PatternRecogParams.PattemAccur.BlurSize", 0);

                markInfo.AlgoParameter.TemplatePinholeD = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>("ECS.Alignment.PinHole.Diameter", 0);
                markInfo.AlgoParameter.TemplatePinholeX = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>("ECS.Alignment.PinHole.x", 0);
                markInfo.AlgoParameter.TemplatePinholeY = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>("ECS.Alignment.PinHole.y", 0);

                //创建模板特征点
                cResult = mPRComponent.CreateTemplateFeatureAndUpload(markInfo.TemplateData, markInfo.MarkWidth, markInfo.MarkHeight, markInfo.AlgoParameter.HighThreshHold, markInfo.AlgoParameter.LowThreshHold,
                0, markInfo.AlgoParameter.FeatureNo, (int)markInfo.AlgoParameter.AlgoType, markInfo.AlgoParameter.PyramidLevel, markInfo.AlgoParameter.BlurSize,
                markInfo.AlgoParameter.TemplatePinholeD, markInfo.AlgoParameter.TemplatePinholeX, markInfo.AlgoParameter.TemplatePinholeY).WaitForCompletion();
                if (cResult.Failed)
                {
                    Log.WriteIfEnabled(LogCategory.Error, base.Name, "Create pattern feature failed! ");
                    return cResult;
                }

                // New collections copied from the component's lists are stored on the mark, so
                // later passes with the same markInfo skip this whole block.
                markInfo.FeatureList = new ObservableCollection<OutputFeature>(mPRComponent.featureList);
                markInfo.FeatureListPyr = new ObservableCollection<OutputFeature>(mPRComponent.featureListPyr);

                // These matching parameters are loaded only when features were rebuilt; a mark
                // that already had features keeps its own values.
                markInfo.AlgoParameter.Greediness = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>("ECS.Alignment.PatternRecogParams.PattemAccur.Greediness", 0);
                markInfo.AlgoParameter.WeightFactor = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>("ECS.Alignment.PatternRecogParams.PattemAccur.WeightFactor", 0.94);
                markInfo.AlgoParameter.PHash = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<bool>("ECS.Alignment.PatternRecogParams.PattemAccur.PHash", true);
                markInfo.AlgoParameter.ScoreLimit = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>("ECS.Alignment.PatternRecogParams.PattemAccur.ScoreLimit", 0.85);
            }

            #region 对准

            #region PRComponent

            cResult = mPRComponent.GeoMatchUsingFeature(ImgData, ImgWidth, ImgHeight,
                markInfo.TemplateData, markInfo.MarkWidth, markInfo.MarkHeight,
                markInfo.FeatureList.ToArray(), markInfo.FeatureList.Count, markInfo.FeatureListPyr.ToArray(), markInfo.FeatureListPyr.Count,
                markInfo.AlgoParameter.Greediness, cuttingX, cuttingY, markInfo.AlgoParameter.AlignRangeX, rotation,
                markInfo.AlgoParameter.FeatureNo, markInfo.AlgoParameter.LowThreshHold, markInfo.AlgoParameter.HighThreshHold, markInfo.AlgoParameter.ScoreLimit,
                markInfo.AlgoParameter.WeightFactor, (int)markInfo.AlgoParameter.AlgoType, markInfo.AlgoParameter.PyramidLevel, markInfo.AlgoParameter.BlurSize,
                markInfo.AlgoParameter.TemplatePinholeD, markInfo.AlgoParameter.TemplatePinholeX, markInfo.AlgoParameter.TemplatePinholeY,
                markInfo.AlgoParameter.PHash, iTemplatePinHoleX, iTemplatePinHoleY).WaitForCompletion();
            // The match timing also covers feature creation when it ran, since the stopwatch
            // started before that block.
            matchStopwatch.Stop();

            var grabTimeStr = ((Decimal)grabStopwatch.Elapsed.TotalMilliseconds).ToString();
            var matchTimeStr = ((Decimal)matchStopwatch.Elapsed.TotalMilliseconds).ToString();
            Log.WriteIfEnabled(LogCategory.TMP, "GeoMatchUsingFeature", "取图+对准 消耗时间:{0}：{1}ms", grabTimeStr, matchTimeStr);
            // Copied from the shared field even when the match command failed, so the caller
            // always sees the latest field value.
            markNo = mPRCompoentMarkNo;
            Log.WriteIfEnabled(LogCategory.TMP, base.Name, "Mark No = " + markNo.ToString() + " Matching Score = " + mPRCompoentAlignmentScore.ToString() + "Matching Coordinate X = " + mPRCompoentCoordinateX.ToString() + "Matching Coordinate Y = " + mPRCompoentCoordinateY.ToString());
            #endregion

            #endregion

            #region 图像保存
            //Save image
            if (markNo != 1 && ImgData.Length != 0 || markInfo.ImageSaveOption == ImageSaveOption.AllSave || cResult.Failed && markInfo.ImageSaveOption == ImageSaveOption.OnlyFailSave)
            {
                try
                {
                    // Pass is true only when the command succeeded and mark 1 was found.
                    bool pass = true;
                    if (markNo != 1 || cResult.Failed)
                        pass = false;

                    // Appends the key parameters to the local name so saved files record the
                    // settings that produced them; the caller's string is not affected.
                    processName += string.Format("_MinScore={0}_Range={1}_lowThreshold={2}_highThreshold={3}_greediness={4}", markInfo.AlgoParameter.ScoreLimit, markInfo.AlgoParameter.AlignRangeX, markInfo.AlgoParameter.LowThreshHold, markInfo.AlgoParameter.HighThreshHold, markInfo.AlgoParameter.Greediness);
                    SaveImg(markInfo.Angle, markInfo.TemplateData, markInfo.MarkWidth, markInfo.MarkHeight, "[Template]" + processName, pass, true);
                    // The template is saved with the mark's Angle and the live image with the
                    // requested rotation. Any exception is logged as a warning and leaves cResult
                    // unchanged.
                    SaveImg(rotation, ImgData, ImgWidth, ImgHeight, "[SrcImg]" + processName, pass, false);
                }
                catch (Exception ex)
                {
                    Log.WriteIfEnabled(LogCategory.Warning, base.Name, "Save Img Failed, Ignore! " + ex.Message);
                }
            }
            #endregion
            return cResult;
        }
        /// <summary>
        /// 抓取图像，进行触发FindFlat相关操作
        /// </summary>
        /// <param name="WSCordX"></param>
        /// <param name="WSCordY"></param>
        /// <returns></returns>
        public ICommandResult GetImgAndFindFlat(ref double WSCordX, ref double WSCordY)
        {
            // Rz is read before the grab so the saved image can be tagged with the stage rotation
            // relative to mZeroRz.
            ICommandResult cResult = mWaferStage.AxisFeedBackPosition(Axis.Rz).WaitForCompletion();
            double rotation = (double)mWaferStage.mRzActualPosition.Value;

            //初始化变量
            byte[] ImgData = new byte[] { };
            int ImgWidth = 0;
            int ImgHeight = 0;

            cResult = TryGetRealTimeImg(ref ImgData, ref ImgWidth, ref ImgHeight);
            if (cResult.Failed)
            {
                Log.WriteIfEnabled(LogCategory.Error, base.Name, cResult.ErrorCode);
                return cResult;
            }

            //抓图后进行触发相关操作
            cResult = mPRComponent.FindCenterRowEdgePoint(ImgData, ImgWidth, ImgHeight).WaitForCompletion();
            Log.WriteIfEnabled(LogCategory.TMP, base.Name, "ImgData Length:{0}, CoordinateX:{1}, CoordinateY:{2}", ImgData.Length, mPRCompoentCoordinateX, mPRCompoentCoordinateY);

            if (cResult.Succeeded)
            {
                double wsCordRz = 0d;
                CalcMarkCartesianCord(mPRCompoentCoordinateX, mPRCompoentCoordinateY, ref WSCordX, ref WSCordY, ref wsCordRz);
            }

            // Images are saved on failure, or always when mSavePreAlignmentImg is set; pass is the
            // inverse of failure.
            if (cResult.Failed || mSavePreAlignmentImg)
            {
                SaveImg(rotation - mZeroRz, ImgData, ImgWidth, ImgHeight, "FindFlat", !cResult.Failed, true);
            }
            return cResult;
        }

        public ICommandResult GetImgAndFindEdge(double angle, ref double WSCordX, ref double WSCordY)
        {
            // Rotates to the absolute angle first. If that move fails, nothing else runs and the
            // failure is returned.
            ICommandResult cResult = mWaferStage.AxisMovePosition(Axis.Rz, angle).WaitForCompletion();
            if (cResult.Succeeded)
            {
                //初始化变量
                byte[] ImgData = new byte[] { };
                int ImgWidth = 0;
                int ImgHeight = 0;

                cResult = TryGetRealTimeImg(ref ImgData, ref ImgWidth, ref ImgHeight);
                if (cResult.Failed)
                {
                    Log.WriteIfEnabled(LogCategory.Error, base.Name, cResult.ErrorCode);
                    return cResult;
                }

                cResult = mPRComponent.FindCenterRowEdgePoint(ImgData, ImgWidth, ImgHeight).WaitForCompletion();
                Log.WriteIfEnabled(LogCategory.TMP, base.Name, "ImgData Length:{0}, CoordinateX:{1}, CoordinateY:{2}", ImgData.Length, mPRCompoentCoordinateX, mPRCompoentCoordinateY);

                if (cResult.Succeeded)
                {
                    double wsCordRz = 0d;

                    CalcMarkCartesianCord(mPRCompoentCoordinateX, mPRCompoentCoordinateY, ref WSCordX, ref WSCordY, ref wsCordRz);
                }

                if (cResult.Failed || mSavePreAlignmentImg)
                {
                    // Tags the image with the commanded angle minus mZeroRz, not a feedback
                    // reading.
                    SaveImg(angle - mZeroRz, ImgData, ImgWidth, ImgHeight, "FindCOW", !cResult.Failed, true);
                }
            }
            return cResult;
        }

        /// <summary>
        /// Writes one image through ImgSaveHandle and always reports success. When mIsInRecipe is
        /// set, the recipeName argument is replaced by mRecipeName. MarkNo and Score come from the
        /// latest recognition state, so call it right after the matching step it documents.
        /// </summary>
        public ICommandResult SaveImg(double rotation, byte[] imgData, int imgWidth, int imgHeight, string processName, bool pass, bool isTemplate, string recipeName = "Test")
        {
            if (mIsInRecipe)
            {
                recipeName = mRecipeName;
            }
            ImgSaveHandle imgHandle = new ImgSaveHandle()
            {
                Rotation = rotation,
                Pass = pass,
                RecipeName = recipeName,
                ProcessName = processName,
                ImgData = imgData,
                ImgWidth = imgWidth,
                ImgHeight = imgHeight,
                MarkNo = mPRComponent.mTrueMarkNo.Value,
                Score = mPRCompoentAlignmentScore
            };
            imgHandle.SaveToFile(isTemplate);
            return CommandResults.Succeeded;
        }

        /// <summary>
        /// Grabs a fresh frame and saves it. Unlike SaveImg it ignores mIsInRecipe, so the given
        /// recipeName (default "NoRcp") is always used. It fails only if the grab fails.
        /// </summary>
        public ICommandResult GetImgAndSaveImg(double rotation, string processName, bool pass, bool isTemplate, string recipeName = "NoRcp")
        {
            //初始化变量
            byte[] ImgData = new byte[] { };
            int ImgWidth = 0;
            int ImgHeight = 0;
            ICommandResult cResult = TryGetRealTimeImg(ref ImgData, ref ImgWidth, ref ImgHeight);
            if (cResult.Failed)
            {
                Log.WriteIfEnabled(LogCategory.Error, base.Name, cResult.ErrorCode);
                return cResult;
            }
            ImgSaveHandle imgHandle = new ImgSaveHandle()
            {
                Rotation = rotation,
                Pass = pass,
                RecipeName = recipeName,
                ProcessName = processName,
                ImgData = ImgData,
                ImgWidth = ImgWidth,
                ImgHeight = ImgHeight,
                MarkNo = mPRComponent.mTrueMarkNo.Value,
                Score = mPRCompoentAlignmentScore
            };
            imgHandle.SaveToFile(isTemplate);
            return CommandResults.Succeeded;
        }

        /// <summary>
        /// 从相机尝试抓图
        /// </summary>
        /// <param name="ImgData"></param>
        /// <param name="ImgWidth"></param>
        /// <param name="ImgHeight"></param>
        /// <returns></returns>
        public ICommandResult TryGetRealTimeImg(ref byte[] ImgData, ref int ImgWidth, ref int ImgHeight)
        {
            // With a limit of 2, the loop allows three attempts (i goes 0, 1, 2) before giving up.
            int tryMaxTime = 2;             //尝试抓取实时图的次数

            int i = 0;
            int ret = -1;
            while (i <= tryMaxTime)
            {
                //单次实时图抓取
                ret = mCCD.SetCameraTriggerMode();
                if (ret == 0)
                    ImgData = mCCD.GetRealTimeImgDataByte(ImageUsage.Search, out ImgWidth, out ImgHeight);
                else
                    mCCD.CameraLink();

                //记录抓取次数
                i++;
                if (i > 1)
                    Log.WriteIfEnabled(LogCategory.Error, base.Name, "GetRealTimeImgDataByte error({0}),Retry times:({1}).", ImgData.Length, i);

                //退出条件
                if (ImgWidth * ImgHeight != 0 && ImgData.Length == ImgWidth * ImgHeight)
                {
                    break;
                }

                // Trace: three bad attempts leave i at 3, which is greater than 2, so the method
                // returns the failure instead of looping again.
                if (i > tryMaxTime)
                    return CommandResults.Failed("Wrong Image Data.");
            }
            return CommandResults.Succeeded;
        }

        /// <summary>
        /// 移动一个点绝对点，旋转后聚焦，默认旋转角度是-5
        /// </summary>
        /// <param name="posX">X轴坐标 单位：(m)</param>
        /// <param name="posY">Y轴坐标 单位：(m)</param>
        /// <param name="posRz">Rz轴坐标 单位：(度)</param>
        /// <returns></returns>
        public ICommandResult MoveAndFocusWithRotation(double posX, double posY, double posRz = -5000)
        {
            // Absolute move through Move2PointAbs, then coarse autofocus with automatic judgment;
            // each failure is logged and returned.
            ICommandResult cResult = Move2PointAbs(posX, posY, posRz);
            if (cResult.Failed)
            {
                Log.WriteIfEnabled(LogCategory.Error, base.Name, cResult.ErrorCode);
                return cResult;
            }

            cResult = mAutoFocus.CoarseAutoFocusAutomaticJudgment().WaitForCompletion();
            if (cResult.Failed)
            {
                Log.WriteIfEnabled(LogCategory.Error, base.Name, cResult.ErrorCode);
                return cResult;
            }

            return cResult;
        }

        /// <summary>
        /// 视野移动到坐标系(极坐标系)，并使用SE点校正视野中心位置
        /// </summary>
        /// <param name="cordx"></param>
        /// <param name="cordy"></param>
        /// <param name="toSE"></param>
        public ICommandResult MovetoCCDCenterPolar(double cordx, double cordy, bool toSE)
        {
            Log.WriteIfEnabled(LogCategory.DEBUG, base.Name, "MovetoCCDCenterPolar --->>>");
            ICommandResult cResult;
            double moveX = 0;
            double moveY = 0;
            double moveRz = 0;

            // The axis targets come from the pixel point and the toSE flag; the three values are
            // filled by reference before any motion.
            DestMarkMoveToCCDCenter(cordx, cordy, toSE, ref moveX, ref moveY, ref moveRz);

            List<MotionParam> mcparams = new List<MotionParam>();
            // As in MoveAndFocus DREAM commands X; so does Vega, whose X target comes from the
            // coordinate transfer.
            if (mComponentsInfo.MachineSeries == MachineSeries.DREAM || mComponentsInfo.MachineSeries == MachineSeries.Vega)
            {
                mcparams.Add(new MotionParam { Ax = Axis.X, Pos = moveX });
                mcparams.Add(new MotionParam { Ax = Axis.Y, Pos = moveY });
                mcparams.Add(new MotionParam { Ax = Axis.Rz, Pos = moveRz });
            }
            else
            {
                // Other series move only Y and Rz, so the computed moveX is not used for them.
                mcparams.Add(new MotionParam { Ax = Axis.Y, Pos = moveY });
                mcparams.Add(new MotionParam { Ax = Axis.Rz, Pos = moveRz });
            }
            cResult = mWaferStage.Move2Point(mcparams).WaitForCompletion();
            if (cResult.Failed)
            {
                // A failed move is logged but not returned early; the trailing debug line still
                // prints the targets, and the failed result goes back to the caller.
                Log.WriteIfEnabled(LogCategory.Error, base.Name, cResult.ErrorCode);
            }

            Log.WriteIfEnabled(LogCategory.DEBUG, base.Name, "MovetoCCDCenterPolar：moveX = {0}, moveY = {1}, moveRz = {2} ---<<<", moveX, moveY, moveRz);
            return cResult;
        }

        #endregion
    }
}
