/*
 * Converts between camera pixels, stage axes and wafer coordinates for alignment, and interpolates
 * die-mapping offsets. GetImgAndFindNotchPosition reads the stage, grabs an image, has pattern
 * recognition find the notch, maps that pixel to wafer coordinates and turns it into a zero-angle
 * correction. Vega machines convert through CoordTransfer with mCurrentUnitCoord and then flip
 * from host to system axes; other series use a polar model built from stage Y, Rz and mZeroRz.
 * Mapping offsets come from the four mapping corners around a target, blended by area weights.
 * Missing corners are filled from the average of valid neighbouring cells.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using Cimetrix.CimControlFramework.Common.Commands;
using Cimetrix.CimControlFramework.Data;

using TALTALOR.Common.Base;
using TALTALOR.Common.Equipment;
using TALTALOR.Common.Logging;
using TALTALOR.Common.BaseComponents;
using TALTALOR.Common.CoordinateTransfer;
using TALTALOR.Common.Base.Messages;
using PatternRecognitionLibrary;
using TALTALOR.RecipeManager.RecipeRepository;

namespace TALTALOR.Logical.AL
{
	public partial class Alignment : BaseComponent
	{
		#region Public Methods and Operators
        public ICommandResult GetImgAndFindNotchPosition(int type, ref double cordRz)
		{			
            Log.WriteIfEnabled(LogCategory.LOGIC, Name, "GetImgAndFindNotchPosition --->>>");
            // Refreshes the Rz feedback first so mRzActualPosition holds a current reading.
            // curRzStage is still used for the saved image angle if the image grab or notch search
            // fails.
            ICommandResult result = mWaferStage.AxisFeedBackPosition(Axis.Rz).WaitForCompletion();
            double curRzStage = (double)mWaferStage.mRzActualPosition.Value;
            // Starts with an empty buffer and zero size; TryGetRealTimeImg fills all three through
            // ref.
            byte[] img = new byte[0];
            int width = 0;
            int height = 0;

            result = TryGetRealTimeImg(ref img, ref width, ref height);
            if (result.Failed)
            {
                Log.WriteIfEnabled(LogCategory.ERROR, Name, result.ErrorCode);
                // On a failed grab it returns at once: no notch search runs, no image is saved,
                // and cordRz keeps the caller's value.
                return result;
            }

            result = mPRComponent.FindNotchValleyPoint(img, width, height, type).WaitForCompletion();
            // mPRCompoentCoordinateX/Y are read only after FindNotchValleyPoint and are taken as
            // the notch pixel position.
            Log.WriteIfEnabled(LogCategory.DATA, Name, "ImgData Length:{0}, CoordinateX:{1}, CoordinateY:{2}", img.Length, mPRCompoentCoordinateX, mPRCompoentCoordinateY);
            if (result.Succeeded)
            {
                // Refreshes all three axes again because the stage pose may have changed since the
                // first read. The mapping below needs X, Y and Rz from the same moment.
                mWaferStage.AxisFeedBackPosition(Axis.Rz).WaitForCompletion();
                mWaferStage.AxisFeedBackPosition(Axis.X).WaitForCompletion();
                mWaferStage.AxisFeedBackPosition(Axis.Y).WaitForCompletion();
                double curStageX = (double)mWaferStage.mXActualPosition.Value;
                double curStageY = (double)mWaferStage.mYActualPosition.Value;
                double curStageRz = (double)mWaferStage.mRzActualPosition.Value;
                // Replaces the earlier Rz reading so the saved image angle uses the fresh value.
                curRzStage = curStageRz;
                double pixelX = mPRCompoentCoordinateX;
                double pixelY = mPRCompoentCoordinateY;
                double waferX = 0;
                double waferY = 0;
                double waferRz = 0;
                CalcMarkCartesianCordAtDestCord(curStageX, curStageY, curStageRz, pixelX, pixelY, ref waferX, ref waferY, ref waferRz);
                // Angle in degrees of the notch seen from the wafer centre (mCOWX, mCOWY), as
                // atan(dx/dy). For example, waferX − mCOWX = 1 and waferY − mCOWY = 1 give atan(1)
                // = 45°.
                double ZeroRzAmendment = Math.Atan((waferX - mCOWX) / (waferY - mCOWY)) * 180 / Math.PI;
                // Vega subtracts the correction from mZeroRz and other series add it, because the
                // two series turn Rz in opposite senses.
                if (mComponentsInfo.MachineSeries == MachineSeries.Vega)
                {
                    cordRz = mZeroRz - ZeroRzAmendment;
                }
                else
                {
                    cordRz = mZeroRz + ZeroRzAmendment;
                }

                Log.WriteIfEnabled(LogCategory.INFORMATION, Name, string.Format("FindNotch info: currentX:{0}, currentY:{1}, currentRz:{2}, type:{3}. [Result]--[pixX]:{4},[pixY]:{5},[zeroRz]:{6},[waferX]:{7},[waferY]:{8},[waferRz]:{9},[cowX]:{10}, [cowY]:{11}, [ZeorRzAmendment]:{12}",
                    curStageX, curStageY, curStageRz, type, pixelX, pixelY, cordRz, waferX, waferY, waferRz, mCOWX, mCOWY, ZeroRzAmendment));
            }

            // The image is saved on every failure and also on success when mSavePreAlignmentImg is
            // set. The angle passed is curRzStage − cordRz, and after a failed search cordRz is
            // still the caller's input.
            if (result.Failed || mSavePreAlignmentImg)
            SaveImg(curRzStage - cordRz, img, width, height, "FindNotchPosition", !result.Failed, true, "Test");
            Log.WriteIfEnabled(LogCategory.LOGIC, Name, "GetImgAndFindNotchPosition ---<<<");
            return result;
		}
        /// <summary>
        /// Gives the rotation still needed to bring the stage to templateRz, measured from zeroRz,
        /// with the camera's mounting rotation removed.
        /// </summary>
        public void CalcCurRotation(double templateRz, double zeroRz, ref double rotation)
        {
            double curStageAngle = 0;
            CalcCurStageAngle(zeroRz, ref curStageAngle);
            rotation = templateRz - curStageAngle;
            // Differences under 0.005 are treated as no rotation before the CCD offset is applied.
            // For example, templateRz 90 and a stage angle of 89.997 give 0.003, which becomes 0,
            // so the result is just −CCDRotation.
            if (Math.Abs(rotation) < 0.005)
                rotation = 0;
            rotation = rotation - mCCDInfo.CCDRotation;
        }
        public void CalcCurStageAngle(double zeroRz, ref double stageAngle)
        {
            // Uses the last Rz feedback as stored and does not refresh the axis itself, so callers
            // should read feedback first.
            stageAngle = (double)mWaferStage.mRzActualPosition.Value - zeroRz;
            // MathLib normalises the difference into its standard angle range, so positions on
            // either side of zeroRz map to one range.
            MathLib.StdRz0ToN360(ref stageAngle);
        }
        /// <summary>
        /// Fills OffsetByMapping by finding the four mapping corners that enclose TestTarget and
        /// blending their offsets by area weights. The two calls below must run in this order,
        /// because the second one needs the corner offsets and the lower-left coordinate from the
        /// first.
        /// </summary>
        public void GetMappingOffset(PointVector TestTarget, PointVector MappingTarget, Cell CurCell, double CellHeight, double CellWidth, ObservableCollection<Cell> Cells, ref PointVector OffsetByMapping)
        {
            Log.WriteIfEnabled(LogCategory.DATA, Name, string.Format("TestTarget: [x:{0},y:{1}], ", TestTarget.x, TestTarget.y)
                + string.Format("MappingTarget: [x:{0},y:{1}],", MappingTarget.x, MappingTarget.y)
                + string.Format("CurCell: [Col:{0},Row:{1}]", CurCell.CellCol, CurCell.CellRow));

            //查找与目标点临近的四个MAPPING点及它们的实际坐标
            PointVector LLC = new PointVector();
            // Each of these is filled by reference: the four corners get offsets (dx, dy) plus a
            // valid flag, and LLCCord gets the lower-left corner's position.
            PointVector LUC = new PointVector();
            PointVector RLC = new PointVector();
            PointVector RUC = new PointVector();
            PointVector LLCCord = new PointVector();

            GetMappingCornerCellByPosition(TestTarget, MappingTarget, CurCell, Cells, ref LLCCord, ref LLC, ref LUC, ref RLC, ref RUC);

            CalcTargetMappingOffsetByArea(CellHeight, CellWidth, LLC, LUC, RLC, RUC, LLCCord, TestTarget, ref OffsetByMapping);
            Log.WriteIfEnabled(LogCategory.DATA, Name, string.Format("Mapping Offset,cell id: {0}, OffsetX:{1}, OffsetY:{2}", CurCell.CellId, OffsetByMapping.x, OffsetByMapping.y));

        }
        /// <summary>
        /// 计算目标点的偏移值
        /// </summary>
        /// <param name="CellHeight"></param>
        /// <param name="CellWidth"></param>
        /// <param name="LLC">左下角点的偏移</param>
        /// <param name="LUC">左上角点的偏移</param>
        /// <param name="RLC">右下角点的偏移</param>
        /// <param name="RUC">右上角点的偏移</param>
        /// <param name="LLCCord">左下角点的实际坐标</param>
        /// <param name="TestTargetCord">目标点的实际坐标</param>
        /// <param name="OffsetByMapping">返回目标点的偏移值</param>
        public void CalcTargetMappingOffsetByArea(double CellHeight, double CellWidth, PointVector LLC, PointVector LUC, PointVector RLC, PointVector RUC, PointVector LLCCord, PointVector TestTargetCord, ref PointVector OffsetByMapping)
        {
            // The cell area is the divisor that turns each sub-rectangle into a weight. A zero
            // CellHeight or CellWidth makes the area zero.
            double CellArea = CellHeight * CellWidth;
            double vLLCWeight = 0;
            double vLUCWeight = 0;
            double vRLCWeight = 0;
            double vRUCWeight = 0;

            // The other three corners are built from the lower-left one, with y growing upward and
            // x growing to the right.
            PointVector LUCCOrd = new PointVector(LLCCord.x, LLCCord.y + CellHeight);
            PointVector RLCCOrd = new PointVector(LLCCord.x + CellWidth, LLCCord.y);
            PointVector RUCCOrd = new PointVector(LLCCord.x + CellWidth, LLCCord.y + CellHeight);
            /*get weight*/
            GetWeight(RUCCOrd, TestTargetCord, CellArea, ref vLLCWeight);
            // Each corner's weight is the area of the rectangle between the target and the
            // opposite corner, which is bilinear interpolation. With a 10×10 cell at (0,0) and
            // target (3,4), LLC gets 7·6/100 = 0.42, LUC gets 7·4 = 0.28, RLC gets 3·6 = 0.18 and
            // RUC gets 3·4 = 0.12. The four weights add up to 1.
            GetWeight(RLCCOrd, TestTargetCord, CellArea, ref vLUCWeight);
            GetWeight(LUCCOrd, TestTargetCord, CellArea, ref vRLCWeight);
            GetWeight(LLCCord, TestTargetCord, CellArea, ref vRUCWeight);
            Log.WriteIfEnabled(LogCategory.DATA, Name, string.Format("Weight: vLLCWeight:{0}, vLUCWeight:{1}, vRLCWeight:{2},vRLCWeight:{3},", vLLCWeight, vLUCWeight, vRLCWeight, vRUCWeight)
                + string.Format(" TestTargetCordX:{0}， TestTargetCordY:{1}", TestTargetCord.x, TestTargetCord.y));

            // Blends the offsets of the four corners. A corner that was not found and had no
            // neighbours contributes (0, 0) with its full weight.
            OffsetByMapping.x = vLLCWeight * LLC.x + vLUCWeight * LUC.x + vRLCWeight * RLC.x + vRUCWeight * RUC.x;
            OffsetByMapping.y = vLLCWeight * LLC.y + vLUCWeight * LUC.y + vRLCWeight * RLC.y + vRUCWeight * RUC.y;
        }
        private void GetWeight(PointVector CornerPoint, PointVector TargetPoint, double Area, ref double Weight)
        {
            Log.WriteIfEnabled(LogCategory.DATA, Name, string.Format("Weight: CornerPoint.x:{0}, TargetPoint.x:{1}, ", CornerPoint.x, TargetPoint.x)
                + string.Format("CornerPoint.y:{0},TargetPoint.y:{1},", CornerPoint.y, TargetPoint.y)
                + string.Format("Area:{0}", Area));

            // Absolute differences make the weight independent of which side of the corner the
            // target lies on. It is only a true fraction when the target lies inside the cell.
            Weight = Math.Abs(CornerPoint.x - TargetPoint.x) * Math.Abs(CornerPoint.y - TargetPoint.y) / Area;

        }
        /// <summary>
        /// Picks the mapping cell whose grid point is the lower-left corner of the square that
        /// holds TestTarget, based on the quadrant of TestTarget relative to MappingTarget. It then
        /// looks up the offsets of the four corner cells.
        /// </summary>
        public void GetMappingCornerCellByPosition(PointVector TestTarget, PointVector MappingTarget, Cell CurCell, ObservableCollection<Cell> Cells, ref PointVector LLCCord, ref PointVector LLC, ref PointVector LUC, ref PointVector RLC, ref PointVector RUC)
        {
            // Cell ids use the form "row,col". Here a lower row number sits higher in y, and a
            // higher column number sits further right in x.
            string LLCId = "";   //不同象限目标点临近的mapping point
            string LUCId = "";
            string RLCId = "";
            string RUCId = "";
            double dx = TestTarget.x - MappingTarget.x; //此时的X,Y已经是转换为polar后的
            double dy = TestTarget.y - MappingTarget.y;

            // Zero differences count as the positive side, so a target exactly on the mapping
            // point takes the first branch, where the current cell is the lower-left corner.
            if (dx >= 0)
            {
                if (dy >= 0)
                {
                    LLCId = CurCell.CellId;
                    LUCId = (CurCell.CellRow - 1).ToString() + "," + (CurCell.CellCol).ToString();
                    RLCId = (CurCell.CellRow).ToString() + "," + (CurCell.CellCol + 1).ToString();
                    RUCId = (CurCell.CellRow - 1).ToString() + "," + (CurCell.CellCol + 1).ToString();
                    LLCCord.x = MappingTarget.x;
                    LLCCord.y = MappingTarget.y;
                }
                else
                {
                    // When the target is below the point, the current cell is the upper-left
                    // corner, so the lower row (row+1) supplies the lower corners and LLCCord
                    // moves down one cell height.
                    LLCId = (CurCell.CellRow + 1).ToString() + "," + (CurCell.CellCol).ToString();
                    LUCId = CurCell.CellId;
                    RLCId = (CurCell.CellRow + 1).ToString() + "," + (CurCell.CellCol + 1).ToString();
                    RUCId = (CurCell.CellRow).ToString() + "," + (CurCell.CellCol + 1).ToString();
                    LLCCord.x = MappingTarget.x;
                    LLCCord.y = MappingTarget.y - CurCell.CellHeight;

                }
            }
            else
            {
                if (dy >= 0)
                {
                    // When the target is left of the point, the current cell is the lower-right
                    // corner, so column col−1 supplies the left corners and LLCCord moves left one
                    // cell width.
                    LLCId = (CurCell.CellRow).ToString() + "," + (CurCell.CellCol - 1).ToString();
                    LUCId = (CurCell.CellRow - 1).ToString() + "," + (CurCell.CellCol - 1).ToString();
                    RLCId = CurCell.CellId;
                    RUCId = (CurCell.CellRow - 1).ToString() + "," + (CurCell.CellCol).ToString();
                    LLCCord.x = MappingTarget.x - CurCell.CellWidth;
                    LLCCord.y = MappingTarget.y;
                }
                else
                {
                    // When the target is left of and below the point, the current cell is the
                    // upper-right corner and LLCCord moves one cell width left and one cell height
                    // down.
                    LLCId = (CurCell.CellRow + 1).ToString() + "," + (CurCell.CellCol - 1).ToString();
                    LUCId = (CurCell.CellRow).ToString() + "," + (CurCell.CellCol - 1).ToString();
                    RLCId = (CurCell.CellRow + 1).ToString() + "," + (CurCell.CellCol).ToString();
                    RUCId = CurCell.CellId;
                    LLCCord.x = MappingTarget.x - CurCell.CellWidth;
                    LLCCord.y = MappingTarget.y - CurCell.CellHeight;
                }
            }
            //LLC
            FindCellInfoByCellId(LLCId, Cells, MappingTarget, ref LLC);
            // A corner with no usable cell of its own is estimated from its neighbouring cells
            // instead.
            if (!LLC.valid)
                PointCertain(LLCId, Cells, MappingTarget, ref LLC);
            //LUC
            FindCellInfoByCellId(LUCId, Cells, MappingTarget, ref LUC);
            if (!LUC.valid)
                PointCertain(LUCId, Cells, MappingTarget, ref LUC);
            //RLC
            FindCellInfoByCellId(RLCId, Cells, MappingTarget, ref RLC);
            if (!RLC.valid)
                PointCertain(RLCId, Cells, MappingTarget, ref RLC);
            //RUC
            FindCellInfoByCellId(RUCId, Cells, MappingTarget, ref RUC);
            if (!RUC.valid)
                PointCertain(RUCId, Cells, MappingTarget, ref RUC);
        }

        public bool FindCellInfoByCellId(string cellId, ObservableCollection<Cell> Cells, PointVector MappingTarget, ref PointVector point)
        {
            // Clears valid first so that every return with false leaves the point marked invalid.
            point.valid = false;
            // Rejects the lookup when MappingTarget lies more than (mDiameter − 2)/2 from the
            // origin, that is, within 1 unit of the edge of a wafer of that diameter. The checked
            // point is MappingTarget, not the cell being looked up.
            if (Math.Sqrt(Math.Pow(MappingTarget.x, 2) + Math.Pow(MappingTarget.y, 2)) > (mDiameter - 2) / 2)
                return false;
            foreach (Cell c in Cells)
            {
                // Only cells with the Dies or Target status count, and ids are compared after
                // trimming. The first match wins.
                if (((c.CellStatus == CellStatus.Dies || c.CellStatus == CellStatus.Target)) && c.CellId.Trim().Equals(cellId.Trim()))
                {
                    point.valid = true;
                    point.x = c.Celldx;
                    point.y = c.Celldy;
                    Log.WriteIfEnabled(LogCategory.DATA, Name, string.Format("Find Cell:ID:{0}, x:{1}, y:{2},dx:{3}, dy:{4}", c.CellId, c.CellX, c.CellY, c.Celldx, c.Celldy));
                    return true;
                }
            }
            return false;
        }
        public void PointCertain(string cellId, ObservableCollection<Cell> Cells, PointVector MappingTarget, ref PointVector point)
        {
            GetCellCornerInfoFromNeighbours(cellId, Cells, MappingTarget, ref point);
        }
        public void GetCellCornerInfoFromNeighbours(string cellId, ObservableCollection<Cell> Cells, PointVector MappingTarget, ref PointVector point)
        {
            // Needs a "row,col" id. Any other form makes int.Parse throw, or the Split index
            // fails.
            int row = int.Parse(cellId.Trim().Split(',')[0]);
            int col = int.Parse(cellId.Trim().Split(',')[1]);
            int count = 0;
            // Holds up to four neighbour offsets. count tracks how many slots are filled, so each
            // found neighbour goes into the next free slot.
            PointVector[] neighbour=new PointVector[4];
            for (int i = 0; i < neighbour.Length; i++)
            {
                neighbour[i] = new PointVector();
            }
            /* first nearest neighbours: bottom,top,left,right*/
            //bottom
            cellId = row.ToString() + "," + (col + 1).ToString();
            GetNeighbourInfo(cellId, Cells, MappingTarget, ref neighbour[count], ref count);
            //top
            cellId = row.ToString() + "," + (col - 1).ToString();
            GetNeighbourInfo(cellId, Cells, MappingTarget, ref neighbour[count], ref count);
            //right
            cellId = (row + 1).ToString() + "," + col.ToString();
            GetNeighbourInfo(cellId, Cells, MappingTarget, ref neighbour[count], ref count);
            //left
            cellId = (row - 1).ToString() + "," + col.ToString();
            GetNeighbourInfo(cellId, Cells, MappingTarget, ref neighbour[count], ref count);
            // Averages over the neighbours found. All four slots are summed, so slots that were
            // not filled still hold the values they got when they were built.
            if (count >= 1)
            {
                point.valid = true;
                point.x = (neighbour[0].x + neighbour[1].x + neighbour[2].x + neighbour[3].x) / count;
                point.y = (neighbour[0].y + neighbour[1].y + neighbour[2].y + neighbour[3].y) / count;
                Log.WriteIfEnabled(LogCategory.DATA, Name, string.Format("GetCellCornerInfoFromNeighbours: Current cell corner has {0} valid nearest neighbours.", count));
                return;
            }
            /*second nearest neighbours: left-bottom,left-top, right-bottom, right-top */
            cellId = (row + 1).ToString() + "," + (col + 1).ToString();
            GetNeighbourInfo(cellId, Cells, MappingTarget, ref neighbour[count], ref count);
            cellId = (row - 1).ToString() + "," + (col + 1).ToString();
            GetNeighbourInfo(cellId, Cells, MappingTarget, ref neighbour[count], ref count);
            cellId = (row + 1).ToString() + "," + (col - 1).ToString();
            GetNeighbourInfo(cellId, Cells, MappingTarget, ref neighbour[count], ref count);
            cellId = (row - 1).ToString() + "," + (col - 1).ToString();
            GetNeighbourInfo(cellId, Cells, MappingTarget, ref neighbour[count], ref count);
            if (count >= 1)
            {
                point.valid = true;
                point.x = (neighbour[0].x + neighbour[1].x + neighbour[2].x + neighbour[3].x) / count;
                point.y = (neighbour[0].y + neighbour[1].y + neighbour[2].y + neighbour[3].y) / count;
                Log.WriteIfEnabled(LogCategory.DATA, Name, string.Format("GetCellCornerInfoFromNeighbours: Current cell corner has {0} valid second nearest neighbours.", count));

                return;
            }
            // No neighbour found: the corner is marked invalid with a zero offset, so it adds
            // nothing to the weighted sum.
            point.valid = false;
            point.x = 0;
            point.y = 0;
            Log.WriteIfEnabled(LogCategory.DATA, Name, "GetCellCornerInfoFromNeighbours: Current cell corner has no neighbour, please check the cellId.");

        }

        public void GetNeighbourInfo(string cellId, ObservableCollection<Cell> Cells, PointVector MappingTarget, ref PointVector point, ref int count)
        {
            // First checks that a usable cell with this id exists; only then does it copy its
            // offset and add one to count.
            bool find = false;
            foreach (Cell c in Cells)
            {
                if (((c.CellStatus == CellStatus.Dies || c.CellStatus == CellStatus.Target)) && c.CellId.Trim().Equals(cellId.Trim()))
                {
                    find = true;
                    break;
                }
            }
            if (find)
            {
                point.valid = true;
                // FindCellInfoByCellId resets valid and applies its own wafer-radius check on
                // MappingTarget before it copies dx and dy.
                FindCellInfoByCellId(cellId, Cells, MappingTarget, ref point);
                count++;
            }
        }
        public void CalucCordXYToPolarXY(double CordX, double CordY, ref double vDestR, ref double vDestRz)
        {
            // Converts a Cartesian wafer position to polar form, then makes the angle relative to
            // mZeroRz, giving a radius and an Rz target.
            double optR = 0;
            double optPosAngle = 0;
            Log.WriteIfEnabled(LogCategory.DATA, Name, string.Format("CalucCordXYToPolarXY: CordX:{0}, CordY{1}", CordX, CordY));
            MathLib.WSCordCartesianToPolar(CordX, CordY, ref optR, ref optPosAngle);
            MathLib.MoveToZeroPolar(optR, optPosAngle, mZeroRz, ref vDestR, ref vDestRz);
        } //CalucCordXYToPolarXY

        public void UpdateMoveStatus(double Zpositon)
        {
            // Stores the Z target only; no motion is started here.
            mDestZ = Zpositon;
        }

        /// <summary>
        /// Copies the template bytes and size into markInfo. The height comes before the width in
        /// the parameter list, so callers must pass them in that order.
        /// </summary>
        public void BuildAlgoParams(byte[] templateData, int imgHeight, int imgWidth, ref TemplateMark markInfo)
        {
            markInfo.TemplateData = templateData;
            markInfo.MarkWidth = imgWidth;
            markInfo.MarkHeight = imgHeight;

            // Sets the X alignment range to zero; no other algorithm parameter is changed here.
            markInfo.AlgoParameter.AlignRangeX = 0;
        }
        // 求平均值（删除极大值和极小值）
        private double CalculateAverageAndCutEdge(List<double> array)
        {
            // With more than three values it drops one maximum and one minimum, and it edits the
            // caller's list. For example, [1, 2, 3, 10] becomes [2, 3] and the average is 2.5.
            // With three or fewer values nothing is removed, and an empty list makes Average
            // throw.
            if (array.Count > 3)
            {
                // 删除一个极大值
                double maxValue = array.Max();
                array.Remove(maxValue);

                // 删除一个极小值
                double minValue = array.Min();
                array.Remove(minValue);

                // 求平均值
                return array.Average();

            }
            else
            {
                return array.Average();
            }
        }
        public void ExchangeMetroUnit()
        {
            // This toggles between probe unit A and probe unit B. Any other unit leaves the setting
            // unchanged, but the coordinates are still rebuilt and the message is still sent.
            if (Global.MetroUnitUseNow == MetroUnitType.MetroProbeUnitA)
            {
                Global.MetroUnitUseNowValueSet = MetroUnitType.MetroProbeUnitB;
            }
            else if (Global.MetroUnitUseNow == MetroUnitType.MetroProbeUnitB)
            {
                Global.MetroUnitUseNowValueSet = MetroUnitType.MetroProbeUnitA;
            }

            // Only Vega rebuilds the coordinate system for the unit now in use, from
            // mCurrentUnitCoord, the CCD data and mZeroRz.
            if (mComponentsInfo.MachineSeries == MachineSeries.Vega)
            {
                CoordTransfer.EstablishCoord(mCurrentUnitCoord, mCCDInfo, mZeroRz);
            }

            //send message about switch metrology unit to get the changes about rc/btw/motion
            SwitchMetroUnitMessage message = new SwitchMetroUnitMessage();
            // The message carries the unit read after the toggle, so listeners see the new
            // selection.
            message.MetroUnitNow = Global.MetroUnitUseNow;
            MessageRespository.Instance.Add(message);
        }
        private Coordinate_Transfer_BaseCode_Method.Coordinate WaferCoordTransfer_HostToSystem(Coordinate_Transfer_BaseCode_Method.Coordinate coordNeedTransfer)
        {
            // Keeps x, z, Rx and Ry as they are and mirrors the frame: y and Rz change sign. For
            // example, (1, 2, 0, 0, 0, 0.1) becomes (1, −2, 0, 0, 0, −0.1).
            double x = coordNeedTransfer.getX_();
            double y = coordNeedTransfer.getY_();
            double z = coordNeedTransfer.getZ_();
            double Rx = coordNeedTransfer.getRx_();
            double Ry = coordNeedTransfer.getRy_();
            double Rz = coordNeedTransfer.getRz_();

            y = -y;
            Rz = -Rz;

            return new Coordinate_Transfer_BaseCode_Method.Coordinate(x, y, z, Rx, Ry, Rz);
        }
        /// <summary>
        /// 双轴使用时坐标转换
        /// </summary>
        /// <param name="pixX"></param>
        /// <param name="pixY"></param>
        /// <param name="waferX"></param>
        /// <param name="waferY"></param>
        /// <param name="waferRz"></param>
        private void CalcMarkCartesianCord(double pixX, double pixY, ref double waferX, ref double waferY, ref double waferRz)
        {
            // Uses the stored feedback values without refreshing the axes, so callers should
            // request feedback first when they need a current pose.
            double curStageX = (double)mWaferStage.mXActualPosition.Value;
            double curStageY = (double)mWaferStage.mYActualPosition.Value;
            double curStageRz = (double)mWaferStage.mRzActualPosition.Value;
            if (mComponentsInfo.MachineSeries == MachineSeries.Vega)
            {
                // On Vega, CoordTransfer works in radians: the stage angle goes in as radians and
                // the result goes back to degrees after the host-to-system flip.
                curStageRz = MathLib.AngleOppositeToRadian(curStageRz);
                CoordTransfer.GetWaferCoordNow(mCurrentUnitCoord, curStageX, curStageY, curStageRz, pixX , pixY , mImgHalfWidth, mImgHalfHeight, ref waferX, ref waferY, ref waferRz);
                Coordinate_Transfer_BaseCode_Method.Coordinate coordNeedTransfer = new Coordinate_Transfer_BaseCode_Method.Coordinate(waferX, waferY, 0, 0, 0, waferRz);
                Coordinate_Transfer_BaseCode_Method.Coordinate resultTransfered = WaferCoordTransfer_HostToSystem(coordNeedTransfer);
                waferX = resultTransfered.getX_();
                waferY = resultTransfered.getY_();
                waferRz = resultTransfered.getRz_();
                waferRz = MathLib.RadianOppositeToAngle(waferRz);
            }
            else
            {
                // The polar model uses only stage Y as the radius and Rz, and it does not produce
                // a wafer rotation, so waferRz is always 0 here.
                waferRz = 0;
                MathLib.CalcMarkCartesianCord(curStageY, curStageRz, pixX, pixY, mZeroRz, mImgHalfWidth, mImgHalfHeight, mPixelSize, mMagnification, ref waferX, ref waferY);
            }
            // Both branches pass through SubStageMapping last, so the result includes the
            // sub-stage correction.
            SubStageMapping(ref waferX, ref waferY);
        }
        /// <summary>
        /// Does the same as CalcMarkCartesianCord, but for a stage pose the caller supplies instead
        /// of the live feedback, such as the pose saved when an image was taken.
        /// </summary>
        public void CalcMarkCartesianCordAtDestCord(double x, double y, double rz, double pixX, double pixY, ref double waferX, ref double waferY, ref double waferRz)
        {
            if (mComponentsInfo.MachineSeries == MachineSeries.Vega)
            {
                rz = MathLib.AngleOppositeToRadian(rz);
                CoordTransfer.GetWaferCoordNow(mCurrentUnitCoord, x, y, rz, pixX, pixY, mImgHalfWidth, mImgHalfHeight, ref waferX, ref waferY, ref waferRz);
                Coordinate_Transfer_BaseCode_Method.Coordinate coordNeedTransfer = new Coordinate_Transfer_BaseCode_Method.Coordinate(waferX, waferY, 0, 0, 0, waferRz);
                Coordinate_Transfer_BaseCode_Method.Coordinate resultTransfered = WaferCoordTransfer_HostToSystem(coordNeedTransfer);
                waferX = resultTransfered.getX_();
                waferY = resultTransfered.getY_();
                waferRz = resultTransfered.getRz_();
                waferRz = MathLib.RadianOppositeToAngle(waferRz);
            }
            else
            {
                waferRz = 0;
                MathLib.CalcMarkCartesianCord(y, rz, pixX, pixY, mZeroRz, mImgHalfWidth, mImgHalfHeight, mPixelSize, mMagnification, ref waferX, ref waferY);
            }
            SubStageMapping(ref waferX, ref waferY);
        }
        public void GetWaferCordAtDestSensorCord(double sensorX, double sensorY, double sensorRz, ref double waferX, ref double waferY, ref double waferRz)
        {
            // Uses the image centre pixel, so the result is the wafer point under the camera
            // centre for the given sensor pose. Unlike the two methods above, it skips
            // SubStageMapping.
            double pixX = mCCDInfo.Pixelcount.Width / 2;
            double pixY = mCCDInfo.Pixelcount.Height / 2;
            if (mComponentsInfo.MachineSeries == MachineSeries.Vega)
            {
                sensorRz = MathLib.AngleOppositeToRadian(sensorRz);
                CoordTransfer.GetWaferCoordNow(mCurrentUnitCoord, sensorX, sensorY, sensorRz, pixX, pixY, mImgHalfWidth, mImgHalfHeight, ref waferX, ref waferY, ref waferRz);
                Coordinate_Transfer_BaseCode_Method.Coordinate coordNeedTransfer = new Coordinate_Transfer_BaseCode_Method.Coordinate(waferX, waferY, 0, 0, 0, waferRz);
                Coordinate_Transfer_BaseCode_Method.Coordinate resultTransfered = WaferCoordTransfer_HostToSystem(coordNeedTransfer);
                waferX = resultTransfered.getX_();
                waferY = resultTransfered.getY_();
                waferRz = resultTransfered.getRz_();
                waferRz = MathLib.RadianOppositeToAngle(waferRz);
            }
            else
            {
                waferRz = 0;
                MathLib.CalcMarkCartesianCord(sensorY, sensorRz, pixX, pixY, mZeroRz, mImgHalfWidth, mImgHalfHeight, mPixelSize, mMagnification, ref waferX, ref waferY);
            }
        }
        /// <summary>
        /// Returns the wafer position under the image centre for the current stage feedback, and
        /// waferR as its radius.
        /// </summary>
        public void GetWaferCoordNow(ref double waferX, ref double waferY, ref double waferRz, ref double waferR)
        {
            double curStageX = (double)mWaferStage.mXActualPosition.Value;
            double curStageY = (double)mWaferStage.mYActualPosition.Value;
            double curStageRz = (double)mWaferStage.mRzActualPosition.Value;
            if (mComponentsInfo.MachineSeries == MachineSeries.Vega)
            {
                curStageRz = MathLib.AngleOppositeToRadian(curStageRz);
                // Passes mImgHalfWidth and mImgHalfHeight both as the pixel and as the half size,
                // so the point mapped is the image centre.
                CoordTransfer.GetWaferCoordNow(mCurrentUnitCoord, curStageX, curStageY, curStageRz, mImgHalfWidth, mImgHalfHeight, mImgHalfWidth, mImgHalfHeight, ref waferX, ref waferY, ref waferRz);
                Coordinate_Transfer_BaseCode_Method.Coordinate coordNeedTransfer = new Coordinate_Transfer_BaseCode_Method.Coordinate(waferX, waferY, 0, 0, 0, waferRz);
                Coordinate_Transfer_BaseCode_Method.Coordinate resultTransfered = WaferCoordTransfer_HostToSystem(coordNeedTransfer);
                waferX = resultTransfered.getX_();
                waferY = resultTransfered.getY_();
                waferRz = resultTransfered.getRz_();
                waferRz = MathLib.RadianOppositeToAngle(waferRz);
                // The radius is the distance of the mapped point from the wafer origin, √(x² +
                // y²).
                waferR = Math.Pow(Math.Pow(waferX, 2) +
                              Math.Pow(waferY, 2), 0.5);
            }
            else
            {
                // Outside Vega, X and Y come from WSPolarToCartesian, the radius is stage Y
                // itself, and the angle is Rz minus mZeroRz normalised by MathLib.
                WSPolarToCartesian(ref waferX, ref waferY);
                waferR = curStageY;
                waferRz = curStageRz - mZeroRz;
                MathLib.StdRz0To360(ref waferRz);
            }
            SubStageMapping(ref waferX, ref waferY);
            // Records the final coordinates together with mZeroRz through UpdateSystemCoordinate
            // after the mapping step.
            UpdateSystemCoordinate(waferX, waferY, waferRz, mZeroRz);

        }
        /// <summary>
        /// Computes the stage move that brings pixel (pixX, pixY) to the camera centre. toSE is
        /// passed to the transfer routines.
        /// </summary>
        private void DestMarkMoveToCCDCenter(double pixX, double pixY, bool toSE, ref double moveStageX, ref double moveStageY, ref double moveStageRz)
        {
            // Refreshes all three axes so the calculation starts from current positions.
            mWaferStage.AxisFeedBackPosition(Axis.Rz).WaitForCompletion();
            mWaferStage.AxisFeedBackPosition(Axis.X).WaitForCompletion();
            mWaferStage.AxisFeedBackPosition(Axis.Y).WaitForCompletion();
            double curStageX = (double)mWaferStage.mXActualPosition.Value;
            double curStageY = (double)mWaferStage.mYActualPosition.Value;
            double curStageRz = (double)mWaferStage.mRzActualPosition.Value;
            if (mComponentsInfo.MachineSeries == MachineSeries.Vega)
            {
                curStageRz = MathLib.AngleOppositeToRadian(curStageRz);
                // The target is the centre of the CCD pixel grid. Rz goes in as radians and the
                // move comes back in degrees.
                CoordTransfer.GetMarkPositionInCoordStage(mCurrentUnitCoord, toSE, pixX, pixY, mCCDInfo.Pixelcount.Width / 2, mCCDInfo.Pixelcount.Height / 2, curStageX, curStageY, curStageRz, ref moveStageX, ref moveStageY, ref moveStageRz);
                moveStageRz = MathLib.RadianOppositeToAngle(moveStageRz);
            }
            else
            {
                // Outside Vega the move is polar: only moveStageY and moveStageRz are set, and
                // moveStageX keeps the caller's value.
                MathLib.CCDCordToDestMoveVectorPolar(curStageY, curStageRz, pixX, pixY, 0, 0,
                                                     toSE, mImgHalfWidth, mImgHalfHeight, mPixelSize, mMagnification,
                                                     ref moveStageY, ref moveStageRz);
                MathLib.StdRz0ToN360(ref moveStageRz);
            }
        }
		#endregion 
	}
}
