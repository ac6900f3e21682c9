using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

using Cimetrix.CimControlFramework.Common.Commands;

using TALTALOR.Common.Base;
using TALTALOR.Common.BaseComponents;
using TALTALOR.Common.CoordinateTransfer;
using TALTALOR.Common.Equipment;
using TALTALOR.Common.Logging;
using TALTALOR.RecipeManager.RecipeRepository;

namespace TALTALOR.Logical.AL
{
    public partial class Alignment : BaseComponent
    {
        #region Stage Mapping (horizontal mapping)

        #region Mapping grid
        /// <summary>
        /// Half the stage travel covered by the mapping grid, in mm. The grid holds every point
        /// of the cell pitch around the reference cell that stays within +-this value in X and Y.
        /// </summary>
        private const double mStageMappingHalfRange = 150.0;

        /// <summary>
        /// Grid row and column of the reference cell the grid was built around. Rows run from the
        /// largest Y (row 0) downward, columns from the smallest X (column 0) to the right, the
        /// same way cell rows and columns run on the wafer map.
        /// </summary>
        private int mMappingCenterRow = 0;
        private int mMappingCenterCol = 0;

        /// <summary>
        /// Builds the nominal mapping grid with pitch width x height around the found reference
        /// cell (x, y). Every point x + i*width, y + j*height that stays within the stage range
        /// becomes a grid point; offsets and scores get the same size and start invalid.
        /// A new grid replaces any loaded mapping, so mapping is off (mHorMappingDataValid false)
        /// until a mapping file is loaded again; moves made while training are therefore raw.
        /// </summary>
        private void BuildMappingPoints(double x, double y, double width, double height)
        {
            Log.WriteIfEnabled(LogCategory.CTLIB, Name, "BuildMappingPoints(X = {0}, Y = {1}, Width = {2}, Height = {3}) --->>>", x, y, width, height);

            double pitchX = Math.Abs(width);
            double pitchY = Math.Abs(height);

            // Multipliers i (X) and j (Y) that keep the point within the range. The small
            // tolerance keeps a point that lands on the limit itself.
            const double eps = 1e-9;
            int iMin = (int)Math.Ceiling((-mStageMappingHalfRange - x) / pitchX - eps);
            int iMax = (int)Math.Floor((mStageMappingHalfRange - x) / pitchX + eps);
            int jMin = (int)Math.Ceiling((-mStageMappingHalfRange - y) / pitchY - eps);
            int jMax = (int)Math.Floor((mStageMappingHalfRange - y) / pitchY + eps);

            int cols = iMax - iMin + 1;
            int rows = jMax - jMin + 1;

            mHorMappingDataValid = false;
            mMappingPoints = new PointVector[rows, cols];
            mMappingOffset = new PointVector[rows, cols];
            mMatchScore = new double[rows, cols];

            for (int row = 0; row < rows; row++)
            {
                int j = jMax - row;
                for (int col = 0; col < cols; col++)
                {
                    int i = iMin + col;
                    mMappingPoints[row, col] = new PointVector(x + i * pitchX, y + j * pitchY);
                    mMappingOffset[row, col] = new PointVector();
                }
            }

            mMappingCenterRow = jMax;
            mMappingCenterCol = -iMin;

            Log.WriteIfEnabled(LogCategory.CTLIB, Name, "BuildMappingPoints(Rows = {0}, Cols = {1}, CenterRow = {2}, CenterCol = {3}) ---<<<", rows, cols, mMappingCenterRow, mMappingCenterCol);
        }
        #endregion

        #region HorMapping
        /// <summary>
        /// Finds the mark at every grid point inside the wafer (distance from the origin at most
        /// waferRadius - edgeExclusion) and records offset = found - nominal and the match score.
        /// A point whose mark is not found stays invalid. An abort request stops at once with a
        /// failure.
        /// </summary>
        private ICommandResult HorMapping(TemplateMark markInfo, double waferRadius, double edgeExclusion)
        {
            Log.WriteIfEnabled(LogCategory.CTLIB, Name, "HorMapping(WaferRadius = {0}, EdgeExclusion = {1}) --->>>", waferRadius, edgeExclusion);

            int rows = mMappingPoints.GetLength(0);
            int cols = mMappingPoints.GetLength(1);
            double limit = waferRadius - edgeExclusion;
            int total = 0;
            int found = 0;

            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < cols; col++)
                {
                    if (isAbortMetrocalWaferStageTraining)
                    {
                        Log.WriteIfEnabled(LogCategory.CTLIB, Name, "Abort metrocal wafer stage mapping. ---<<<");
                        return CommandResults.Failed("Abort metrocal wafer stage mapping.");
                    }

                    double nominalX = mMappingPoints[row, col].x;
                    double nominalY = mMappingPoints[row, col].y;
                    if (!IsInsideWafer(nominalX, nominalY, limit))
                        continue;

                    total++;
                    double realX = 0;
                    double realY = 0;
                    ICommandResult result = FindCell(markInfo, nominalX, nominalY, ref realX, ref realY);
                    if (result.Succeeded)
                    {
                        mMappingOffset[row, col].x = realX - nominalX;
                        mMappingOffset[row, col].y = realY - nominalY;
                        mMappingOffset[row, col].valid = true;
                        mMatchScore[row, col] = mPRCompoentAlignmentScore;
                        found++;
                        Log.WriteIfEnabled(LogCategory.DATA, Name, "HorMapping(Row = {0}, Col = {1}, NominalX = {2}, NominalY = {3}, OffsetX = {4}, OffsetY = {5}, Score = {6})",
                            row, col, nominalX, nominalY, mMappingOffset[row, col].x, mMappingOffset[row, col].y, mMatchScore[row, col]);
                    }
                    else
                    {
                        // Not found: the point stays invalid and is filled later from its
                        // neighbours where possible.
                        mMappingOffset[row, col].valid = false;
                        Log.WriteIfEnabled(LogCategory.WRN, Name, "HorMapping(Row = {0}, Col = {1}, NominalX = {2}, NominalY = {3}) mark not found: {4}",
                            row, col, nominalX, nominalY, result.ErrorCode);
                    }
                }
            }

            Log.WriteIfEnabled(LogCategory.CTLIB, Name, "HorMapping(Found = {0} of {1}) ---<<<", found, total);
            return CommandResults.Succeeded;
        }

        private static bool IsInsideWafer(double x, double y, double limit)
        {
            return Math.Sqrt(x * x + y * y) <= limit;
        }
        #endregion

        #region InterpolationInvalidPoint
        /// <summary>
        /// Fills the invalid grid points inside the wafer from their valid neighbours
        /// (GetOffsetFromNeighbours). Only points whose 4x4 block toward the centre stays inside
        /// the grid are filled. Points are handled from the centre outward, so a filled inner
        /// point can help fill the ones further out.
        /// </summary>
        private void InterpolationInvalidPoint(double waferRadius, double edgeExclusion)
        {
            Log.WriteIfEnabled(LogCategory.CTLIB, Name, "InterpolationInvalidPoint(WaferRadius = {0}, EdgeExclusion = {1}) --->>>", waferRadius, edgeExclusion);

            int rows = mMappingPoints.GetLength(0);
            int cols = mMappingPoints.GetLength(1);
            double limit = waferRadius - edgeExclusion;

            List<int[]> candidates = new List<int[]>();
            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < cols; col++)
                {
                    if (mMappingOffset[row, col].valid)
                        continue;
                    if (!IsInsideWafer(mMappingPoints[row, col].x, mMappingPoints[row, col].y, limit))
                        continue;

                    // Same direction rule as GetOffsetFromNeighbours: the block reaches three
                    // cells from the point toward the centre.
                    int rowDir = (row >= mMappingCenterRow) ? -1 : 1;
                    int colDir = (col >= mMappingCenterCol) ? -1 : 1;
                    int lastRow = row + rowDir * 3;
                    int lastCol = col + colDir * 3;
                    if (lastRow < 0 || lastRow >= rows || lastCol < 0 || lastCol >= cols)
                    {
                        Log.WriteIfEnabled(LogCategory.DATA, Name, "InterpolationInvalidPoint(Row = {0}, Col = {1}) too close to the grid edge, left invalid.", row, col);
                        continue;
                    }
                    candidates.Add(new int[] { row, col });
                }
            }

            int filled = 0;
            foreach (int[] rc in candidates.OrderBy(p => Math.Max(Math.Abs(p[0] - mMappingCenterRow), Math.Abs(p[1] - mMappingCenterCol))))
            {
                GetOffsetFromNeighbours(mMappingCenterRow, mMappingCenterCol, rc[0], rc[1], mMappingPoints, ref mMappingOffset);
                if (mMappingOffset[rc[0], rc[1]].valid)
                {
                    filled++;
                    Log.WriteIfEnabled(LogCategory.DATA, Name, "InterpolationInvalidPoint(Row = {0}, Col = {1}, OffsetX = {2}, OffsetY = {3})",
                        rc[0], rc[1], mMappingOffset[rc[0], rc[1]].x, mMappingOffset[rc[0], rc[1]].y);
                }
            }

            Log.WriteIfEnabled(LogCategory.CTLIB, Name, "InterpolationInvalidPoint(Filled = {0} of {1}) ---<<<", filled, candidates.Count);
        }
        #endregion

        #region Save / Load
        private const string mHorMappingCsvHeader = "Row,Col,NominalX,NominalY,OffsetX,OffsetY,Valid,Score";

        /// <summary>
        /// Writes the mapping grid as CSV: a header line, then one line per grid point with row,
        /// col, nominal x, y, offset x, y, valid and score (invariant culture). The folder is
        /// created when missing. Saving does not switch mapping on; LoadHorMappingInfo does.
        /// </summary>
        private void SaveHorMapping(string csvFileName)
        {
            Log.WriteIfEnabled(LogCategory.CTLIB, Name, "SaveHorMapping(File = {0}) --->>>", csvFileName);
            List<string> lines = new List<string> { mHorMappingCsvHeader };
            for (int row = 0; row < mMappingPoints.GetLength(0); row++)
            {
                for (int col = 0; col < mMappingPoints.GetLength(1); col++)
                {
                    PointVector nominal = mMappingPoints[row, col];
                    PointVector offset = mMappingOffset[row, col];
                    lines.Add(string.Format(CultureInfo.InvariantCulture, "{0},{1},{2:R},{3:R},{4:R},{5:R},{6},{7:R}",
                        row, col, nominal.x, nominal.y, offset.x, offset.y, offset.valid, mMatchScore[row, col]));
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(csvFileName)));
            File.WriteAllLines(csvFileName, lines);
            Log.WriteIfEnabled(LogCategory.CTLIB, Name, "SaveHorMapping(Points = {0}) ---<<<", lines.Count - 1);
        }

        /// <summary>
        /// Loads the mapping written by MetrocalWaferStageTraining (same path) into
        /// mMappingPoints, mMappingOffset and mMatchScore and marks the mapping data valid. A
        /// missing or unreadable file is logged and leaves mHorMappingDataValid false.
        /// </summary>
        private void LoadHorMappingInfo()
        {
            // Same expression as MetrocalWaferStageTraining so both ends use the same file name.
            string shareData = AppDomain.CurrentDomain.BaseDirectory + @"Data\WSMetrologyData\";
            string horMapping = shareData + "WSHorMapping.csv";
            Log.WriteIfEnabled(LogCategory.CTLIB, Name, "LoadHorMappingInfo(File = {0}) --->>>", horMapping);

            mHorMappingDataValid = false;
            try
            {
                CultureInfo ci = CultureInfo.InvariantCulture;
                List<string[]> records = File.ReadAllLines(horMapping).Skip(1).Where(l => l.Trim().Length > 0).Select(l => l.Split(',')).ToList();
                int rows = records.Max(f => int.Parse(f[0], ci)) + 1;
                int cols = records.Max(f => int.Parse(f[1], ci)) + 1;
                mMappingPoints = new PointVector[rows, cols];
                mMappingOffset = new PointVector[rows, cols];
                mMatchScore = new double[rows, cols];
                foreach (string[] f in records)
                {
                    int row = int.Parse(f[0], ci);
                    int col = int.Parse(f[1], ci);
                    mMappingPoints[row, col] = new PointVector(double.Parse(f[2], ci), double.Parse(f[3], ci));
                    mMappingOffset[row, col] = new PointVector(double.Parse(f[4], ci), double.Parse(f[5], ci)) { valid = bool.Parse(f[6]) };
                    mMatchScore[row, col] = double.Parse(f[7], ci);
                }
                mHorMappingDataValid = true;
                Log.WriteIfEnabled(LogCategory.CTLIB, Name, "LoadHorMappingInfo(Rows = {0}, Cols = {1}) ---<<<", rows, cols);
            }
            catch (Exception ex)
            {
                Log.WriteIfEnabled(LogCategory.ERR, Name, "LoadHorMappingInfo: mapping file not loaded, stage mapping not used: " + ex.Message);
            }
        }
        #endregion

        #region Add / Sub stage mapping
        /// <summary>
        /// Wafer coordinate to stage coordinate: adds the mapped offset at (x, y) when stage
        /// mapping is in use and loaded; otherwise x and y are left as they are.
        /// </summary>
        public void AddStageMapping(ref double x, ref double y)
        {
            double offX = 0;
            double offY = 0;
            if (!GetStageMappingOffset(x, y, ref offX, ref offY))
                return;

            Log.WriteIfEnabled(LogCategory.DATA, Name, "AddStageMapping(X = {0}, Y = {1}, OffsetX = {2}, OffsetY = {3})", x, y, offX, offY);
            x += offX;
            y += offY;
        }

        /// <summary>
        /// Stage coordinate to wafer coordinate: subtracts the mapped offset, the inverse of
        /// AddStageMapping. The offset is looked up at the wafer point, found by a few fixed-point
        /// steps (the offsets are small and smooth), so Sub(Add(p)) gives p back.
        /// </summary>
        public void SubStageMapping(ref double x, ref double y)
        {
            double offX = 0;
            double offY = 0;
            if (!GetStageMappingOffset(x, y, ref offX, ref offY))
                return;

            double waferX = x - offX;
            double waferY = y - offY;
            for (int k = 0; k < 3; k++)
            {
                GetStageMappingOffset(waferX, waferY, ref offX, ref offY);
                waferX = x - offX;
                waferY = y - offY;
            }

            Log.WriteIfEnabled(LogCategory.DATA, Name, "SubStageMapping(X = {0}, Y = {1}, OffsetX = {2}, OffsetY = {3})", x, y, offX, offY);
            x = waferX;
            y = waferY;
        }

        /// <summary>
        /// Bilinear interpolation of the mapped offset from the four grid points around (x, y).
        /// Invalid corners count as offset 0; a point outside the grid is clamped to the edge.
        /// Returns false (offset 0) when mapping is not in use or no mapping data is loaded.
        /// </summary>
        private bool GetStageMappingOffset(double x, double y, ref double offX, ref double offY)
        {
            offX = 0;
            offY = 0;
            if (!mUseHorMapping || !mHorMappingDataValid)
                return false;

            int rows = mMappingPoints.GetLength(0);
            int cols = mMappingPoints.GetLength(1);

            // Fractional grid position from the regular grid: origin at [0,0], pitch from the
            // neighbours of [0,0] (Y pitch is negative, rows run downward).
            double x0 = mMappingPoints[0, 0].x;
            double y0 = mMappingPoints[0, 0].y;
            double pitchX = cols > 1 ? mMappingPoints[0, 1].x - x0 : 0;
            double pitchY = rows > 1 ? mMappingPoints[1, 0].y - y0 : 0;

            double fc = pitchX != 0 ? (x - x0) / pitchX : 0;
            double fr = pitchY != 0 ? (y - y0) / pitchY : 0;
            fc = Math.Max(0, Math.Min(cols - 1, fc));
            fr = Math.Max(0, Math.Min(rows - 1, fr));

            int c0 = Math.Min((int)Math.Floor(fc), Math.Max(cols - 2, 0));
            int r0 = Math.Min((int)Math.Floor(fr), Math.Max(rows - 2, 0));
            int c1 = Math.Min(c0 + 1, cols - 1);
            int r1 = Math.Min(r0 + 1, rows - 1);
            double tc = fc - c0;
            double tr = fr - r0;

            PointVector p00 = mMappingOffset[r0, c0];
            PointVector p01 = mMappingOffset[r0, c1];
            PointVector p10 = mMappingOffset[r1, c0];
            PointVector p11 = mMappingOffset[r1, c1];

            double w00 = (1 - tr) * (1 - tc);
            double w01 = (1 - tr) * tc;
            double w10 = tr * (1 - tc);
            double w11 = tr * tc;

            offX = w00 * ValidX(p00) + w01 * ValidX(p01) + w10 * ValidX(p10) + w11 * ValidX(p11);
            offY = w00 * ValidY(p00) + w01 * ValidY(p01) + w10 * ValidY(p10) + w11 * ValidY(p11);
            return true;
        }

        private static double ValidX(PointVector p)
        {
            return p.valid ? p.x : 0;
        }

        private static double ValidY(PointVector p)
        {
            return p.valid ? p.y : 0;
        }
        #endregion

        #endregion

        #region Wafer point to CCD centre
        /// <summary>
        /// Stage targets that bring wafer point (x, y) under the image centre, or under the SE
        /// light spot when toSE. destR is the radial (R/Y) target, destX the X target and destRz
        /// the Rz target (degrees). rz is the wafer rotation wanted on Vega; the polar stages
        /// take the rotation from the point's angle instead.
        /// </summary>
        public void DestWaferCordMoveToCCDCenter(double x, double y, double rz, bool toSE, ref double destR, ref double destX, ref double destRz)
        {
            Log.WriteIfEnabled(LogCategory.Method, Name, "DestWaferCordMoveToCCDCenter(X = {0}, Y = {1}, Rz = {2}, ToSE = {3}) --->>>", x, y, rz, toSE);

            if (mComponentsInfo.MachineSeries == MachineSeries.Vega)
            {
                // System -> host: Y and Rz change sign (WaferCoordTransfer_HostToSystem is its own
                // inverse). Wafer rz = stage Rz - wafer-to-chuck offset Rz.
                double hostX = x;
                double hostY = -y;
                double hostRzRad = MathLib.AngleOppositeToRadian(-rz);
                double offRz = CoordTransfer.GetOffset_WafertoChuck(mCurrentUnitCoord).getRz_();
                double stageRzRad = hostRzRad + offRz;
                double stageX = 0;
                double stageY = 0;
                CoordTransfer.GetStagePositionOfWaferPoint(mCurrentUnitCoord, toSE, hostX, hostY, stageRzRad, ref stageX, ref stageY);
                destX = stageX;
                destR = stageY;
                destRz = MathLib.RadianOppositeToAngle(stageRzRad);
            }
            else
            {
                // Polar: the radial axis and the rotation bring the point under the image centre;
                // X stays where it is.
                CalucCordXYToPolarXY(x, y, ref destR, ref destRz);
                destX = (double)mWaferStage.mXActualPosition.Value;

                if (toSE)
                {
                    // At the centre targets the point sits at the image centre pixel; the pixel
                    // model then gives the targets that put that same point under the SE spot.
                    double seR = 0;
                    double seRz = 0;
                    MathLib.CCDCordToDestMoveVectorPolar(destR, destRz, mImgHalfWidth, mImgHalfHeight, 0, 0,
                                                         true, mImgHalfWidth, mImgHalfHeight, mPixelSize, mMagnification,
                                                         ref seR, ref seRz);
                    MathLib.StdRz0ToN360(ref seRz);
                    destR = seR;
                    destRz = seRz;
                }
            }

            Log.WriteIfEnabled(LogCategory.Method, Name, "DestWaferCordMoveToCCDCenter(DestR = {0}, DestX = {1}, DestRz = {2}) ---<<<", destR, destX, destRz);
        }

        /// <summary>
        /// Moves the linear axes so that wafer point (x, y) comes under the image centre at the
        /// current rotation; Rz is not moved. On the polar stages only the points on the current
        /// angle line are reachable: the radial axis moves along it, and a point off it throws
        /// without moving. A failed move throws with the error code.
        /// </summary>
        public void MoveToCCDCenterWithoutRotate(double x, double y)
        {
            Log.WriteIfEnabled(LogCategory.Method, Name, "MoveToCCDCenterWithoutRotate(X = {0}, Y = {1}) --->>>", x, y);

            double askedX = x;
            double askedY = y;
            AddStageMapping(ref x, ref y);

            mWaferStage.AxisFeedBackPosition(Axis.Rz).WaitForCompletion();
            mWaferStage.AxisFeedBackPosition(Axis.X).WaitForCompletion();
            mWaferStage.AxisFeedBackPosition(Axis.Y).WaitForCompletion();
            double curStageRz = (double)mWaferStage.mRzActualPosition.Value;

            List<MotionParam> mtp = new List<MotionParam>();
            if (mComponentsInfo.MachineSeries == MachineSeries.Vega)
            {
                double stageX = 0;
                double stageY = 0;
                CoordTransfer.GetStagePositionOfWaferPoint(mCurrentUnitCoord, false, x, -y, MathLib.AngleOppositeToRadian(curStageRz), ref stageX, ref stageY);
                mtp.Add(new MotionParam { Ax = Axis.X, Pos = stageX });
                mtp.Add(new MotionParam { Ax = Axis.Y, Pos = stageY });
                Log.WriteIfEnabled(LogCategory.DATA, Name, "MoveToCCDCenterWithoutRotate(StageX = {0}, StageY = {1}, StageRz = {2})", stageX, stageY, curStageRz);
            }
            else
            {
                // Unit vector of the wafer direction now under the centre: the wafer point at
                // radius 1 for the current Rz.
                double centerY = mCCDInfo.CCDCenterY;
                double ux = 0;
                double uy = 0;
                WSPolarToCartesianCalculate(centerY - 1, curStageRz, ref ux, ref uy);
                // The point as asked is judged against the line of the wafer point now under the
                // centre as the component reads it (mapping taken off); at the centre itself the
                // stage's own direction stands.
                double nowX = 0;
                double nowY = 0;
                WSPolarToCartesian(ref nowX, ref nowY);
                SubStageMapping(ref nowX, ref nowY);
                double nowR = Math.Sqrt(nowX * nowX + nowY * nowY);
                double lineX = nowR > 1e-6 ? nowX / nowR : ux;
                double lineY = nowR > 1e-6 ? nowY / nowR : uy;
                double miss = Math.Abs(askedX * lineY - askedY * lineX);
                double projection = x * ux + y * uy;
                double destR = centerY - projection;
                if (miss > 1e-3)
                {
                    string message = string.Format("MoveToCCDCenterWithoutRotate: point is {0} mm off the current angle line, not reachable without rotation.", miss);
                    Log.WriteIfEnabled(LogCategory.WRN, Name, message);
                    throw new Exception(message);
                }
                mtp.Add(new MotionParam { Ax = Axis.R, Pos = destR });
                Log.WriteIfEnabled(LogCategory.DATA, Name, "MoveToCCDCenterWithoutRotate(DestR = {0}, StageRz = {1})", destR, curStageRz);
            }

            ICommandResult result = mWaferStage.Move2Point(mtp).WaitForCompletion();
            if (result.Failed)
            {
                Log.WriteIfEnabled(LogCategory.ERR, Name, "MoveToCCDCenterWithoutRotate failed: " + result.ErrorCode);
                throw new Exception(result.ErrorCode);
            }

            Log.WriteIfEnabled(LogCategory.Method, Name, "MoveToCCDCenterWithoutRotate ---<<<");
        }
        #endregion

        #region System coordinate
        /// <summary>
        /// Publishes the wafer coordinate now under the image centre in the SystemX/Y/Rz data
        /// variables. Before CreateVariables has run they do not exist and nothing is written.
        /// </summary>
        public void UpdateSystemCoordinate(double x, double y, double rz, double zeroRz)
        {
            if (mSystemX == null || mSystemY == null || mSystemRz == null)
                return;

            mSystemX.Value = x;
            mSystemY.Value = y;
            mSystemRz.Value = rz;
            Log.WriteIfEnabled(LogCategory.DATA, Name, "UpdateSystemCoordinate(X = {0}, Y = {1}, Rz = {2}, ZeroRz = {3})", x, y, rz, zeroRz);
        }
        #endregion

        #region Image rotation
        /// <summary>
        /// Hands the camera the wafer's current angle when image rotation is enabled (recipe
        /// editing), otherwise 0.
        /// </summary>
        public void SetImageRotationAngle()
        {
            double angle = 0;
            if (mRotateImageEnable)
            {
                CalcCurStageAngle(mZeroRz, ref angle);
            }
            mCCD.SetImageRotationAngle(angle);
            Log.WriteIfEnabled(LogCategory.Method, Name, "SetImageRotationAngle(Enable = {0}, Angle = {1})", mRotateImageEnable, angle);
        }
        #endregion
    }
}
