/*
 * Tests the alignment handler's geometry and its failure paths. Each test builds a Host,
 * optionally with a machine series and a queue of camera frames, then either calls the handler's
 * members through Al or posts a named request and reads the Response. Tests that need a horizontal
 * mapping write the CSV at MappingCsv with WriteMappingCsv, switch it on through Host.Set, and
 * delete the file in a finally block so no later test reads it. Near, MoveStage, StageY, StageRz,
 * Wafer and K come in through the static using of PublicCallTests. The camera's grab count shows
 * how many frames a job consumed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using Cimetrix.CimControlFramework.Common.Commands;
using Cimetrix.CimControlFramework.Notifications;
using TALTALOR.Common.Base;
using TALTALOR.Common.Equipment;
using TALTALOR.RecipeManager.RecipeRepository;
using Xunit;
using static Alignment.Tests.PublicCallTests;

namespace Alignment.Tests
{
    /// <summary>The rules and error paths the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>The path LoadHorMappingInfo reads (the handler's expression, backslashes and all).</summary>
        internal static readonly string MappingCsv = AppDomain.CurrentDomain.BaseDirectory + @"Data\WSMetrologyData\" + "WSHorMapping.csv";

        /// <summary>
        /// A 3 x 3 grid, X -10, 0, 10 (columns), Y 10, 0, -10 (rows). Offsets by row: (0.01, 0), (0.02, -0.01), (0.03, -0.02);
        /// (0, 0.01), (0.04, 0.03), (0.01, 0.005); (0, 0), (9, 9) INVALID, (0, 0).
        /// </summary>
        internal static void WriteMappingCsv()
        {
            // The arrays are indexed by i = row * 3 + col, so index 7 is row 2, column 1, the
            // point (0, -10), which carries the (9, 9) offset.
            double[] ox = { 0.01, 0.02, 0.03, 0, 0.04, 0.01, 0, 9, 0 }, oy = { 0, -0.01, -0.02, 0.01, 0.03, 0.005, 0, 9, 0 };
            // Row is i / 3 and Col is i % 3, so NominalX = -10 + 10 * col and NominalY = 10 - 10 *
            // row; for example i = 5 gives row 1, col 2, point (10, 0), offset (0.01, 0.005).
            // Valid is false only for i = 7. Invariant formatting keeps the decimal point whatever
            // the current culture is.
            File.WriteAllLines(MappingCsv, new[] { "Row,Col,NominalX,NominalY,OffsetX,OffsetY,Valid,Score" }.Concat(Enumerable.Range(0, 9).Select(i =>
                FormattableString.Invariant($"{i / 3},{i % 3},{-10 + 10 * (i % 3)},{10 - 10 * (i / 3)},{ox[i]},{oy[i]},{i != 7},1"))));
        }

        [Fact]
        public void CalcSearchPosWalksASquareSpiral()
        {
            using (Host host = new Host())
            {
                // With a 0.5 step from (1, 2), the eight calls trace the positions listed in
                // expected.
                host.Al.mSearchStep = 0.5;
                double x = 1, y = 2;
                // Legs of 1, 1, 2, 2, 3, ... steps: +x, +y, -x -x, -y -y, +x +x +x, ...
                double[,] expected = { { 1.5, 2 }, { 1.5, 2.5 }, { 1, 2.5 }, { 0.5, 2.5 }, { 0.5, 2 }, { 0.5, 1.5 }, { 1, 1.5 }, { 1.5, 1.5 } };
                for (int i = 1; i <= 8; i++)
                {
                    // x and y are passed by ref and overwritten, so each call steps on from where
                    // the previous call left the point.
                    host.Al.CalcSearchPos(i, ref x, ref y);
                    Near(expected[i - 1, 0], expected[i - 1, 1], (x, y), 12);
                }
            }
        }

        [Fact]
        public void StageMappingFillsInvalidPointsByLinearFitOfTheirNeighbours()
        {
            // The mark sits at a radius 0.0048 r further out than each nominal point (10 px per mm of radius):
            // a linear offset field 0.0048 (x, y). Wafer radius 10.5, pitch 5: 13 grid points are visited,
            // row by row from the top. (10, 0) and (0, -10) show no mark (3 grabs each) and must be filled.
            Func<double, byte[]> at = r => Host.Frame((320, 240 + (int)Math.Round(r * 10)));
            // A blank frame holds no cross, so the point it is grabbed at shows no mark.
            byte[] blank = Host.Frame();
            // d is the radius of the diagonal points such as (5, 5), about 7.07; at(d) puts the
            // mark 71 px below the centre row.
            double d = Math.Sqrt(50);
            // The walk's order gives (0, 10) at(10), then the three points of y = 5, the five of y
            // = 0 with (10, 0) blank, the three of y = -5, and (0, -10) blank. One more frame,
            // at(0), comes first. That is 1 + 11 + 2 * 3 = 18 frames.
            List<byte[]> frames = new List<byte[]> { at(0), at(10), at(d), at(5), at(d), at(10), at(5), at(0), at(5), blank, blank, blank, at(d), at(5), at(d), blank, blank, blank };
            // A fresh name under the temp folder keeps parallel runs apart; the finally block
            // deletes the file.
            string csv = Path.Combine(Path.GetTempPath(), "map" + Guid.NewGuid().ToString("N") + ".csv");
            try
            {
                using (Host host = new Host(MachineSeries.ThreeD, frames.ToArray()))
                {
                    ICommandResult result = host.Al.ExecuteMetrocalWaferStageMapping(Host.Mark(), 0, 0, 5, 5, 10.5, 0, csv);
                    Assert.True(result.Succeeded, result.ErrorCode);
                    // Every queued frame must be used, including the three retries at each point
                    // without a mark.
                    Assert.Equal(frames.Count, host.Ccd.mGrabCount);
                }
                Func<string, double> num = t => double.Parse(t, CultureInfo.InvariantCulture);
                // The CSV is read back keyed by its nominal X and Y columns, rounded to integers;
                // the header is skipped.
                Dictionary<(int, int), string[]> grid = File.ReadAllLines(csv).Skip(1).Select(l => l.Split(',')).ToDictionary(f => ((int)Math.Round(num(f[2])), (int)Math.Round(num(f[3]))));
                Func<int, int, (double x, double y, string valid)> point = (x, y) => (num(grid[(x, y)][4]), num(grid[(x, y)][5]), grid[(x, y)][6]);

                // (0, 10) lies straight out along +Y, so its offset is (0, 0.0048 * 10). Rounding
                // to 9 places absorbs floating-point noise.
                Assert.Equal((0, 0.048, "True"), (Math.Round(point(0, 10).x, 9), Math.Round(point(0, 10).y, 9), point(0, 10).valid));
                // Filled: X offset fitted against X over the block toward the centre, Y against Y.
                Assert.Equal("True", point(10, 0).valid);
                // The filled value is fitted rather than measured, so only three decimals are
                // compared.
                Near(0.048, 0, (point(10, 0).x, point(10, 0).y), 3);
                Assert.Equal("True", point(0, -10).valid);
                Near(0, -0.048, (point(0, -10).x, point(0, -10).y), 3);
                // Outside the wafer: never measured, never filled.
                Assert.Equal("False", point(10, 5).valid);
            }
            finally
            {
                // The temp CSV is removed even when an assertion fails.
                File.Delete(csv);
            }
        }

        [Fact]
        public void CalcTargetMappingOffsetByAreaWeighsTheCornersBilinearly()
        {
            using (Host host = new Host())
            {
                // The result arrives through the ref parameter, so it starts as a default
                // PointVector.
                PointVector offset = new PointVector();
                // Cell 10 wide, 5 high; target 3 right, 1 up of the lower-left corner: tx = 0.3, ty = 0.2.
                host.Al.CalcTargetMappingOffsetByArea(5, 10, new PointVector(1, 10), new PointVector(2, 20), new PointVector(3, 30), new PointVector(4, 40),
                    new PointVector(100, 50), new PointVector(103, 51), ref offset);

                // LLC 0.7 * 0.8, LUC 0.7 * 0.2, RLC 0.3 * 0.8, RUC 0.3 * 0.2
                Near(0.56 * 1 + 0.14 * 2 + 0.24 * 3 + 0.06 * 4, 0.56 * 10 + 0.14 * 20 + 0.24 * 30 + 0.06 * 40, (offset.x, offset.y));
            }
        }

        [Fact]
        public void GetCellCornerInfoFromNeighboursAveragesTheNearestRing()
        {
            using (Host host = new Host())
            {
                host.Al.mDiameter = 300;
                PointVector target = new PointVector(10, 10);
                // Celldy is always -Celldx, so each average found in x has a mirrored value in y.
                Func<int, int, double, CellStatus, Cell> cell = (r, c, dx, s) => new Cell { CellRow = r, CellCol = c, Celldx = dx, Celldy = -dx, CellStatus = s };
                Func<Cell[], PointVector> corner = cells =>
                {
                    PointVector p = new PointVector();
                    // Each call gets a fresh PointVector and target cell "5,5"; only the cell list
                    // changes between cases.
                    host.Al.GetCellCornerInfoFromNeighbours("5,5", new ObservableCollection<Cell>(cells), target, ref p);
                    return p;
                };

                // First ring found: the second ring (6,6) and a cell that is not a die are left out.
                PointVector p1 = corner(new[] { cell(5, 6, 0.01, CellStatus.Dies), cell(4, 5, 0.03, CellStatus.Target), cell(6, 6, 9, CellStatus.Dies), cell(6, 5, 9, 0) });
                Assert.True(p1.valid);
                // The mean of (5,6) at 0.01 and (4,5) at 0.03; the Target status counts like Dies
                // here.
                Assert.Equal(0.02, p1.x, 12);
                Assert.Equal(-0.02, p1.y, 12);
                // No first ring: the diagonal neighbours.
                PointVector p2 = corner(new[] { cell(6, 6, 0.04, CellStatus.Dies), cell(4, 4, 0.02, CellStatus.Dies), cell(5, 7, 9, CellStatus.Dies) });
                Assert.True(p2.valid);
                // The mean of the diagonals' 0.04 and 0.02; (5,7), two columns away, is left out.
                Assert.Equal(0.03, p2.x, 12);
                // Nothing around: invalid, zero.
                PointVector p3 = corner(new[] { cell(5, 7, 9, CellStatus.Dies) });
                Assert.False(p3.valid);
                Assert.Equal(0, p3.x);
            }
        }

        [Fact]
        public void StageMappingAddsTheInterpolatedOffsetAndSubTakesItOff()
        {
            WriteMappingCsv();
            try
            {
                // The flag is read when AddStageMapping runs, as the switch-off further down
                // shows.
                Host.Set("ECS.WS.StageMapping.UseHorMapping", "true");
                using (Host host = new Host())
                {
                    // (x, y) -> expected offset; see WriteMappingCsv for the grid.
                    foreach ((double x, double y, double ox, double oy) in new[]
                    {
                        (3.0, 4.0, 0.0278, 0.0083),   // weights 0.28, 0.12, 0.42, 0.18 on [0,1], [0,2], [1,1], [1,2]
                        (0.0, -5.0, 0.02, 0.015),     // half [1,1], half [2,1], which is invalid and counts as 0
                        (50.0, 50.0, 0.03, -0.02),    // outside the grid: clamped to corner [0,2]
                    })
                    {
                        double mx = x, my = y;
                        host.Al.AddStageMapping(ref mx, ref my);
                        // For (3, 4), for example, x gains 0.28 * 0.02 + 0.12 * 0.03 + 0.42 * 0.04
                        // + 0.18 * 0.01 = 0.0278.
                        Near(x + ox, y + oy, (mx, my));
                        host.Al.SubStageMapping(ref mx, ref my);
                        // The round trip through Sub is checked to 6 decimals.
                        Near(x, y, (mx, my), 6);
                    }

                    // Switched off by configuration: nothing is added.
                    Host.Set("ECS.WS.StageMapping.UseHorMapping", "false");
                    double px = 3, py = 4;
                    host.Al.AddStageMapping(ref px, ref py);
                    Assert.Equal((3.0, 4.0), (px, py));
                }
            }
            finally
            {
                // The mapping file is removed so that no later host reads this grid.
                File.Delete(MappingCsv);
            }
        }

        [Theory]
        [InlineData(MachineSeries.ThreeD, false, 0, -100, -30, 400, 300)]
        [InlineData(MachineSeries.ThreeD, true, 0, -40, -200, 100, 50)]
        [InlineData(MachineSeries.Vega, false, 5, -20, 10, 400, 300)]
        [InlineData(MachineSeries.Vega, true, -3, 12, -45, 100, 50)]
        public void PixelToWaferThenToTheCentreReadsTheSamePoint(MachineSeries series, bool unitB, double sx, double sy, double srz, double pixX, double pixY)
        {
            using (Host host = new Host(series))
            {
                if (unitB)
                    Global.MetroUnitUseNowValueSet = MetroUnitType.MetroProbeUnitB;
                MoveStage(host, sx, sy, srz);
                double wx = 0, wy = 0, wrz = 0;
                host.Al.CalcMarkCartesianCordAtDestCord(sx, sy, srz, pixX, pixY, ref wx, ref wy, ref wrz);
                // Only non-Vega series are checked against the polar model, with radius -sy and
                // angle srz - mZeroRz; Vega is checked only by the round trip below.
                if (series != MachineSeries.Vega)
                    Near(wx, wy, Wafer(-sy, srz - host.Al.mZeroRz, pixX, pixY, unitB ? K / 2 : K));

                // The move must bring the same wafer point under the image centre, which
                // GetWaferCoordNow then reads back.
                Assert.True(host.Al.MovetoCCDCenterPolar(pixX, pixY, false).Succeeded);

                double x = 0, y = 0, rz = 0, r = 0;
                host.Al.GetWaferCoordNow(ref x, ref y, ref rz, ref r);
                Near(wx, wy, (x, y), 6);
            }
        }

        [Theory]
        [InlineData(MachineSeries.ThreeD, 30, 40)]
        [InlineData(MachineSeries.Vega, 30, 40)]
        [InlineData(MachineSeries.Vega, -12, 7)]
        public void Move2PointAbsThenGetWaferCoordNowReadsThePointBack(MachineSeries series, double px, double py)
        {
            using (Host host = new Host(series))
            {
                // The third argument is the Rz value, 0 here.
                Assert.True(host.Al.Move2PointAbs(px, py, 0).Succeeded);

                double x = 0, y = 0, rz = 0, r = 0;
                host.Al.GetWaferCoordNow(ref x, ref y, ref rz, ref r);
                Near(px, py, (x, y), 6);
            }
        }

        [Fact]
        public void MissingOrWronglyTypedParameters()
        {
            using (Host host = new Host(frames: Host.Frame((320, 240))))
            {
                // Read inside the handler's try: a Rejected response with the handler's code.
                Response missing = host.Post("MoveToCCDCenter", "CordY", 1.0);
                Assert.Equal(ResponseCode.Rejected, missing.Code);
                Assert.StartsWith("20015", missing.Message);
                // CordX is passed as an int, not a double, and gets the same code as a missing
                // value.
                Response wrongType = host.Post("MoveToCCDCenter", "CordX", 1, "CordY", 1.0);
                Assert.Equal(ResponseCode.Rejected, wrongType.Code);
                Assert.StartsWith("20015", wrongType.Message);
                // Only CellSizeY is given; this path answers Error, not Rejected.
                Response training = host.Post("MetrocalWaferStageTraining", "CellSizeY", 5.0);
                Assert.Equal(ResponseCode.Error, training.Code);
                Assert.StartsWith("20002", training.Message);
                // Read before the try: the exception leaves the handler and PostRequest passes it to the poster.
                Assert.Throws<KeyNotFoundException>(() => host.Post("PatternRecognition"));
                // A double diameter throws an InvalidCastException, while the int 300 below gets
                // through.
                Assert.Throws<InvalidCastException>(() => host.Post("FlatOrientation", "WaferDiameter", 200.0));
                // Neither exception moved the stage.
                Assert.Equal(0.0, StageY(host));
                // A diameter without flat parameters is a failed result, answered with the handler's code.
                Response flat = host.Post("FlatOrientation", "WaferDiameter", 300);
                Assert.Equal(ResponseCode.Rejected, flat.Code);
                // The code is followed directly by the handler's text and the diameter.
                Assert.StartsWith("20018Do not have diameter300", flat.Message);
            }
        }

        [Fact]
        public void MovePastTheTravelLimitIsRefusedWithoutMoving()
        {
            using (Host host = new Host())
            {
                // The point lies 300 mm out along the current angle line (wafer angle 68.0656 deg).
                double a = 68.0656 * Math.PI / 180;
                // The point lies on the current ray, so only the travel limit stops it; 30101
                // appears after the request's own 20015.
                Response response = host.Post("MoveToCCDCenter", "CordX", 300 * Math.Cos(a), "CordY", 300 * Math.Sin(a));
                Assert.Equal(ResponseCode.Rejected, response.Code);
                Assert.StartsWith("20015", response.Message);
                Assert.Contains("30101", response.Message);

                Response abs = host.Post("MoveCartesianAbs", "CordX", 0.0, "CordY", 300.0);
                Assert.Equal(ResponseCode.Rejected, abs.Code);
                // The request code 20009 is followed directly by the move's 30101.
                Assert.StartsWith("2000930101", abs.Message);

                ICommandResult result = host.Al.Move2PointAbs(0, 300, 0);
                Assert.True(result.Failed);
                Assert.StartsWith("30101", result.ErrorCode);
                // Neither refused move changed Y or Rz.
                Assert.Equal((0.0, 0.0), (StageY(host), StageRz(host)));
            }
        }

        [Fact]
        public void MoveAndMatchWithoutAMarkAnswersNoPattern()
        {
            using (Host host = new Host(frames: Host.Frame()))
            {
                double x = 0, y = 0;
                int markNo = -1;
                ICommandResult result = host.Al.MoveAndMatch(Host.Mark(), 10, 20, ref x, ref y, ref markNo);

                // On failure x and y hold the requested point, and markNo is 0.
                Assert.Equal((true, "NoPattern", 10.0, 20.0, 0), (result.Failed, result.ErrorCode, x, y, markNo));
                // Match, refocus and match, step +70 um and match.
                Assert.Equal(3, host.Ccd.mGrabCount);
            }
        }

        [Fact]
        public void FindRefCellWithTwoMarksOrALostSecondMatchFailsWithoutSearchingOn()
        {
            using (Host host = new Host(frames: Host.Frame((200, 150), (450, 330))))
            {
                TemplateMark mark = Host.Mark();
                mark.PRSearchStep = 4;
                double x = 0, y = 0;
                ICommandResult result = host.Al.FindRefCell(mark, 0, 50, ref x, ref y);

                Assert.Equal((true, "Find more than one mark."), (result.Failed, result.ErrorCode));
                // The search stops at the first frame with two marks, after 3 grabs, although
                // PRSearchStep is 4.
                Assert.Equal(3, host.Ccd.mGrabCount);
            }
            // The mark found first is gone at the second match (and its two retries) after the move to it.
            using (Host host = new Host(frames: new[] { Host.Frame((400, 300)), Host.Frame(), Host.Frame(), Host.Frame() }))
            {
                double x = 0, y = 0;
                ICommandResult result = host.Al.FindRefCell(Host.Mark(), 0, 50, ref x, ref y);
                // The first frame shows the mark at (400, 300); the three blank frames that follow
                // serve the second match and its two retries.
                Assert.Equal((true, "Can not find mark."), (result.Failed, result.ErrorCode));
            }
        }

        [Fact]
        public void FindCellFailsOnTwoMarksOrAFailedMoveToTheMark()
        {
            // Two crosses in view; then one cross whose wafer point (200.0188, 0) is past the stage travel.
            foreach ((double x, byte[] frame, string code) in new[] { (100.0, Host.Frame((200, 150), (450, 330)), "Find more than one mark."),
                (199.99, Host.Frame((320, 300)), "30101") })
                using (Host host = new Host(frames: frame))
                {
                    double realX = 0, realY = 0;
                    // In the second case the mark sits 60 px from the centre row, 60 * K = 0.0288
                    // mm, which added to 199.99 gives the wafer point 200.0188.
                    ICommandResult result = host.Al.FindCell(Host.Mark(), x, 0, ref realX, ref realY);
                    Assert.True(result.Failed, "FindCell succeeded");
                    // StartsWith, since the error code may be followed by more text.
                    Assert.StartsWith(code, result.ErrorCode);
                }
        }
    }
}
