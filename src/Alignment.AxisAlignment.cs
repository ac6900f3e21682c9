/*
 * Aligns the wafer's rotation axis and trains a wafer map by combining wafer stage moves, coarse
 * auto focus and template matching. The absolute moves take wafer coordinates, apply stage
 * mapping, convert them to stage R, X and Rz destinations and wait until the motion finishes. The
 * relative move builds on the absolute move, starting from the current wafer coordinate. The
 * alignment routine finds one mark, then measures a second mark further along +Y, folds the angle
 * between the two into mZeroRzAmendment and stores the reference cell. Map training and the
 * adjacent-mark search repeat a move-and-match step at each point. Each match leaves its
 * coordinates in mPRCompoentCoordinateX/Y, which the code reads right after that match.
 */
using System;
using System.Collections.Generic;
using Cimetrix.CimControlFramework.Common.Commands;
using Cimetrix.CimControlFramework.Configuration;
using Cimetrix.Library;
using TALTALOR.Common.Base;
using TALTALOR.Common.BaseComponents;
using TALTALOR.Common.Equipment;
using TALTALOR.Common.Logging;
using TALTALOR.Metrology.AF;
using TALTALOR.RecipeManager.RecipeRepository;

namespace TALTALOR.Logical.AL

{
    public partial class Alignment : BaseComponent
    {
        #region Alignment Function

        #region MoveAndMatch - for WaferMapTraning

        /// <summary>
        /// Focuses at the probe point with stage rotation 0, then runs one template match at the
        /// rotation derived from the mark angle and mZeroRz. It succeeds only when exactly one mark
        /// is found (markNo 1). In that case markPosX/markPosY receive the Cartesian position of
        /// the matched mark. With zero or several matches they are set to the probe point and the
        /// result is Failed("NoPattern"). The match writes markNo, so callers can tell no match
        /// from an ambiguous one.
        /// </summary>
        public ICommandResult MoveAndMatch(TemplateMark markInfo, double cordX, double cordY, ref double markPosX, ref double markPosY, ref int markNo)
        {
            Log.WriteIfEnabled(LogCategory.TRACE, Name, $"MoveAndMatch:cordX:{cordX},cordY:{cordY} --->>>");

            ICommandResult result;
            double CurRz = 0;

            try
            {
                result = MoveAndFocusWithRotation(cordX, cordY, 0);
                if (result.Failed)
                {
                    Log.WriteIfEnabled(LogCategory.ERROR, Name, result.ErrorCode);
                    return result;
                }

                // The matcher searches at this rotation, which depends on mZeroRz, so any change
                // to mZeroRz shifts the angle searched.
                CalcCurRotation(markInfo.Angle, mZeroRz, ref CurRz);
                result = GetImgDataAndMatching(markInfo, CurRz, ref markNo, "");
                if (result.Failed)
                {
                    Log.WriteIfEnabled(LogCategory.ERROR, Name, result.ErrorCode);
                    return result;
                }

                if (markNo == 1)
                {
                    // These fields hold the coordinates of the match just made, so they are read
                    // straight after GetImgDataAndMatching.
                    double vCornerX = mPRCompoentCoordinateX;
                    double vCornerY = mPRCompoentCoordinateY;
                    double vCornerRz = 0;
                    // vCornerRz starts at 0 and goes in by ref; only markPosX/markPosY reach the
                    // caller.
                    CalcMarkCartesianCord(vCornerX, vCornerY, ref markPosX, ref markPosY, ref vCornerRz);
                }
                else
                {
                    // Filling in the probe point lets a failing caller such as
                    // FindAdjacentGlobalMark still see where the last try was made.
                    markPosX = cordX;
                    markPosY = cordY;
                    Log.WriteIfEnabled(LogCategory.ERROR, Name, "GetImgDataAndMatching Failed, markNo:{0}", markNo);
                    return CommandResults.Failed("NoPattern");
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes a Failed result with an empty error code, so callers never
                // see the exception; only the log keeps its message.
                Log.WriteIfEnabled(LogCategory.ERROR, Name, $"MoveAndMatch Failed. ---<<<{ex.Message}");
                return CommandResults.Failed("");
            }

            Log.WriteIfEnabled(LogCategory.TRACE, Name, $"MoveAndMatch:(markPosX:{markPosX},markPosY:{markPosY}) ---<<<");

            return CommandResults.Succeeded;
        }

        #endregion


        #region FindAdjacentGlobalMark - for WaferMap Training

        /// <summary>
        /// Probes points on a line through (startX, startY) with step (deltaX, deltaY), alternating
        /// forward and back. It stops when MoveAndMatch finds exactly one mark or when a probe
        /// leaves the square |x| &lt; radius and |y| &lt; radius. The bound is per axis, so a probe
        /// at (0.8r, 0.8r) is still tried, although it lies outside a circle of radius r. On
        /// success markPosX/markPosY hold the found mark; after a failed try they hold that try's
        /// probe point.
        /// </summary>
        public ICommandResult FindAdjacentGlobalMark(double startX, double startY, double deltaX, double deltaY, TemplateMark markInfo, double radius, ref double markPosX, ref double markPosY)
        {
            ICommandResult result;
            int markNo = 0;
            int count = 0;

            double vProbeX = startX;
            double vProbeY = startY;

            // If the start point is already outside the bound, the loop is skipped and the method
            // fails without moving the stage.
            while (Math.Abs(vProbeX) < radius && Math.Abs(vProbeY) < radius)
            {
                count++;
                // The abort flag counts only while isWaferMapTraining is set. It is checked before
                // each probe, so an abort takes effect between moves.
                if (isWaferMapTraining)
                {
                    if (isAbortMapTraining)
                    {
                        Log.WriteIfEnabled(LogCategory.INFO, Name, "Abort auto define wafermap.");
                        return CommandResults.Failed("Abort auto define wafermap.");
                    }
                }
                // markNo is shared across tries; each call to MoveAndMatch overwrites it.
                result = MoveAndMatch(markInfo, vProbeX, vProbeY, ref markPosX, ref markPosY, ref markNo);
                if (result.Succeeded)
                {
                    break;
                }
                else
                {
                    // The probe order alternates around the start. With startX = 0 and deltaX = 1,
                    // the tries are 0, 1, -1, 2, -2 and so on, and Y does the same around startY.
                    if (count % 2 == 1)
                    {
                        vProbeX = startX + deltaX * (count / 2 + 1);
                        vProbeY = startY + deltaY * (count / 2 + 1);
                    }
                    else
                    {
                        vProbeX = startX - deltaX * (count / 2);
                        vProbeY = startY - deltaY * (count / 2);
                    }
                }
            }

            // The loop ends either through the break on a match, with the probe still inside the
            // bound, or by stepping outside it, and this check tells the two apart. Example:
            // radius 100, start 0, delta 30 gives tries 0, 30, -30, 60, -60, 90, -90; the next
            // value, 120, ends the loop and the method fails.
            if (Math.Abs(vProbeX) >= radius || Math.Abs(vProbeY) >= radius)
                return CommandResults.Failed("Can not find adjacent global mark.");

            return CommandResults.Succeeded;
        }

        #endregion


        /// <summary>
        /// Moves the stage so that the wafer point (CordX, CordY) sits under the CCD center, and
        /// waits for the motion to finish. CordRz defaults to the sentinel -5000, and any value
        /// below -4999 means no rotation was given. The coordinates pass through AddStageMapping
        /// before conversion, so callers supply unmapped wafer coordinates. The stage result is
        /// returned unchanged, and a failure is also logged.
        /// </summary>
        public ICommandResult Move2PointAbs(double CordX, double CordY, double CordRz = -5000)
        {
            Log.WriteIfEnabled(LogCategory.TRACE, Name, $"Move2PointAbs(CordX:{CordX}, CordY:{CordY}, CordRz:{CordRz}) --->>>");

            ICommandResult result;
            double DestR = 0;
            double DestX = 0;
            double DestRz = 0;
            bool useRz = true;
            // With no rotation given, the conversion still runs with Rz 0. On ThreeD machines the
            // Rz axis is then left out of the move, while other series still drive Rz to the
            // destination computed for 0.
            if (CordRz < -4999)
            {
                CordRz = 0;
                useRz = false;
            }

            // The mapping edits CordX/CordY in place, so the logged input and the converted point
            // can differ.
            AddStageMapping(ref CordX, ref CordY);

            // The false flag selects the plain conversion, while Move2SEPointAbs passes true for
            // the same point; R, X and Rz come back through the ref arguments.
            DestWaferCordMoveToCCDCenter(CordX, CordY, CordRz, false, ref DestR, ref DestX, ref DestRz);


            List<MotionParam> mtp = new List<MotionParam>();

            // ThreeD stages are driven in R and X (polar style), with Rz only when one was given.
            // Other series are always driven in R, X and Rz.
            if (mComponentsInfo.MachineSeries == MachineSeries.ThreeD)
            {
                mtp.Add(new MotionParam { Ax = Axis.R, Pos = DestR });
                mtp.Add(new MotionParam { Ax = Axis.X, Pos = DestX });
                if (useRz)
                    mtp.Add(new MotionParam { Ax = Axis.Rz, Pos = DestRz });
            }
            else
            {
                mtp.Add(new MotionParam { Ax = Axis.R, Pos = DestR });
                mtp.Add(new MotionParam { Ax = Axis.X, Pos = DestX });
                mtp.Add(new MotionParam { Ax = Axis.Rz, Pos = DestRz });
            }



            // WaitForCompletion blocks until the stage reports the move finished, so the focusing
            // or matching that callers do next runs on a stage that has stopped.
            result = mWaferStage.Move2Point(mtp).WaitForCompletion();
            if (result.Failed)
            {
                Log.WriteIfEnabled(LogCategory.ERROR, Name, result.ErrorCode);
            }

            Log.WriteIfEnabled(LogCategory.TRACE, Name, $"Move2PointAbs ---<<<");

            return result;
        }

        /// <summary>
        /// Uses the same sentinel, mapping and conversion as Move2PointAbs, but with the conversion
        /// flag set to true. When mUseMappingResult is set, Z is also driven to mDestZ in the same
        /// move, so mDestZ must be prepared before the call.
        /// </summary>
        public ICommandResult Move2SEPointAbs(double CordX, double CordY, double CordRz = -5000)
        {
            Log.WriteIfEnabled(LogCategory.TRACE, Name, $"Move2SEPointAbs (CordX:{CordX}, CordY:{CordY}, CordRz:{CordRz}) --->>>");

            ICommandResult result;
            double DestR = 0;
            double DestX = 0;
            double DestRz = 0;
            bool useRz = true;
            if (CordRz < -4999)
            {
                CordRz = 0;
                useRz = false;
            }

            AddStageMapping(ref CordX, ref CordY);

            DestWaferCordMoveToCCDCenter(CordX, CordY, CordRz, true, ref DestR, ref DestX, ref DestRz);
            List<MotionParam> mtp = new List<MotionParam>();
            if (mComponentsInfo.MachineSeries == MachineSeries.ThreeD)
            {
                mtp.Add(new MotionParam { Ax = Axis.R, Pos = DestR });
                mtp.Add(new MotionParam { Ax = Axis.X, Pos = DestX });
                if (useRz)
                    mtp.Add(new MotionParam { Ax = Axis.Rz, Pos = DestRz });
                // On both branches Z is added last, after R, X and the optional Rz.
                if(mUseMappingResult)
                    mtp.Add(new MotionParam() { Ax = Axis.Z, Pos = mDestZ });
            
            }
            else
            {
                // The capacity of 4 leaves room for the optional Z entry.
                mtp = new List<MotionParam>(4)
                {
                    new MotionParam {Ax = Axis.R, Pos = DestR}, new MotionParam {Ax = Axis.X, Pos = DestX}, new MotionParam {Ax = Axis.Rz, Pos = DestRz}
                };
                if (mUseMappingResult)
                    mtp.Add(new MotionParam() { Ax = Axis.Z, Pos = mDestZ });
            }
            
            result = mWaferStage.Move2Point(mtp).WaitForCompletion();
            if (result.Failed)
            {
                Log.WriteIfEnabled(LogCategory.ERROR, Name, result.ErrorCode);
            }

            Log.WriteIfEnabled(LogCategory.TRACE, Name, "Move2SEPointAbs ---<<<");

            return result;
        }

        /// <summary>
        /// Reads the current wafer coordinate, adds the deltas and passes the sum to Move2PointAbs.
        /// Example: at (10, 20) with DeltaX 0 and DeltaY 5, the target is (10, 25). A DeltaRz below
        /// -4999 means no rotation change. DeltaRz reaches the stage only on ThreeD machines.
        /// </summary>
        public ICommandResult Move2PointRel(double DeltaX, double DeltaY, double DeltaRz = -5000)
        {
            Log.WriteIfEnabled(LogCategory.TRACE, Name, $"Move2PointRel (DeltaX:{DeltaX}, DeltaY:{DeltaY}, DeltaRz:{DeltaRz})--->>>");

            ICommandResult result;
            double CordX = 0;
            double CordY = 0;
            double CordRz = 0;
            double CordR = 0;
            bool useRz = true;
            if (DeltaRz < -4999)
            {
                DeltaRz = 0;
                useRz = false;
            }
            // The deltas are added in wafer coordinates, before Move2PointAbs applies the stage
            // mapping and the conversion.
            GetWaferCoordNow(ref CordX, ref CordY, ref CordRz, ref CordR);
            CordX += DeltaX;
            CordY += DeltaY;
            CordRz += DeltaRz;

            if (mComponentsInfo.MachineSeries == MachineSeries.ThreeD)
            {
                if (useRz)
                    result = Move2PointAbs(CordX, CordY, CordRz);
                else
                    result = Move2PointAbs(CordX, CordY);
            }
            else
            {
                // Non-ThreeD series always use the no-rotation form, which on those machines still
                // drives Rz to the destination computed for angle 0.
                result = Move2PointAbs(CordX, CordY);
            }


            if (result.Failed)
            {
                Log.WriteIfEnabled(LogCategory.ERROR, Name, result.ErrorCode);
            }

            Log.WriteIfEnabled(LogCategory.TRACE, Name, $"Move2PointRel ---<<<");

            return result;
        }

        /// <summary>
        /// Converts the stage's live position to Cartesian coordinates. It reads the Y axis actual
        /// position as the polar R and the Rz actual position as the angle, and writes the result
        /// back through WSX and WSY.
        /// </summary>
        public void WSPolarToCartesian(ref double WSX, ref double WSY)
        {
            var rNow = mWaferStage.mYActualPosition.Value;
            var rzNow = mWaferStage.mRzActualPosition.Value;

            WSPolarToCartesianCalculate(rNow, rzNow, ref WSX, ref WSY);
        }
        
        /// <summary>
        /// The radius is CCDCenterY minus the stage R, and the angle is the Rz offset from mZeroRz,
        /// normalised by StdRz0ToN360. Example: CCDCenterY 100, cordR 30, cordRz 95 and mZeroRz 5
        /// give radius 70 at angle 90 before normalisation.
        /// </summary>
        public void WSPolarToCartesianCalculate(double cordR, double cordRz, ref double cordX, ref double cordY)
        {
            double CenterY = mCCDInfo.CCDCenterY;
            double AngleRz = cordRz - mZeroRz;
            MathLib.StdRz0ToN360(ref AngleRz);  // [(0, N360]
            MathLib.PolarToCatesian(-cordR + CenterY, AngleRz, ref cordX, ref cordY);
        }

        /// <summary>
        /// Works like WSPolarToCartesianCalculate, but the angle is the raw Rz, so mZeroRz plays no
        /// part.
        /// </summary>
        public void WSPolarToCartesianIgnoreZeroRz(double cordR, double cordRz, ref double cordX, ref double cordY)
        {
            double CenterY = mCCDInfo.CCDCenterY;
            double AngleRz = cordRz;
            MathLib.StdRz0ToN360(ref AngleRz);  // [(0, N360]
            MathLib.PolarToCatesian(-cordR + CenterY, AngleRz, ref cordX, ref cordY);
        }

        #region AxisAlignmentWithRotation

        /// <summary>
        /// Finds a single mark near (startX, startY) and measures it again after centering. When
        /// the full-process setting is on, it also measures a mark one or two cells along +Y,
        /// returns to the start and re-measures. It then measures a mark near the wafer edge. Each
        /// angle between first and second mark is added to mZeroRzAmendment, or subtracted on
        /// ThreeD machines. It ends by setting mRefCellX/Y/Rz. Any failure returns at once, and
        /// exceptions are logged and rethrown. cordX and cordY are never written.
        /// </summary>
        public ICommandResult AxisAlignmentWithRotation(TemplateMark markInfo, ref double cordX, ref double cordY, ref int markNo, double startX, double startY,
            double cellSize, double diameter, bool autoRun = false)
        {
            Log.WriteIfEnabled(LogCategory.TRACE, Name, "AxisAlignmentWithRotation --->>>");
            // The cancel flag is cleared on entry, so only a cancel raised during this call
            // counts; it is checked once per search try.
            CancelAxisAlignmentTrainingFlag = false;

            ICommandResult result;
            int count = 0;
            double CurRz = 0;
            // ZeroRz keeps mZeroRz as it was on entry. The steps after the return to the start
            // point take their rotation from this copy, while the earlier steps read the field.
            double ZeroRz = mZeroRz;
            // The search step size and the recipe's alignment range are stored in fields. The
            // range is restored after the narrower fast-range recheck.
            mSearchStep = markInfo.PRSearchStepSize;
            double vDestX = 0;
            double vDestY = 0;
            double vDestRz = 0;
            double vRealY = 0;
            double vRealX = 0;
            double vCornerX = 0;
            double vCornerY = 0;
            double vCornerRz = 0;
            mRecipeAlignmentRange = markInfo.AlgoParameter.AlignRangeX;

            try
            {
                bool IsMark = false;
                // Starting count one below PRSearchStep makes the loop run once, so a manual run
                // tries only the start point. Example: PRSearchStep 5 gives count 4 and one pass.
                if (!autoRun)
                    count = markInfo.PRSearchStep - 1;

                result = MoveAndFocusWithRotation(startX, startY, 0);
                if (result.Failed)
                {
                    Log.WriteIfEnabled(LogCategory.ERROR, Name, result.ErrorCode);
                    return result;
                }

                // Each pass matches once. On no match it advances count, asks CalcSearchPos for
                // the next point and refocuses there. CalcSearchPos updates startX/startY in
                // place, so after the loop they hold the point where the mark was seen, and the
                // later return move goes back there.
                while (count < markInfo.PRSearchStep && !CancelAxisAlignmentTrainingFlag)
                {
                    CalcCurRotation(markInfo.Angle, mZeroRz, ref CurRz);

                    result = GetImgDataAndMatching(markInfo, CurRz, ref markNo, $"AxisAlignFirstStep_SearchTime={count}");
                    if (result.Failed)
                    {
                        Log.WriteIfEnabled(LogCategory.ERROR, Name, result.ErrorCode);
                        return result;
                    }
                    if (markNo == 1)
                    {
                        IsMark = true;
                        break;
                    }
                    else if (markNo > 1)
                    {
                        // Several matches end the search without setting IsMark, so an ambiguous
                        // field fails below instead of moving on to further points.
                        break;
                    }

                    count++;
                    CalcSearchPos(count, ref startX, ref startY);
                    result = MoveAndFocusWithRotation(startX, startY, 0);
                    if (result.Failed)
                    {
                        Log.WriteIfEnabled(LogCategory.ERROR, Name, result.ErrorCode);
                        return result;
                    }
                }

                if (CancelAxisAlignmentTrainingFlag)
                {
                    result = CommandResults.Failed("Axis alignment cancelled.");
                    Log.WriteIfEnabled(LogCategory.ERROR, Name, result.ErrorCode);
                    return result;
                }

                // Reached when the search ran out of tries or saw several marks.
                if (!IsMark)
                {
                    Log.WriteIfEnabled(LogCategory.ERROR, Name, "Template match failed:mark no.{0}.", markNo);
                    return CommandResults.Failed(result.ErrorCode);
                }

                // Read at once, before the next match replaces them.
                vCornerX = mPRCompoentCoordinateX;
                vCornerY = mPRCompoentCoordinateY;

                // Move to template center
                result = CenterMarkAndAutoFocus(vCornerX, vCornerY);
                if (result.Failed)
                {
                    Log.WriteIfEnabled(LogCategory.ERROR, Name, result.ErrorCode);
                    return result;
                }

                // After centering, the image is matched again with the narrower fast range, so the
                // first mark is measured at the field center rather than where the search first
                // saw it.
                CalcCurRotation(markInfo.Angle, mZeroRz, ref CurRz);
                
                // 由大的边长改为小边长搜索
                markInfo.AlgoParameter.AlignRangeX = mAlignmentRangePixFast;
                result = GetImgDataAndMatching(markInfo, CurRz, ref markNo, "AxisAlignFirstStep_Recheck");
                if (result.Failed)
                {
                    Log.WriteIfEnabled(LogCategory.ERROR, Name, result.ErrorCode);
                    return result;
                }

                // Only a single match is accepted for the recheck; zero or several matches fail
                // the alignment.
                if (markNo != 1)
                {
                    Log.WriteIfEnabled(LogCategory.ERROR, Name, "Template match failed:mark no.{0}.", markNo);
                    return CommandResults.Failed(result.ErrorCode);
                }
                vCornerX = mPRCompoentCoordinateX;
                vCornerY = mPRCompoentCoordinateY;

                // 记录坐标0,将去做轴偏修正
                vDestY = mWaferStage.mYActualPosition.Value;
                // The stage's actual X, Y and Rz at the first mark are kept with that mark's match
                // coordinates, and the reference-cell step at the end pairs them.
                vDestX = mWaferStage.mXActualPosition.Value;
                vDestRz = mWaferStage.mRzActualPosition.Value;
                vCornerRz = 0;
                // vRealX/vRealY, the first mark's Cartesian position, is one end of every angle
                // measured below.
                CalcMarkCartesianCord(vCornerX, vCornerY, ref vRealX, ref vRealY, ref vCornerRz);

                Log.WriteIfEnabled(LogCategory.DEBUG, Name,
                    "mZeroRz:" + mZeroRz +
                    "-vFirstCornerX:" + vCornerX +
                    "-vFirstCornerY:" + vCornerY +
                    "-rotation:" + CurRz);


                // x轴偏离修正(Move cell by cell)
                bool AxisAlignmentRunFullProcess = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<bool>("ECS.Alignment.AxisAlignmentRunFullProcess", true);
                // The full-process setting is read from configuration on each call and defaults to
                // true. It decides whether the near-cell angle step and the return to the start
                // point run.
                double vSecondY = 0;
                double vSecondX = 0;
                double vSecondCornerX = 0;
                double vSecondCornerY = 0;
                double vSecondCornerRz = 0;
                double vAngle = 0;

                // Restores the recipe range. The full-process branch narrows it again, and it then
                // stays narrow for every match that follows.
                markInfo.AlgoParameter.AlignRangeX = mRecipeAlignmentRange;
                if (AxisAlignmentRunFullProcess)
                {
                    // One cell step along +Y from the centered first mark, followed by a coarse
                    // focus on the current focus plane.
                    result = Move2PointRel(0, cellSize);
                    if (result.Succeeded)
                        result = mAutoFocus.CoarseAutoFocusWithCurrentFocusPlane().WaitForCompletion();
                    if (result.Failed)
                    {
                        Log.WriteIfEnabled(LogCategory.ERROR, Name, result.ErrorCode);
                        return result;
                    }
                    vSecondY = cellSize;
                    CalcCurRotation(markInfo.Angle, mZeroRz, ref CurRz);

                    // 由大的边长改为小边长搜索
                    markInfo.AlgoParameter.AlignRangeX = mAlignmentRangePixFast;
                    result = GetImgDataAndMatching(markInfo, CurRz, ref markNo, "AxisAlignSecondStep");
                    if (result.Failed)
                    {
                        Log.WriteIfEnabled(LogCategory.ERROR, Name, result.ErrorCode);
                        return result;
                    }

                    // If the first step shows no single mark, one more cell step is tried, two
                    // cells from the start in total; a second miss fails the alignment.
                    if (markNo != 1)
                    {
                        result = Move2PointRel(0, cellSize, 0);
                        if (result.Succeeded)
                            result = mAutoFocus.CoarseAutoFocusWithCurrentFocusPlane().WaitForCompletion();
                        if (result.Failed)
                        {
                            Log.WriteIfEnabled(LogCategory.ERROR, Name, result.ErrorCode);
                            return result;
                        }
                        vSecondY = vSecondY + cellSize;
                        CalcCurRotation(markInfo.Angle, mZeroRz, ref CurRz);
                        result = GetImgDataAndMatching(markInfo, CurRz, ref markNo, "AxisAlignSecondStep_Retry");
                        if (result.Failed)
                        {
                            Log.WriteIfEnabled(LogCategory.ERROR, Name, result.ErrorCode);
                            return result;
                        }
                        if (markNo != 1)
                        {
                            Log.WriteIfEnabled(LogCategory.ERROR, Name, "Template match failed:mark no.{0}.", markNo);
                            return CommandResults.Failed(result.ErrorCode);
                        }
                    }


                    vSecondCornerX = mPRCompoentCoordinateX;
                    vSecondCornerY = mPRCompoentCoordinateY;

                    // 计算当前cell与第一个cell的夹角
                    vSecondCornerRz = 0;
                    CalcMarkCartesianCord(vSecondCornerX, vSecondCornerY, ref vSecondX, ref vSecondY, ref vSecondCornerRz);
                    vAngle = 0;
                    // CalcAngleAtan gives the angle of the line from the first mark to the second,
                    // which was reached by a pure +Y move.
                    MathLib.CalcAngleAtan(vRealX, vRealY, vSecondX, vSecondY, ref vAngle);

                    // 记录拐点差值，理论值与实际值差，进行轴偏修正
                    if (mComponentsInfo.MachineSeries == MachineSeries.ThreeD)
                    {
                        // The amendment accumulates: each measurement adds to the existing value
                        // instead of replacing it.
                        mZeroRzAmendment = mZeroRzAmendment - vAngle;
                    }
                    else
                    {
                        mZeroRzAmendment = mZeroRzAmendment + vAngle;
                    }


                    Log.WriteIfEnabled(LogCategory.DEBUG, Name,
                        "mZeroRz1:" + mZeroRz +
                        "-vSecondCornerX:" + vSecondCornerX +
                        "-vSecondCornerY:" + vSecondCornerY +
                        "-vAngle:" + vAngle +
                        "-rotation:" + CurRz);




                    // 回到坐标初始点去做标记物定位
                    result = Move2PointAbs(startX, startY, 0);
                    if (result.Failed)
                    {
                        Log.WriteIfEnabled(LogCategory.ERROR, Name, result.ErrorCode);
                        return result;
                    }
                    // After returning to the search point with Rz 0 and refocusing, the first mark
                    // is matched again, so it is measured after the near-cell step.
                    result = mAutoFocus.CoarseAutoFocusWithCurrentFocusPlane().WaitForCompletion();
                    if (result.Failed)
                    {
                        Log.WriteIfEnabled(LogCategory.ERROR, Name, result.ErrorCode);
                        return result;
                    }

                    // From here on, the rotation comes from the ZeroRz copy taken on entry.
                    CalcCurRotation(markInfo.Angle, ZeroRz, ref CurRz);
                    result = GetImgDataAndMatching(markInfo, CurRz, ref markNo, "AxisAlignThirdStep_ReturnGMark");
                    if (result.Failed)
                    {
                        Log.WriteIfEnabled(LogCategory.ERROR, Name, result.ErrorCode);
                        return result;
                    }
                    if (markNo != 1)
                    {
                        Log.WriteIfEnabled(LogCategory.ERROR, Name, "Template match failed:mark no.{0}.", markNo);
                        return CommandResults.Failed(result.ErrorCode);
                    }

                    // These replace the first-mark coordinates and stage position recorded
                    // earlier, so the edge angle and the reference cell use this measurement.
                    vCornerX = mPRCompoentCoordinateX;
                    vCornerY = mPRCompoentCoordinateY;

                    // 记录坐标0,将去做轴偏修正
                    vDestY = mWaferStage.mYActualPosition.Value;
                    vDestX = mWaferStage.mXActualPosition.Value;
                    vDestRz = mWaferStage.mRzActualPosition.Value;
                    vCornerRz = 0;
                    CalcMarkCartesianCord(vCornerX, vCornerY, ref vRealX, ref vRealY, ref vCornerRz);

                    Log.WriteIfEnabled(LogCategory.DEBUG, Name,
                        "mZeroRz2:" + mZeroRz +
                        "-vFirstCornerX:" + vCornerX +
                        "-vFirstCornerY:" + vCornerY +
                        "-rotation:" + CurRz);
                }

                // 移动到wafer边界
                int cellsToEdge = (int)(((diameter) / 2.0 - startY) / cellSize - 1);
                // cellsToEdge counts whole cells from startY to one cell short of the radius,
                // truncated toward zero, with a floor of 1. Example: diameter 300, startY 10 and
                // cellSize 20 give (150 - 10) / 20 - 1 = 6, a relative move of 120 along +Y.
                if (!(cellsToEdge > 0)) cellsToEdge = 1;
                vSecondY = cellsToEdge * cellSize;

                result = Move2PointRel(0, vSecondY, 0);
                if (result.Succeeded)
                    result = mAutoFocus.CoarseAutoFocusWithCurrentFocusPlane().WaitForCompletion();
                if (result.Failed)
                {
                    Log.WriteIfEnabled(LogCategory.ERROR, Name, result.ErrorCode);
                    return result;
                }

                CalcCurRotation(markInfo.Angle, ZeroRz, ref CurRz);
                result = GetImgDataAndMatching(markInfo, CurRz, ref markNo, "AxisAlignLastStep");
                if (result.Failed)
                {
                    Log.WriteIfEnabled(LogCategory.ERROR, Name, result.ErrorCode);
                    return result;
                }

                // On a miss at the edge point, one more try is made one cell away. After the full
                // process it steps back toward the start; otherwise it steps further out.
                if (markNo != 1)
                {
                    if (AxisAlignmentRunFullProcess)
                        result = Move2PointRel(0, -cellSize, 0);
                    else
                        result = Move2PointRel(0, cellSize, 0);
                    if (result.Succeeded)
                        result = mAutoFocus.CoarseAutoFocusWithCurrentFocusPlane().WaitForCompletion();
                    if (result.Failed)
                    {
                        Log.WriteIfEnabled(LogCategory.ERROR, Name, result.ErrorCode);
                        return result;
                    }

                    CalcCurRotation(markInfo.Angle, ZeroRz, ref CurRz);
                    result = GetImgDataAndMatching(markInfo, CurRz, ref markNo, "AxisAlignLastStep_Retry");
                    if (result.Failed)
                    {
                        Log.WriteIfEnabled(LogCategory.ERROR, Name, result.ErrorCode);
                        return result;
                    }
                }

                // Reached when the retry also missed; this is logged as a warning rather than an
                // error.
                if (markNo != 1)
                {
                    Log.WriteIfEnabled(LogCategory.WARNING, Name, "Fine Alignment failed.");
                    return CommandResults.Failed(result.ErrorCode);
                }
                vSecondCornerX = mPRCompoentCoordinateX;
                vSecondCornerY = mPRCompoentCoordinateY;

                // 计算第二个标记物角度
                CalcMarkCartesianCord(vSecondCornerX, vSecondCornerY, ref vSecondX, ref vSecondY, ref vSecondCornerRz);
                vAngle = 0;
                // This is the same angle measurement as the near-cell step, but over the longer
                // baseline from the first mark to the edge.
                MathLib.CalcAngleAtan(vRealX, vRealY, vSecondX, vSecondY, ref vAngle);

                // 记录拐点差值，理论值与实际值差，进行轴偏修正
                if (mComponentsInfo.MachineSeries == MachineSeries.ThreeD)
                {
                    mZeroRzAmendment = mZeroRzAmendment - vAngle;
                }
                else
                {
                    mZeroRzAmendment = mZeroRzAmendment + vAngle;
                }



                // After logging, CalcMarkCartesianCordAtDestCord combines the stage X, Y and Rz
                // recorded at the first mark with that mark's match coordinates to set mRefCellX,
                // mRefCellY and mRefCellRz.
                Log.WriteIfEnabled(LogCategory.DEBUG, Name,
                    "mZeroRz3:" + mZeroRz +
                    "-vSecondCornerX:" + vSecondCornerX +
                    "-vSecondCornerY:" + vSecondCornerY +
                    "-vAngle:" + vAngle +
                    "-rotation:" + CurRz +
                    "FirstX:" + vRealX +
                    "FirstY:" + vRealY +
                    "SecondX:" + vSecondX +
                    "SecondY:" + vSecondY);





                // 计算cell1、软件坐标原点与机械坐标原点的关系
                CalcMarkCartesianCordAtDestCord(vDestX, vDestY, vDestRz, vCornerX, vCornerY, ref mRefCellX, ref mRefCellY, ref mRefCellRz);
            }
            catch (Exception ex)
            {
                // Unlike MoveAndMatch, exceptions here are logged and rethrown instead of being
                // turned into a result.
                Log.WriteExceptionCatch(Name, ex);
                throw ex;
            }

            Log.WriteIfEnabled(LogCategory.TRACE, Name, $"AxisAlignmentWithRotation,RefCellX:{mRefCellX},RefCellY:{mRefCellY} ---<<<");

            return CommandResults.Succeeded;
        }



        #endregion

        #region TraningWaferMap

        /// <summary>
        /// Measures each cell in vCellList against the position predicted from the first cell. The
        /// first cell is located with FindCell near StartX/StartY, and its measured position is
        /// written back into them. Each cell's destination comes from its row and column relative
        /// to StartRow/StartColl and the pitches Height and Width. Cells are updated in place. Only
        /// failing to find the first cell fails the method; per-cell failures and an abort still
        /// return Succeeded.
        /// </summary>
        public ICommandResult TraningWaferMap(TemplateMark markInfo, 
            ref double StartX, ref double StartY, int StartColl, int StartRow, double Width, double Height, ref List<Cell> vCellList)
        {
            Log.WriteIfEnabled(LogCategory.TRACE, Name,
                "TraningWaferMap(TempRz = {0}, StartX = {1}, StartY = {2}, Width = {3}, Height = {4}, StartColl = {5}, StartRow = {6}) --->>>",
                markInfo.Angle, StartX, StartY, Width, Height, StartColl, StartRow);

            ICommandResult result;
           
            double vDestX = 0;
            double vDestY = 0;
            double vRealX = 0;
            double vRealY = 0;

            result = FindCell(markInfo,StartX, StartY, ref vRealX, ref vRealY);
            if (result.Failed)
            {
                Log.WriteIfEnabled(LogCategory.ERROR, Name, "Find first cell failed." + result.ErrorCode);
                return result;
            }

            // Record the real first point position.
            StartX = vRealX;
            StartY = vRealY;

            Log.WriteIfEnabled(LogCategory.DEBUG, Name,
                "###### StartX = {0}, StartY = {1} ######",
                StartX, StartY);


            // isAbortMapTraining is checked before each cell, so an abort stops after the current
            // cell and leaves the later cells untouched.
            foreach (Cell vCell in vCellList)
            { // Mapping each die
                if (!isAbortMapTraining)
                {
                    // 计算下一个标记物的位置   此方法已进行坐标系转换（y反转）
                    vDestX = 0;
                    vDestY = 0;
                    vRealX = vDestX;
                    vRealY = vDestY;
                    // Destinations are computed from the measured first cell, not from the
                    // previous cell, so an error at one cell does not carry into the next.
                    MathLib.CalcTestPositionMoveVectorCartesian(StartRow, StartColl, StartX, StartY, vCell.CellRow, vCell.CellCol,
                        Height, Width, ref vDestX, ref vDestY);

                    Log.WriteIfEnabled(LogCategory.DEBUG, Name,
                        "WaferMap Cord:(StartRow = {0}, StartColl = {1}, StartX = {2}, StartY = {3}, vCell.row = {4}, vCell.coll = {5}, "
                        + "Height = {6}, Width = {7}, vDestX = {8},vDestY = {9} )",
                        StartRow, StartColl, StartX, StartY, vCell.CellRow, vCell.CellCol, Height, Width, vDestX, vDestY);

                    result = FindCell(markInfo,vDestX, vDestY, ref vRealX, ref vRealY);
                    Log.WriteIfEnabled(LogCategory.DEBUG, Name, $"FindCell-EveryCellCord,DestX={vDestX},DestY={vDestY},RealX={vRealX},RealY={vRealY}");
                    if (result.Failed)
                    {
                        Log.WriteIfEnabled(LogCategory.INFO, Name,
                            "Training cell(id:{0},X:{1},Y{2},Col:{3},Row:{4}) failed, please manual adjust.",
                            vCell.CellId, vCell.CellX, vCell.CellY, vCell.CellCol, vCell.CellRow);
                        // A cell that is not found gets zero offsets and keeps its earlier Score,
                        // so it reads as sitting at its predicted spot; the log asks for manual
                        // adjustment.
                        vCell.Celldx = 0;
                        vCell.Celldy = 0;
                    }
                    else
                    {
                        // The offset is measured minus predicted, rounded to 4 decimals. Example:
                        // predicted (5.0, 3.0) and measured (5.01234, 2.99876) give dx 0.0123 and
                        // dy -0.0012. The score is taken from mPRCompoentAlignmentScore right
                        // after FindCell.
                        vCell.Celldx = Math.Round(vRealX - vDestX, 4);
                        vCell.Celldy = Math.Round(vRealY - vDestY, 4);
                        vCell.Score = mPRCompoentAlignmentScore;
                    }

                    Log.WriteIfEnabled(LogCategory.DEBUG, Name, "TraningWaferMap:(id = {0}, vDestX = {1}, vDestY = {2}, " +
                        "vRealX = {3}, vRealY = {4}, dx = {5}, dy = {6})",
                        vCell.CellId, vDestX, vDestY, vRealX, vRealY, vCell.Celldx, vCell.Celldy);

                }
                else
                {
                    Log.WriteIfEnabled(LogCategory.TRACE, Name, "Abort traning wafer map. ---<<<");
                    break;
                }
            }
            Log.WriteIfEnabled(LogCategory.TRACE, Name, "TraningWaferMap ---<<<");

            return CommandResults.Succeeded;
        }


        #endregion

        #endregion
    }
}
