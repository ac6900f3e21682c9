/*
 * Trains and checks where marks and test pads sit on the wafer stage by moving the stage, running
 * pattern matching, and turning matched positions into cell sizes, pad positions and per-pad
 * offsets. FindCell is the shared step. It moves to a nominal point and works out the mark
 * rotation from the stage Rz. It may autofocus, then matches and moves through
 * TestTargetAlignmentAndMove, and it fails unless exactly one mark is found. The training methods
 * call FindCell twice and take absolute differences. VerifyTestPoint relocates the global mark,
 * derives each pad's position per cell through CalcTestPadPosition, and publishes measured offsets
 * as JSON notifications. Fields such as markNo, mZeroRz, mUseMappingResult and
 * mFieldAlignmentSuccess carry state between these calls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Cimetrix.CimControlFramework.Common.Commands;
using Cimetrix.CimControlFramework.Notifications;
using TALTALOR.Common.BaseComponents;
using TALTALOR.RecipeManager.RecipeRepository;
using TALTALOR.PeripheralProxy.CCDIlluminationProxy;
using TALTALOR.PeripheralProxy.CCDProxy;
using PatternRecognitionLibrary;
using TALTALOR.Common.Logging;
using TALTALOR.PeripheralProxy.FSProxy;
using Cimetrix.CimControlFramework.Data;
using TALTALOR.Common.Equipment;
using TALTALOR.Common.Base;
using System.Diagnostics;
using TALTALOR.Common.CoordinateTransfer;
using TALTALOR.Metrology.AF;
namespace TALTALOR.Logical.AL
{
    public partial class Alignment:BaseComponent
    {
        #region "Test Point Training"
        /// <summary>
        /// Finds the reference cell at (StartX, StartY) and builds the mapping grid around the
        /// matched position, not the requested one, before running HorMapping. Invalid points are
        /// interpolated and the CSV is saved only when HorMapping succeeds. The returned result is
        /// HorMapping's, so a failed mapping is reported and nothing is written.
        /// </summary>
        public ICommandResult ExecuteMetrocalWaferStageMapping(TemplateMark markInfo, double StartX, double StartY, double Width, double Height, double WaferRadius, double EdgeExclusion, string csvFileName)
        {            
            ICommandResult result = CommandResults.Succeeded;
            Log.WriteIfEnabled(LogCategory.CTLIB, Name, "ExecuteMetrocalWaferStageMapping(TempRz = {0}, StartX = {1}, StartY = {2}, Width = {3}, Height = {4} ) --->>>",markInfo.Angle, StartX, StartY, Width, Height);

            //Find Reference Cell
            double realx = 0;
            double realy = 0;
            result = FindCell(markInfo, StartX, StartY, ref realx, ref realy);
            if (result.Failed)
            {
                Log.WriteIfEnabled(LogCategory.ERR, Name, "Find Center Cell Failed." + result.ErrorCode);
                return result;
            }

            // Start Mapping
            BuildMappingPoints(realx, realy, Width, Height);

            result = HorMapping(markInfo, WaferRadius, EdgeExclusion);
            if (result.Succeeded)
            {
                InterpolationInvalidPoint(WaferRadius, EdgeExclusion);
                SaveHorMapping(csvFileName);
            }

            Log.WriteIfEnabled(LogCategory.CTLIB, Name, "ExecuteMetrocalWaferStageMapping ---<<<");
            return result;
        }

        /// <summary>
        /// Fills MappingOffset at (currRow, currCol) from a 4-by-4 window that starts at the
        /// current cell and reaches three cells toward the centre cell on each axis. Only cells
        /// already marked valid contribute. X offsets are fitted against X positions and Y offsets
        /// against Y positions in two separate straight-line fits. The cell becomes valid only if
        /// both fits pass LinearInterpolation's residual check; otherwise it is left untouched.
        /// </summary>
        private void GetOffsetFromNeighbours(int centerRow, int centerCol, int currRow, int currCol, PointVector[,] MappingPoints, ref PointVector[,] MappingOffset)
        {
            List<double> XSeries = new List<double>();
            List<double> YSeries = new List<double>();
            List<double> offsetXSeries = new List<double>();
            List<double> offsetYSeries = new List<double>();

            // A cell at or past the centre looks back toward lower indices (-1), and one before it
            // looks forward (+1). Example: centre (5,5) and current (8,2) give rowDir -1 and
            // colDir +1, so rows 5..8 and columns 2..5 are scanned. Every index in that window
            // must lie inside both arrays.
            int colDir = (currCol >= centerCol) ? -1 : 1;
            int rowDir = (currRow >= centerRow) ? -1 : 1;

            int firstRow = Math.Min(currRow, currRow + rowDir * 3);
            int lastRow = Math.Max(currRow, currRow + rowDir * 3);
            int firstCol = Math.Min(currCol, currCol + colDir * 3);
            int lastCol = Math.Max(currCol, currCol + colDir * 3);

            // The current cell is inside the window, so if it is already valid, its own offset
            // joins the fit.
            for (int r = firstRow; r <= lastRow; r++)
            {
                for (int c = firstCol; c <= lastCol; c++)
                {
                    if (MappingOffset[r, c].valid)
                    {
                        XSeries.Add(MappingPoints[r, c].x);
                        YSeries.Add(MappingPoints[r, c].y);
                        offsetXSeries.Add(MappingOffset[r, c].x);
                        offsetYSeries.Add(MappingOffset[r, c].y);
                    }
                }
            }

            double offsetX = 0, offsetY = 0;
            bool validx = false, validy = false;
            validx = LinearInterpolation(XSeries, offsetXSeries, MappingPoints[currRow, currCol].x, ref offsetX);
            validy = LinearInterpolation(YSeries, offsetYSeries, MappingPoints[currRow, currCol].y, ref offsetY);

            if (validx && validy)
            {
                MappingOffset[currRow, currCol].x = offsetX;
                MappingOffset[currRow, currCol].y = offsetY;
                MappingOffset[currRow, currCol].valid = true;
            }
        }

        /// <summary>
        /// Fits Y = a*X + b by ordinary least squares over the paired series, writes the fitted
        /// value at X0 into Y0, and returns true only when the residual spread is below 0.02. Y0 is
        /// written even when the result is false. Example: (0,0),(1,1),(2,2),(3,3) give averages
        /// 1.5 and sigmaXY = sigmaXX = 5, so a = 1 and b = 0. The residuals are zero, so Y0 = X0
        /// and the result is true.
        /// </summary>
        private bool LinearInterpolation(List<double> XSeries, List<double> YSeries, double X0, ref double Y0)
        {
            bool result = false;
            double a, b;
            double DeltaY = 0;
            double averageX = 0, averageY = 0;
            double sigmaXY = 0, sigmaXX = 0;
            // Only YSeries.Count pairs are read, so XSeries must be at least that long.
            for (int i = 0; i < YSeries.Count; i++)
            {
                averageX += XSeries[i];
                averageY += YSeries[i];
            }
            // An empty series divides zero by zero here, which makes the averages and Y0 NaN. NaN
            // then fails the 0.02 comparison, so false is returned.
            averageX = averageX / YSeries.Count;
            averageY = averageY / YSeries.Count;
            for (int i = 0; i < YSeries.Count; i++)
            {
                sigmaXY += (XSeries[i] - averageX) * (YSeries[i] - averageY);
                sigmaXX += (XSeries[i] - averageX) * (XSeries[i] - averageX);
            }

            // If every X is equal, sigmaXY and sigmaXX are both zero, so a, b and Y0 become NaN
            // and the check below returns false.
            a = sigmaXY / sigmaXX;
            b = averageY - a * averageX;
            Y0 = a * X0 + b;

            double SSE = 0, sampleCount = YSeries.Count, paramCount = 2.0;
            for (int i = 0; i < YSeries.Count; i++)
            {
                double exfval = a * XSeries[i] + b;
                SSE += (YSeries[i] - exfval) * (YSeries[i] - exfval);
            }
            // The divisor is the sample count minus three (two fitted parameters plus one). With
            // four samples SSE is divided by 1. With three it is divided by zero, giving NaN or
            // infinity and therefore false.
            SSE = SSE / (sampleCount - paramCount - 1.0);
            DeltaY = Math.Sqrt(SSE);

            // DeltaY is the root of that scaled error, in the same units as the Y series.
            if (DeltaY < 0.02)
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Verify if the sampled points position is in spec when site definition base mapping
        /// </summary>
        /// <param name="WaferMapInfo">WaferMap information</param>
        /// <param name="PatternMsg">Pattern marks</param>
        /// <param name="Diameter">Wafer diameter</param>
        /// <returns>Verify result</returns>
        public ICommandResult VerifyTestPoint(WaferMap WaferMapInfo, ref PattenMessage PatternMsg, TemplateMark GlobalMark, double CellWidth, double CellHeight, double Diameter, bool OnlyCalcMappingOffset)
        {
            // Relocates the global mark at its stored reference position, then handles every test
            // pad in every selected cell. For each pair it computes the nominal position, may
            // match the pad on the stage, and publishes the measured-minus-nominal offset through
            // mPublisher. A failed reference search throws instead of returning a failed result.
            // With OnlyCalcMappingOffset set, the stage is not moved for pads, and each published
            // offset is the mapping offset from CalcTestPadPosition.
            ICommandResult result = CommandResults.Succeeded;
            Log.WriteIfEnabled(LogCategory.CTLIB, Name, "VerifyTestPoint() --->>>");
            double firstRealX = 0;
            double firstRealY = 0;
            //Find Reference Cell
            result = FindCell(GlobalMark, GlobalMark.RefPosX, GlobalMark.RefPosY, ref firstRealX, ref firstRealY);
            if (result.Failed)
            {
                string message = "Find first cell failed." + result.ErrorCode;
                Log.WriteIfEnabled(LogCategory.ERR, Name, message);
                throw new Exception(message);
            }
            // Update Calculated GMark Refpos to use from this point.
            GlobalMark.RefPosX = firstRealX;
            // From here on, CalcTestPadPosition in the loop below uses the matched position as the
            // global mark origin.
            GlobalMark.RefPosY = firstRealY;
            // One MarkOffset instance is reused for every pad and cell. Each notification carries
            // a JSON string made just before posting, so later changes to the instance do not
            // alter messages already sent.
            Film.MarkOffset markOffset = new Film.MarkOffset();
            foreach (var testpad in PatternMsg.TestPadMarks)
            {
                foreach (var vCell in WaferMapInfo.SelectCell.Cells)
                {
                    // The abort check runs before each pad-and-cell step. An abort leaves the
                    // offsets published so far in place and still reports success.
                    if (isAbortMapTraining) // If abort map training, not check testpad anymore.
                    {
                        Log.WriteIfEnabled(LogCategory.CTLIB, Name, "Abort testpoint verification. ---<<<");
                        return CommandResults.Succeeded;
                    }
                    // 1. Calculate nominal position without mapping
                    double nominalX = 0, nominalY = 0, nominalWithMappingX = 0, nominalWithMappingY = 0, realMarkX = 0, realMarkY = 0;
                    CalcTestPadPosition(vCell, GlobalMark, testpad, WaferMapInfo, CellWidth, CellHeight, ref nominalX, ref nominalY, ref nominalWithMappingX, ref nominalWithMappingY);
                    // 2. Search real point center position
                    if (!OnlyCalcMappingOffset)
                    {
                        // markNo is the class field, so this call may also change the count that
                        // FindRefCell and other methods read.
                        result = MoveAndMatch(testpad, nominalWithMappingX, nominalWithMappingY, ref realMarkX, ref realMarkY, ref markNo);
                    }
                    else
                    {
                        // Without a stage search, the measured position is the mapped nominal one,
                        // so the offset below reduces to the mapping offset.
                        realMarkX = nominalWithMappingX;
                        realMarkY = nominalWithMappingY;
                    }
                    Log.WriteIfEnabled(LogCategory.INF, Name, "VerifyTestPoint:MarkId:{0}, vNominalX:{1}, vNominalY:{2}, vMarkPosX:{3}, vMarkPosY:{4}, Row{5}, Col:{6},GmarkX:{7},GmarkY:{8},NominalWithMappingX:{9},NominalWithMappingY:{10}. ---<<<", testpad.Id, nominalX, nominalY, realMarkX, realMarkY, vCell.CellRow, vCell.CellCol,firstRealX,firstRealY,nominalWithMappingX,nominalWithMappingY);
                    // A pad whose mark is not found (NoPattern) publishes its mapping offset; any other
                    // failure, such as a failed move, ends the verification without publishing.
                    if (result.Failed && !result.ErrorCode.Equals("NoPattern"))
                    {
                        // With OnlyCalcMappingOffset set, result still holds the successful
                        // FindCell result, so this branch never stops the loop.
                        Log.WriteIfEnabled(LogCategory.WRN, Name, "VerifyTestPoint Failed(ErrorCode:{0}, Ignore.). ---<<<", result.ErrorCode);
                        return result;
                    }
                    // 3. Publish testpad offset to PMA
                    markOffset.TemplateMarkId = testpad.Id;
                    markOffset.TemplateMarkName = testpad.MarkName;
                    markOffset.CellId = vCell.Id;
                    markOffset.CellSeq = vCell.CellId;
                    // Offsets are measured against the unmapped nominal position and rounded to
                    // four decimals. Example: real 12.34567 against nominal 12.3 gives 0.04567,
                    // which rounds to 0.0457.
                    markOffset.Offset.X = Math.Round(realMarkX - nominalX, 4);
                    markOffset.Offset.Y = Math.Round(realMarkY - nominalY, 4);

                    // An axis offset larger than 1 in magnitude is published as 0 rather than
                    // clipped. Example: real 10.5 against nominal 9.2 gives 1.3, which becomes 0.
                    // If a NoPattern result leaves realMarkX at its initial 0, the offset is
                    // -nominalX, which is zeroed whenever |nominalX| exceeds 1.
                    if (Math.Abs(markOffset.Offset.X) > 1)
                        markOffset.Offset.X = 0;

                    if (Math.Abs(markOffset.Offset.Y) > 1)
                        markOffset.Offset.Y = 0;

                    Log.WriteIfEnabled(LogCategory.INF, Name, "VerifyTestPoint:MarkId:{0}, OffsetX:{1}, OffsetY:{2}. ---<<<", testpad.Id, markOffset.Offset.X, markOffset.Offset.Y);
                    // Posted under mVerifyTestPad, with the serialized markOffset as the payload.
                    mPublisher.PostNotification(mVerifyTestPad, JsonHelper.SerializeObject(markOffset));
                }
            }
            Log.WriteIfEnabled(LogCategory.CTLIB, Name, "VerifyTestPoint() ---<<<");
            // Returns the last MoveAndMatch result. This can be a NoPattern failure from the final
            // pad even though every offset was published.
            return result;
        }

        /// <summary>
        /// Looks up the stored offset for a cell and pad in MarkOffsets, and leaves (0,0) when
        /// nothing matches. The cell is compared with CellSeq, which VerifyTestPoint fills from the
        /// cell's CellId. An entry with TemplateMarkId 0 matches any pad. The scan does not stop at
        /// a match, so when several entries fit, the last one in the collection wins.
        /// </summary>
        public void GetTestPadOffset(string CellId, long PadId, ObservableCollection<TALTALOR.RecipeManager.RecipeRepository.Film.MarkOffset> MarkOffsets, ref PointVector PadOffset)
        {
            Log.WriteIfEnabled(LogCategory.CTLIB, Name, "VerifyTestPoint() ---<<<");
            PadOffset.x = 0.0;
            PadOffset.y = 0.0;
            foreach (var testpadoffset in MarkOffsets)
            {
                if (CellId.Equals(testpadoffset.CellSeq) && (PadId == testpadoffset.TemplateMarkId || testpadoffset.TemplateMarkId == 0))
                {
                    PadOffset.x = testpadoffset.Offset.X;
                    PadOffset.y = testpadoffset.Offset.Y;
                    Log.WriteIfEnabled(LogCategory.INF, Name, "TestPadOffset:(CellId:{0}, offset x:{2}, PatternId:{1}, offset y:{3}) ---", testpadoffset.CellId, testpadoffset.TemplateMarkId, PadOffset.x, PadOffset.y);
                }
            }
        }

        /// <summary>
        /// Calculate point position based on RowCol and cell size and particle
        /// </summary>
        /// <param name="GlobalMark">Reference mark</param>
        /// <param name="TestTargetMark">Test point mark</param>
        /// <param name="WaferMapInfo">WaferMap information</param>
        /// <param name="CellWidth">cell width information</param>
        /// <param name="CellHeight">cell height information</param>
        /// <param name="NominalX">Without mapping</param>
        /// <param name="NominalY"></param>
        /// <param name="NominalWithMappingX">[ret]particle position with earlier mapping</param>
        /// <param name="NominalWithMappingY"></param>
        private void CalcTestPadPosition(Cell vCell, TemplateMark GlobalMark, TemplateMark TestTargetMark, WaferMap WaferMapInfo, double CellWidth, double CellHeight, ref double NominalX, ref double NominalY, ref double NominalWithMappingX, ref double NominalWithMappingY)
        {

            // Computes a pad's nominal stage position in a given cell from the global mark's row,
            // column and reference position plus the cell pitch, then adds the pad's in-cell
            // offset for its corner type. When mapping data exists, GetMappingOffset supplies a
            // correction that gives the mapped position. Otherwise both outputs are the same
            // nominal point and a warning is logged.
            Log.WriteIfEnabled(LogCategory.INF, Name, "CalcTestPadPosition[GlobalMark:(Row:{0},Col:{1}),(x:{2},y:{3}),(refX:{4},refY:{5}), (TargetRow:{6},TargetCol:{7})] --->>>", GlobalMark.MarkRow, GlobalMark.MarkCol, GlobalMark.RefPosX, GlobalMark.RefPosY, mRefCellX, mRefCellY, vCell.CellRow, vCell.CellCol);
            // 1. Calculate nominal position without mapping
            double nominalGMarkX = 0, nominalGMarkY = 0;
            MathLib.CalcTestPositionMoveVectorCartesian(GlobalMark.MarkRow, GlobalMark.MarkCol, GlobalMark.RefPosX, GlobalMark.RefPosY, vCell.CellRow, vCell.CellCol, CellHeight, CellWidth, ref nominalGMarkX, ref nominalGMarkY);
            NominalX = 0; NominalY = 0;
            double vTestPointOffsetX = 0, vTestPointOffsetY = 0;
            // 2. Calculate the offset of particle mark to origin mark.
            switch (TestTargetMark.PositionType)
            {
                case PositionTypeEnum.LEFT_TOP:
                    vTestPointOffsetX = TestTargetMark.OffsetX;
                    vTestPointOffsetY = TestTargetMark.OffsetY;
                    break;
                case PositionTypeEnum.LEFT_BOTTON:
                    vTestPointOffsetX = TestTargetMark.OffsetX;
                    vTestPointOffsetY = CellHeight - TestTargetMark.OffsetY;
                    break;

                case PositionTypeEnum.RIGHT_TOP:
                    vTestPointOffsetX = CellWidth - TestTargetMark.OffsetX;
                    vTestPointOffsetY = TestTargetMark.OffsetY;
                    break;
                case PositionTypeEnum.RIGHT_BOTTON:
                    vTestPointOffsetX = CellWidth - TestTargetMark.OffsetX;
                    vTestPointOffsetY = CellHeight - TestTargetMark.OffsetY;
                    break;
                default:
                    break;
            }
            NominalX = nominalGMarkX + vTestPointOffsetX;
            NominalY = nominalGMarkY + vTestPointOffsetY;
            NominalWithMappingX = NominalX;
            NominalWithMappingY = NominalY;
            // 3. interpolate offset based on neighbors and mapping
            if (WaferMapInfo.TrainingMark != null && WaferMapInfo.CellCollection != null && WaferMapInfo.CellCollection.Cells.Count > 0)
            {
                PointVector NominalPosition = new PointVector(NominalX, NominalY);
                // The reference point is the nominal global mark shifted by
                // WaferMapInfo.TrainingMark's offset, so the correction is looked up relative to
                // that mark's place in the cell.
                PointVector RefMarkPositon = new PointVector(nominalGMarkX + WaferMapInfo.TrainingMark.OffsetX, nominalGMarkY + WaferMapInfo.TrainingMark.OffsetY);

                PointVector MappingOffset = new PointVector();
                GetMappingOffset(NominalPosition, RefMarkPositon, vCell, CellHeight, CellWidth, WaferMapInfo.CellCollection.Cells, ref MappingOffset);

                NominalWithMappingX = NominalX + MappingOffset.x;
                NominalWithMappingY = NominalY + MappingOffset.y;
                Log.WriteIfEnabled(LogCategory.CTLIB, Name, "CalcTestPadPosition[(NominalGMarkX:{0},NominalGMarkY:{1}),(NominalX:{2},NominalY:{3}), (MappingOffsetX:{4},MappingOffsetY:{5}), (NominalWithMappingX:{6},NominalWithMappingY:{7}] ---<<<",
                                                                            nominalGMarkX, nominalGMarkY, NominalX, NominalY, MappingOffset.x, MappingOffset.y, NominalWithMappingX, NominalWithMappingY);
            }
            else
            {
                Log.WriteIfEnabled(LogCategory.WRN, Name, "Mapping info error, Ignore.");
            }
        }

        /// <summary>
        /// Training cell width and height
        /// </summary>
        /// <param name="markInfo">reference point mark</param>
        /// <param name="Width">reference point and second point offset width</param>
        /// <param name="Height">reference point and second point offset height</param>
        /// <param name="width">reference to second point width</param>
        /// <param name="height">reference to second point height</param>
        /// <returns></returns>
        public ICommandResult TraningCellSize(TemplateMark markInfo, double StartX, double StartY, double Width, double Height, ref double width, ref double height)
        {
            // Measures the cell pitch by matching the same mark at the start point and at a point
            // Width and Height away. The result is the absolute difference of the two matched
            // positions, rounded to four decimals. Both searches go through FindCell. If either
            // fails or finds zero or several marks, that failure is returned and width and height
            // stay unchanged.
            Log.WriteIfEnabled(LogCategory.CTLIB, Name, "TraningCellSize(TempRz = {0}, StartX = {1}, StartY = {2}, Width = {3}, Height = {4}) ---<<<", markInfo.Angle, StartX, StartY, Width, Height);
            ICommandResult result;
            //First point
            double RealX = 0;
            double RealY = 0;
            result = FindCell(markInfo, StartX, StartY, ref RealX, ref RealY);
            if (result.Failed)
            {
                Log.WriteIfEnabled(LogCategory.ERR, Name, "Find First Cell failed." + result.ErrorCode);
                return result;
            }

            //Second point
            double TarX = StartX + Width;
            double TarY = StartY + Height;
            if (TarX > 145) TarX = StartX - Width;
            if (TarY > 145) TarY = StartY - Height;
            double RealX1 = 0;
            double RealY1 = 0;
            result = FindCell(markInfo, TarX, TarY, ref RealX1, ref RealY1);
            if (result.Failed)
            {
                Log.WriteIfEnabled(LogCategory.ERR, Name, "Find Second Cell failed." + result.ErrorCode);
                return result;
            }

            //Calculate cell size
            width = Math.Round(Math.Abs(RealX - RealX1),4);
            height = Math.Round(Math.Abs(RealY - RealY1),4);

            Log.WriteIfEnabled(LogCategory.TRC, Name, "TraningCellSize Complete(Width:{0}, Height:{1})", width, height);
            Log.WriteIfEnabled(LogCategory.CTLIB, Name, "TraningCellSize Complete() ---<<<");
            return CommandResults.Succeeded;
        }

        /// <summary>
        /// Training the position of particle point
        /// </summary>
        public ICommandResult TraningTestPointPos(TemplateMark GMarkInfo, double StartX, double StartY, double Width, double Height, PositionTypeEnum PosType, TemplateMark PadInfo, ref double TrainedPosX, ref double TrainedPosY)
        {
            // Trains a pad's in-cell position. The global mark is matched at the start point, then
            // the pad is searched at the start point shifted by its current corner offset. The
            // distance between the two matches is converted back into an offset from the corner
            // named by PosType. Width and Height act as the cell size here, not as a step to
            // another cell.
            Log.WriteIfEnabled(LogCategory.CTLIB, Name, "TraningTestPointPos ---<<<");
            ICommandResult result;
            double RealX0 = 0;
            double RealY0 = 0;
            result = FindCell(GMarkInfo, StartX, StartY, ref RealX0, ref RealY0);
            if (result.Failed)
            {
                Log.WriteIfEnabled(LogCategory.ERR, Name, "Training TestPoint position failed." + result.ErrorCode);
                return result;
            }

            // Uses the same corner convention as CalcTestPadPosition, but applied to the requested
            // StartX/StartY rather than to the matched global mark position.
            switch (PosType)
            {
                case PositionTypeEnum.LEFT_TOP:
                    StartX += PadInfo.OffsetX;
                    StartY += PadInfo.OffsetY;
                    break;
                case PositionTypeEnum.LEFT_BOTTON:
                    StartX += PadInfo.OffsetX;
                    StartY += Height - PadInfo.OffsetY;
                    break;
                case PositionTypeEnum.RIGHT_TOP:
                    StartX += Width - PadInfo.OffsetX;
                    StartY += PadInfo.OffsetY;
                    break;
                case PositionTypeEnum.RIGHT_BOTTON:
                    StartX += Width - PadInfo.OffsetX;
                    StartY += Height - PadInfo.OffsetY;
                    break;
                default:
                    break;
            }

            double RealX1 = 0;
            double RealY1 = 0;
            result = FindCell(PadInfo, StartX, StartY, ref RealX1, ref RealY1);
            if (result.Failed)
            {
                Log.WriteIfEnabled(LogCategory.ERR, Name, "Training TestPoint position failed." + result.ErrorCode);
                return result;
            }
            // These are absolute distances from the matched global mark to the matched pad.
            // Example: RIGHT_TOP with Width 10 and OffsetX 2 searches at StartX + 8. A match 8.01
            // away gives TrainedPosX = 10 - 8.01 = 1.99.
            double posX = Math.Abs(RealX0 - RealX1);
            double posY = Math.Abs(RealY0 - RealY1);
            switch (PosType)
            {
                case PositionTypeEnum.LEFT_TOP:
                    TrainedPosX = posX;
                    TrainedPosY = posY;
                    break;
                case PositionTypeEnum.LEFT_BOTTON:
                    TrainedPosX = posX;
                    TrainedPosY = Height - posY;
                    break;
                case PositionTypeEnum.RIGHT_TOP:
                    TrainedPosX = Width - posX;
                    TrainedPosY = posY;
                    break;
                case PositionTypeEnum.RIGHT_BOTTON:
                    TrainedPosX = Width - posX;
                    TrainedPosY = Height - posY;
                    break;
                // For an unlisted PosType, the caller's incoming TrainedPosX/TrainedPosY are only
                // rounded.
                default:
                    break;
            }

            TrainedPosX = Math.Round(TrainedPosX, 4);
            TrainedPosY = Math.Round(TrainedPosY, 4);
            Log.WriteIfEnabled(LogCategory.TRC, Name, "TraningTestPointPos Complete(TrainedPosX:{0}, TrainedPosY:{1}) ---<<<", TrainedPosX, TrainedPosY);

            Log.WriteIfEnabled(LogCategory.CTLIB, Name, "TraningTestPointPos Complete ---<<<");
            return CommandResults.Succeeded;
        }
        #endregion

        /// <summary>
        /// For board edge mapping
        /// Move to the target position and search the ref point mark there.
        /// </summary>
        /// <param name="markInfo">ref point mark</param>
        /// <param name="X">target position in x axis</param>
        /// <param name="Y">target position in y axis</param>
        /// <returns>the real position of target position</returns>
        public ICommandResult FindCell(TemplateMark markInfo, double X, double Y, ref double RealX, ref double RealY)
        {
            // Moves to (X, Y), matches markInfo at the rotation expected from the current stage
            // Rz, and returns the matched position through RealX/RealY. Success needs exactly one
            // mark. After GetWaferCoordNow, both coordinates must also be within ±155.
            Log.WriteIfEnabled(LogCategory.CTLIB, Name, "FindCell ---<<<");
            ICommandResult result;
            int markCount = 0;

            result = Move2PointAbs(X, Y, 0);
            if (result.Succeeded)
            {
                // Get current Rz
                double curRz = (double)mWaferStage.mRzActualPosition.Value;
                // Stage Rz is taken relative to mZeroRz and passed through MathLib's range
                // helpers. The rotation given to matching is the mark's angle minus that relative
                // Rz, minus the camera's CCDRotation. A difference under 0.01 is set to 0 before
                // the camera correction, so a nonzero CCDRotation still reaches the matcher.
                double rzFromZero = curRz - mZeroRz;
                MathLib.StdRz0ToN360(ref rzFromZero);
                double rotation = markInfo.Angle - rzFromZero;
                MathLib.StdRzN360ToP360(ref rotation);
                if (Math.Abs(rotation) < 0.01) rotation = 0;
                // Compens cpuler rotation
                rotation -= mCCDInfo.CCDRotation;
                //after moving to position,do autofocus and then do one shot pattern match.
                if (!mUseMappingResult) // if use mapping result, do not need autofocus again.
                    result = mAutoFocus.CoarseAutoFocusAutomaticJudgment("").WaitForCompletion();
                result = TestTargetAlignmentAndMove(markInfo, rotation, ref RealX, ref RealY, ref markCount);
            }

            // A failed move never sets markCount. It therefore reaches the markCount == 0 check
            // below and is reported as a missing mark at the requested X and Y.
            if (result.Succeeded && markCount != 0)
            {
                //Check the cell col and row
                double waferRz = 0;
                double waferR = 0;
                // RealX and RealY are passed by ref to GetWaferCoordNow. The 155 limit and the
                // values the caller receives use whatever it leaves in them.
                GetWaferCoordNow(ref RealX, ref RealY, ref waferRz, ref waferR);
                if (Math.Abs(RealX) > 155 || Math.Abs(RealY) > 155)
                    return CommandResults.Failed("Cell col or row error." + "X:" + RealX.ToString() + " Y:" + RealY.ToString());
            }

            // No mark found is a failure even when every step above succeeded. Several marks, or
            // a failed move to the one found, fail as well.
            if(markCount==0)
            {
                return CommandResults.Failed("Can not find mark, Ignore(X = {0}, Y = {1}).", X, Y);
            }
            if (markCount > 1)
                return CommandResults.Failed("Find more than one mark.");
            Log.WriteIfEnabled(LogCategory.CTLIB, Name, "FindCell ---<<<");
            return result;
        }

        /// <summary>
        /// Searches for a single reference mark starting at (startCellX, startCellY). While no mark
        /// is seen, it steps through positions from CalcSearchPos for up to markInfo.PRSearchStep
        /// attempts. The count lives in the class field markNo, so with PRSearchStep at 0 or below
        /// the loop does not run and the checks after it read whatever markNo already held.
        /// </summary>
        public ICommandResult FindRefCell(TemplateMark markInfo, double startCellX, double startCellY, ref double RealX, ref double RealY)
        {
            // find first cell and adjust Rz.Then repeat for few times for test...
            ICommandResult result = null;
            int searchTimes = 0;
            result = Move2PointAbs(startCellX, startCellY, 0);
            if (result.Failed)
            {
                Log.WriteIfEnabled(LogCategory.ERR, Name, result.ErrorCode);
                return result;
            }
            bool bshot = false;
            while (searchTimes < markInfo.PRSearchStep)
            {
                double rotation = 0;
                CalcCurRotation(markInfo.Angle, mZeroRz, ref rotation);
                result = GetImgDataAndMatching(markInfo, rotation, ref markNo, "");

                if (result.Failed)
                {
                    Log.WriteIfEnabled(LogCategory.ERR, Name, result.ErrorCode);
                    return result;
                }
                if (markNo == 1)
                {
                    bshot = true;
                    break;
                }
                else if (markNo > 1)
                {
                    break;
                }
                else
                {
                    // Each miss advances searchTimes before the next position is chosen, so
                    // CalcSearchPos receives 1 for the first retry, 2 for the second, and so on.
                    // Running out of attempts with no mark leaves markNo at 0, and the search
                    // fails below.
                    searchTimes++;
                    CalcSearchPos(searchTimes, ref startCellX, ref startCellY);
                    result = Move2PointAbs(startCellX, startCellY, 0);

                }
            }

            // More than one mark fails. A single mark is moved to and matched a second time, which
            // must find it alone again, and the final RealX/RealY come from that second match.
            if (!bshot && markNo > 1)
            {
                Log.WriteIfEnabled(LogCategory.ERR, Name, "Find more than one mark.");
                return CommandResults.Failed("Find more than one mark.");
            }
            else if (markNo == 0)
            {
                Log.WriteIfEnabled(LogCategory.ERR, Name, "Can not find mark.");
                return CommandResults.Failed("Can not find mark.");
            }
            else
            {
                // The match position is read from mPRCompoentCoordinateX/Y right after matching.
                // CalcMarkCartesianCord turns it into RealX/RealY and a rotation, which the move
                // below also applies.
                double markX = mPRCompoentCoordinateX;
                double markY = mPRCompoentCoordinateY;
                double markRotation = 0;
                CalcMarkCartesianCord(markX, markY, ref RealX, ref RealY, ref markRotation);
                Log.WriteIfEnabled(LogCategory.INF, Name, $"FindRefCell-First,startCellX={startCellX},startCellY={startCellY},RealX={RealX},RealY={RealY}");
                result = Move2PointAbs(RealX, RealY, markRotation);
                if (result.Failed)
                {
                    Log.WriteIfEnabled(LogCategory.ERR, Name, result.ErrorCode);
                    return result;
                }

                double rotation = 0;
                CalcCurRotation(markInfo.Angle, mZeroRz, ref rotation);
                result = GetImgDataAndMatching(markInfo, rotation, ref markNo, "");
                if (result.Failed)
                {
                    Log.WriteIfEnabled(LogCategory.ERR, Name, result.ErrorCode);
                    return result;
                }
                if (markNo != 1)
                {
                    Log.WriteIfEnabled(LogCategory.ERR, Name, "Second match found {0} marks.", markNo);
                    return CommandResults.Failed(markNo > 1 ? "Find more than one mark." : "Can not find mark.");
                }

                markX = mPRCompoentCoordinateX;
                markY = mPRCompoentCoordinateY;
                CalcMarkCartesianCord(markX, markY, ref RealX, ref RealY, ref markRotation);
                Log.WriteIfEnabled(LogCategory.INF, Name, $"FindRefCell-Second,startCellX={startCellX},startCellY={startCellY},RealX={RealX},RealY={RealY}");
                return result;
            }

        }

        /// <summary>
        /// For cell test point alignment
        /// Match the target mark in the current image and move to it.
        /// </summary>
        /// <param name="markInfo">target mark</param>
        /// <param name="rotation">mark rotation</param>
        /// <param name="markNo">number of marks found</param>
        /// <returns></returns>
        public ICommandResult TestTargetAlignmentAndMove(TemplateMark markInfo, double rotation, ref double cordX, ref double cordY, ref int markNo, int fromPixX = 0, int fromPixY = 0)
        {
            // Matches markInfo in the current image and, only if the match call itself succeeds,
            // calls JudgeMoveAndSaveMessage to move. A successful call that found zero or several
            // marks still goes on to that call; callers such as FindCell judge markNo afterwards.
            // Two stopwatches time matching and moving separately for the log.
            Log.WriteIfEnabled(LogCategory.CTLIB, Name, "TestTargetAlignmentAndMove --->>>");

            ICommandResult result = CommandResults.Succeeded;
            // calculate move x y time for share

            Stopwatch stopWatch = new Stopwatch();
            Stopwatch watchMove = new Stopwatch();
            stopWatch.Start();
            result = TestTargetAlignment(markInfo, rotation, ref markNo);
            // Speed up: To reduce the throughput time, if the matching failed, then we don't move.
            if (result.Failed)
            {
                // On this path stopWatch has not been stopped, so Elapsed is read while it is
                // still running.
                Log.WriteIfEnabled(LogCategory.ERR, Name, "FieldAlignment Alignment Consume Time:{0}ms", (stopWatch.Elapsed.TotalMilliseconds).ToString());
                return result;
            }
            else
            {
                stopWatch.Stop();
                watchMove.Start();
                result = JudgeMoveAndSaveMessage(false, true, false);
                watchMove.Stop();
                Log.WriteIfEnabled(LogCategory.INF, Name, "FieldAlignment TemplateMatch Consume Time:{0}ms", stopWatch.Elapsed.TotalMilliseconds.ToString());
                Log.WriteIfEnabled(LogCategory.INF, Name, "FieldAlignment MoveToDestPoint Consume Time:{0}ms", watchMove.Elapsed.TotalMilliseconds.ToString());

                Log.WriteIfEnabled(LogCategory.CTLIB, Name, "TestTargetAlignmentAndMove ---<<<");
                return result;
            }
        }
        /// <summary>
        /// Runs one GetImgDataAndMatching call under the "FieldAlignment" tag and reports the mark
        /// count through markNo. mFieldAlignmentSuccess is cleared first and set only when exactly
        /// one mark is found. A failed call, or a count of zero or several, leaves it false. The
        /// count is logged but never turns a successful match result into a failure.
        /// </summary>
        public ICommandResult TestTargetAlignment(TemplateMark markInfo, double rotation, ref int markNo)
        {
            Log.WriteIfEnabled(LogCategory.CTLIB, Name, "TestTargetAlignment --->>>");
            ICommandResult result = CommandResults.Succeeded;

            mFieldAlignmentSuccess = false;
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();
            result = GetImgDataAndMatching(markInfo, rotation, ref markNo, "FieldAlignment");
            stopWatch.Stop();
            Log.WriteIfEnabled(LogCategory.INF, "Alignment", "FieldAlignment Alignment Consume Time:{0}ms", (stopWatch.Elapsed.TotalMilliseconds).ToString());
            if (result.Failed)
                Log.WriteIfEnabled(LogCategory.ERR, Name, result.ErrorCode);
            else
            {
                if (markNo > 1)
                    Log.WriteIfEnabled(LogCategory.ERR, Name, "Find more than one mark.");
                if (markNo == 0)
                    Log.WriteIfEnabled(LogCategory.WRN, Name, "Can not find mark,Ignore.");
                if(markNo==1)
                    mFieldAlignmentSuccess = true;
            }
            Log.WriteIfEnabled(LogCategory.CTLIB, Name, "TestTargetAlignment ---<<<");
            return result;
        }
    }
}
