using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cimetrix.CimControlFramework.Notifications;
using Cimetrix.Library;
using Cimetrix.Value;
using TALTALOR.Common.Base;
using TALTALOR.Common.Base.Messages;
using TALTALOR.Common.Equipment;
using TALTALOR.RecipeManager.RecipeRepository;
using Xunit;

namespace Alignment.Tests
{
    // Expected values follow the polar model: with wafer point C under the image centre, pixel p shows the wafer point
    // C + dy e_r + dx e_t, (dx, dy) = (p - image centre) k, e_r along C, e_t turned +90 degrees.
    public class TrainingRequestTests
    {
        /// <summary>
        /// The centre pixel of the 640 x 480 frame; a cross here gives (dx, dy) = (0, 0), so the
        /// found point is the one under the image centre.
        /// </summary>
        private static readonly (int, int) Mid = (320, 240);

        /// <summary>
        /// Rotates the scaled pixel offset into the radial and tangential axes of c. Example: c =
        /// (0, 10) gives a = 90 degrees, and p = (320, 250) gives dy = 10k and dx = 0, so the
        /// result is (0, 10 + 10k).
        /// </summary>
        private static (double x, double y) Seen((double x, double y) c, (int x, int y) p, double k = PublicCallTests.K)
        {
            // At c = (0, 0) Atan2 returns 0, so the axes are not turned and the offset adds as
            // (dy, dx).
            double a = Math.Atan2(c.y, c.x), dx = (p.x - 320) * k, dy = (p.y - 240) * k, cos = Math.Cos(a), sin = Math.Sin(a);
            return (c.x + dy * cos - dx * sin, c.y + dy * sin + dx * cos);
        }

        /// <summary>
        /// Compares both coordinates to nine decimal places.
        /// </summary>
        private static void Eq((double x, double y) expected, double x, double y)
        {
            Assert.Equal(expected.x, x, 9);
            Assert.Equal(expected.y, y, 9);
        }

        /// <summary>
        /// One frame per given pixel, each holding a single cross.
        /// </summary>
        private static byte[][] Frames(params (int, int)[] at) => at.Select(p => Host.Frame(p)).ToArray();
        private static double Num(Response r, string key) => double.Parse(r.Parameters[key]);
        /// <summary>
        /// Posts the mark at (10, 20) with row and column 5, pitches 5 by 4, and each cell
        /// serialized to its own JSON string inside a CxValue list.
        /// </summary>
        private static Response Train(Host host, Cell[] cells) => host.Post("WaferMapTraining", "MarkInfo", Host.Json(Mark(10, 20, 5)),
            "CellSizeX", 5.0, "CellSizeY", 4.0, "CellList", cells.Select(c => new CxValue(Host.Json(c))).ToList());
        private static Cell NewCell(long id, int row, int col, CellStatus s = CellStatus.Dies) => new Cell { Id = id, CellRow = row, CellCol = col, CellStatus = s };

        /// <summary>
        /// MarkRow and MarkCol both take rowCol; OffsetX/OffsetY place a test pad inside its cell.
        /// </summary>
        private static TemplateMark Mark(double x, double y, int rowCol = 0, double offX = 0, double offY = 0, PositionTypeEnum type = 0)
        {
            TemplateMark mark = Host.Mark(x, y);
            mark.MarkRow = mark.MarkCol = rowCol; mark.OffsetX = offX; mark.OffsetY = offY; mark.PositionType = type;
            return mark;
        }

        /// <summary>
        /// Polls until the grab count passes count, giving up after 30 s. Volatile.Read is used
        /// because the grabs happen on the task running the request. The assert turns a timeout
        /// into a named failure.
        /// </summary>
        private static void WaitGrabs(Host host, int count)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (Volatile.Read(ref host.Ccd.mGrabCount) <= count && sw.ElapsedMilliseconds < 30000)
                Thread.Sleep(1);
            Assert.True(host.Ccd.mGrabCount > count, "the run did not reach grab " + count);
        }

        [Fact]
        public void WaferMapTrainingAveragesEachCellOffsetOverThreePasses()
        {
            (int, int)[] at = { (380, 260), (300, 200), (350, 290), (270, 230) };
            // The third cell has status 0 and should not come back in the trained list.
            Cell[] cells = { NewCell(1, 5, 6), NewCell(2, 6, 5), NewCell(3, 7, 7, 0) };
            using (Host host = new Host(frames: Frames(at)))
            {
                Response r = Train(host, cells);
                Assert.True(r.Code == ResponseCode.Success, r.Message);
                List<Cell> trained = JsonHelper.DeserializeJsonToObject<List<Cell>>(r.Parameters["CellList"]);
                Assert.Equal(new long[] { 1, 2 }, trained.Select(c => c.Id)); // status 0 is not trained

                // each pass finds the start from the last one, then each cell at its pitch from it; the grabs cycle the frames
                (double x, double y) s = (10, 20);
                double[] dx = new double[2], dy = new double[2];
                // g counts grabs across all passes, three per pass (start plus two cells), and mod
                // 4 cycles the four frames: pass 0 uses frames 0, 1, 2; pass 1 uses 3, 0, 1; pass
                // 2 uses 2, 3, 0.
                for (int pass = 0, g = 0; pass < 3; pass++)
                {
                    // The start found in this pass becomes the nominal start of the next one.
                    s = Seen(s, at[g++ % 4]);
                    for (int i = 0; i < 2; i++)
                    {
                        (double x, double y) dest = (s.x + (cells[i].CellCol - 5) * 5.0, s.y - (cells[i].CellRow - 5) * 4.0);
                        // dest moves 5 in +X per column and 4 in -Y per row from the start's
                        // row/column 5. For cell 1 (row 5, col 6) that is (s.x + 5, s.y).
                        var real = Seen(dest, at[g++ % 4]);
                        // Each pass offset is rounded to four places before a third of it is
                        // added, so the sum is the mean of the three rounded offsets.
                        dx[i] += Math.Round(real.x - dest.x, 4) / 3;
                        dy[i] += Math.Round(real.y - dest.y, 4) / 3;
                    }
                }
                // The answered start is the one found in the last pass.
                Eq(s, Num(r, "StartX"), Num(r, "StartY"));
                for (int i = 0; i < 2; i++)
                    Eq((dx[i], dy[i]), trained[i].Celldx, trained[i].Celldy);
            }
        }

        [Theory]
        [InlineData(0)]
        [InlineData(2)] // the last pass
        public void AbortWaferMapTrainingDuringAPassAnswersCancel(int pass)
        {
            // Thirty cells on rows 5 to 9 and columns 5 to 10, so a pass takes 31 grabs: the start
            // plus one per cell.
            const int n = 30;
            Cell[] cells = Enumerable.Range(0, n).Select(i => NewCell(i, 5 + i / 6, 5 + i % 6)).ToArray();
            using (Host host = new Host(frames: Host.Frame(Mid)))
            {
                // Runs the training on another task so this thread can post the abort while it is
                // grabbing.
                Task<Response> run = Task.Run(() => Train(host, cells));
                // Two grabs into the chosen pass. For pass 2 that is grab 64, so the wait ends
                // once the count passes 64.
                WaitGrabs(host, pass * (n + 1) + 2);
                host.Post("AbortWaferMapTraining");
                Assert.True(run.Wait(60000));
                Assert.Equal(ResponseCode.Cancel, run.Result.Code);
                // The pass must stop before its own last grab. For pass 0 that means fewer than 31
                // grabs.
                Assert.True(host.Ccd.mGrabCount < (pass + 1) * (n + 1), "the pass went on after the abort");
                Assert.True(host.Ccd.mFocusScoreMode, "focus scoring left off after the abort");
            }
        }

        [Fact]
        public void TestPointVerifyPostsEachPadOffsetPerCell()
        {
            (int, int)[] at = { (350, 260), (380, 220), (290, 270), (330, 300), (260, 210) };
            // Both pads sit 1.0 by 0.5 from their corner. The second is measured from
            // RIGHT_BOTTON, so its nominal point is the pitch minus that offset.
            PattenMessage pattern = new PattenMessage { TestPadMarks = { Mark(0, 0, 0, 1.0, 0.5), Mark(0, 0, 0, 1.0, 0.5, PositionTypeEnum.RIGHT_BOTTON) } };
            // The second pad gets its own Id so the posted offsets can be matched to their pad.
            pattern.TestPadMarks[1].Id = 12;
            WaferMap map = new WaferMap { SelectCell = { Cells = { NewCell(1, 3, 4), NewCell(2, 4, 3) } } };
            // Records every posted notification across the three hosts below. The service is
            // process-wide, so the handler is removed in finally even if an assert fails.
            var posted = new List<NotificationPostedEventArgs>();
            EventHandler<NotificationPostedEventArgs> listen = (s, e) => posted.Add(e);
            var service = ServiceLocator<INotificationClientService, NotificationClientService>.Service;
            service.NotificationPosted += listen;
            Func<Host, Response> verify = host => host.Post("TestPointVerify", "WaferMapInfo", Host.Json(map), "PatternMsg", Host.Json(pattern),
                "GlobalMark", Host.Json(Mark(10, 20, 3)), "CellSizeX", 5.0, "CellSizeY", 4.0, "Diameter", 200.0, "OnlyCalc", false);
            try
            {
                // Five frames: the global mark, then one per pad and cell.
                using (Host host = new Host(frames: Frames(at)))
                    Assert.Equal(ResponseCode.Success, verify(host).Code);
                // No reference mark in view: an error, and nothing is posted for it.
                using (Host host = new Host(frames: Host.Frame()))
                {
                    Response r = verify(host);
                    Assert.Equal(ResponseCode.Error, r.Code);
                    // The message begins with the error code followed by its text.
                    Assert.StartsWith("20019Find first cell failed.", r.Message);
                }
                // A cell past the stage travel (row -60: y 272) ends the verification as an error, posting nothing for it.
                map.SelectCell.Cells.Insert(1, NewCell(3, -60, 4));
                // posted already holds the four offsets of the first run. The fifth is for the
                // cell ahead of the inserted one, and the run stops at the inserted cell.
                using (Host host = new Host(frames: Frames(at)))
                {
                    Response r = verify(host);
                    Assert.Equal((ResponseCode.Error, 5), (r.Code, posted.Count));
                    Assert.StartsWith("2001930101", r.Message);
                }
                // Restores the cell list of the first run, which the checks below walk in order.
                map.SelectCell.Cells.RemoveAt(1);
            }
            finally
            {
                service.NotificationPosted -= listen;
            }

            var first = Seen((10, 20), at[0]); // the global mark found first is the origin of the pads
            Assert.Equal(5, posted.Count);
            // Frame 0 was the global mark, so pad/cell pair number g uses frame g and the
            // notification at g - 1. Pads are the outer loop and cells the inner loop.
            int g = 1;
            foreach (TemplateMark pad in pattern.TestPadMarks)
                foreach (Cell cell in map.SelectCell.Cells)
                {
                    // A pad other than LEFT_TOP lies at the pitch minus its offset: (5 - 1.0, 4 -
                    // 0.5) = (4.0, 3.5).
                    bool lt = pad.PositionType == PositionTypeEnum.LEFT_TOP;
                    (double x, double y) nominal = (first.x + (cell.CellCol - 3) * 5.0 + (lt ? 1.0 : 4.0), first.y - (cell.CellRow - 3) * 4.0 + (lt ? 0.5 : 3.5));
                    var real = Seen(nominal, at[g]);
                    Film.MarkOffset offset = JsonHelper.DeserializeJsonToObject<Film.MarkOffset>(posted[g++ - 1].Text);
                    // Each post carries the pad Id, the cell Id and the cell's sequence number.
                    Assert.Equal((pad.Id, cell.Id, cell.CellId), (offset.TemplateMarkId, offset.CellId, offset.CellSeq));
                    Eq((Math.Round(real.x - nominal.x, 4), Math.Round(real.y - nominal.y, 4)), offset.Offset.X, offset.Offset.Y);
                }
            Assert.All(posted, e => Assert.Equal("VerifyTestPad", e.Topic));
        }

        /// <summary>
        /// The second case's inline comment relies on a limit of 145 in X: 143 + 5 = 148 passes it,
        /// so the second cell is taken one pitch back at 138.
        /// </summary>
        [Theory]
        [InlineData(10.0, 15.0)]
        [InlineData(143.0, 138.0)] // one pitch forward passes 145: the second cell is taken one pitch back
        public void CellSizeTrainingMeasuresTheSpanBetweenTwoFoundMarks(double x, double secondX)
        {
            (int, int)[] at = { (360, 250), (290, 215) };
            using (Host host = new Host(frames: Frames(at)))
            {
                // The mark is at (x, 20) with pitches 5 by 4. The first frame finds the first
                // cell, and the second frame finds the neighbour.
                var r = host.Post("CellSizeTraining", "MarkInfo", Host.Json(Host.Mark(x, 20)), "CellSizeX", 5.0, "CellSizeY", 4.0);
                Assert.Equal(ResponseCode.Success, r.Code);
                var a = Seen((x, 20), at[0]);
                // The neighbour is also one pitch away in Y, at 20 + 4.
                var b = Seen((secondX, 24), at[1]); // the second cell one pitch away
                // Width and height are the absolute spans between the two found points, rounded to
                // four places.
                Eq((Math.Round(Math.Abs(a.x - b.x), 4), Math.Round(Math.Abs(a.y - b.y), 4)), Num(r, "TrainedWidth"), Num(r, "TrainedHeight"));
            }
        }

        [Theory]
        [InlineData(PositionTypeEnum.LEFT_BOTTON)]
        [InlineData(PositionTypeEnum.RIGHT_TOP)]
        public void TestPointTrainingAnswersThePadOffsetFromItsCorner(PositionTypeEnum type)
        {
            (int, int)[] at = { (340, 230), (300, 270) };
            // RIGHT_TOP counts the pad from the right edge and the top. LEFT_BOTTON counts it from
            // the left edge and the bottom.
            bool right = type == PositionTypeEnum.RIGHT_TOP, bottom = !right;
            using (Host host = new Host(frames: Frames(at)))
            {
                var r = host.Post("TestPointTraining", "MarkInfo", Host.Json(Host.Mark(10, 20)), "PadInfo", Host.Json(Mark(0, 0, 0, 1.5, 1.0)),
                    "CellSizeX", 5.0, "CellSizeY", 4.0, "PosType", type.ToString());
                Assert.Equal(ResponseCode.Success, r.Code);
                var g = Seen((10, 20), at[0]);
                // The pad's nominal point measured from the mark's cell corner. For RIGHT_TOP it
                // is (10 + 3.5, 20 + 1.0) = (13.5, 21.0).
                var p = Seen((10 + (right ? 5.0 - 1.5 : 1.5), 20 + (bottom ? 4.0 - 1.0 : 1.0)), at[1]);
                double px = Math.Abs(g.x - p.x), py = Math.Abs(g.y - p.y);
                // The found span is turned back into an offset from the pad's own corner: the
                // pitch minus the span on a right or bottom corner.
                Eq((Math.Round(right ? 5.0 - px : px, 4), Math.Round(bottom ? 4.0 - py : py, 4)), Num(r, "TrainedPosX"), Num(r, "TrainedPosY"));
            }
        }

        [Fact]
        public void WSImgCordCalculateAndCordPolarToCartesianFollowThePolarModel()
        {
            using (Host host = new Host())
            {
                // This request answers Succeeded, a different code from the Success used by the
                // training requests.
                Assert.Equal(ResponseCode.Succeeded, host.Post("MoveCartesianAbs", "CordX", -30.0, "CordY", -40.0).Code);
                var r = host.Post("WSImgCordCalculate");
                Assert.Equal(ResponseCode.Succeeded, r.Code);
                Eq((-30, -40), Num(r, "WSX"), Num(r, "WSY"));
                // R is -50 at (-30, -40). Rz is the Atan2 angle in degrees, about -126.87, brought
                // into the positive range by adding 360, giving about 233.13.
                Eq((-50, Math.Atan2(-40, -30) * 180 / Math.PI + 360), Num(r, "R"), Num(r, "Rz"));

                r = host.Post("CordPolarToCartesian", "CordR", -50.0, "CordRz", 10.0);
                Assert.Equal(ResponseCode.Succeeded, r.Code);
                // a is about 78.0656 degrees, so the expected point is about (10.34, 48.92).
                double a = (10.0 + 68.0656) * Math.PI / 180; // stage Rz - ZeroRz
                Eq((50 * Math.Cos(a), 50 * Math.Sin(a)), Num(r, "CartesianX"), Num(r, "CartesianY"));
            }
        }

        [Fact]
        public void AutoDefineWaferMapMeasuresPitchesFromTheFoundMarks()
        {
            // grabs: first mark, its Y neighbour, five for the axis alignment (centred: no turn), then the three finds
            (int, int)[] at = { (350, 260), (300, 230), Mid, Mid, Mid, Mid, Mid, (370, 250), (290, 270), (340, 200) };
            // Frames 2 to 6 are centred, so the axis alignment finds no turn. Frame 7 is the
            // reference cell, frame 8 its Y neighbour and frame 9 its X neighbour.
            byte[][] frames = Frames(at);
            // a first probe for the neighbour that misses (3 grabs) is followed by one 0.4 further in +Y
            foreach (bool miss in new[] { false, true })
            using (Host host = new Host(frames: frames.Take(1).Concat(Enumerable.Repeat(Host.Frame(), miss ? 3 : 0)).Concat(frames.Skip(1)).ToArray()))
            {
                // The nominal height 4 and width 5 are the pitches the neighbour probes start
                // from.
                var r = host.Post("AutoDefineWaferMap", "MarkInfo", Host.Json(Host.Mark(10, 20)), "Diameter", 200.0, "NominalHeight", 4.0, "NominalWidth", 5.0);
                Assert.Equal(ResponseCode.Success, r.Code);
                var first = Seen((10, 20), at[0]);
                // The Y pitch is measured from the first mark to the neighbour found 4 away in +Y,
                // or 4.4 away after the missed probe.
                double pitchY = Math.Abs(Seen((first.x, first.y + 4.0 + (miss ? 0.4 : 0)), at[1]).y - first.y);
                var refCell = Seen((10, 20), at[7]);
                Eq(refCell, Num(r, "RefCellX"), Num(r, "RefCellY"));
                // CellSizeX comes from the X neighbour one nominal width away (frame 9). CellSizeY
                // comes from the Y neighbour at the measured Y pitch (frame 8).
                Eq((Seen((refCell.x + 5.0, refCell.y), at[9]).x - refCell.x, Seen((refCell.x, refCell.y + pitchY), at[8]).y - refCell.y),
                    Num(r, "CellSizeX"), Num(r, "CellSizeY"));
            }
            using (Host host = new Host(frames: Host.Frame())) // no mark: a failure, with focus scoring back on
            {
                var r = host.Post("AutoDefineWaferMap", "MarkInfo", Host.Json(Host.Mark(10, 20)), "Diameter", 200.0, "NominalHeight", 4.0, "NominalWidth", 5.0);
                // Without a mark the answer is Failure with message NoPattern, and focus scoring
                // must be on again.
                Assert.Equal((ResponseCode.Failure, "NoPattern", true), (r.Code, r.Message, host.Ccd.mFocusScoreMode));
            }
        }

        [Fact]
        public void GetImageAnswersTheServedFrame()
        {
            byte[][] frames = Frames((100, 100), (500, 400));
            using (Host host = new Host(frames: frames))
                foreach (byte[] frame in frames)
                {
                    // Each call grabs the next served frame, so the loop expects the frames in the
                    // order given.
                    var r = host.Post("GetImage", "MarkNo", 1);
                    // Angle is 0 under the default display mode.
                    Assert.Equal((ResponseCode.Success, "640", "480", "0"), (r.Code, r.Parameters["Width"], r.Parameters["Height"], r.Parameters["Angle"]));
                    Assert.Equal(frame, Convert.FromBase64String(r.Parameters["ImageData"]));
                }
            // With no frames served the message is the numeric code of AlignmentResult.UserManua.
            using (Host host = new Host()) // no image
                Assert.Equal(((int)AlignmentResult.UserManua).ToString(), host.Post("GetImage", "MarkNo", 1).Message);
        }

        [Fact]
        public void MetrocalWaferStageTrainingWritesTheMappingGrid()
        {
            (int, int)[] q = { (340, 250), (300, 230), (330, 210), (310, 260), (350, 240), (290, 250), (335, 225) };
            // Deleted first so the file read below can only be the one this run writes.
            File.Delete(RuleTests.MappingCsv);
            try
            {
                // grabs: five for the axis alignment (centred), the reference cell, then each grid point inside the wafer
                using (Host host = new Host(frames: Frames(new[] { Mid, Mid, Mid, Mid, Mid }.Concat(q).ToArray())))
                {
                    // Diameter 100 with no edge exclusion gives a wafer radius of 50. The pitch of
                    // 40 keeps the grid small.
                    var r = host.Post("MetrocalWaferStageTraining", "MarkInfo", Host.Json(Host.Mark(2, 3)),
                        "CellSizeX", 40.0, "CellSizeY", 40.0, "Diameter", 100.0, "EdgeExclusion", 0.0);
                    Assert.Equal(ResponseCode.Success, r.Code);
                }
                var origin = Seen((2, 3), q[0]);
                // Grid indices span -150 to 150 around the origin. With origin.x near 2: iMin =
                // ceil(-3.8) = -3 and iMax = floor(3.7) = 3, giving seven columns.
                int iMin = (int)Math.Ceiling((-150 - origin.x) / 40), iMax = (int)Math.Floor((150 - origin.x) / 40);
                int jMin = (int)Math.Ceiling((-150 - origin.y) / 40), jMax = (int)Math.Floor((150 - origin.y) / 40);
                // Skips the header line; each remaining line is one grid point.
                string[][] lines = File.ReadAllLines(RuleTests.MappingCsv).Skip(1).Select(l => l.Split(',')).ToArray();
                Assert.Equal((iMax - iMin + 1) * (jMax - jMin + 1), lines.Length);
                int n = 1;
                foreach (string[] f in lines)
                {
                    // Column 0 is the row and column 1 the column. Columns 2 to 5 are the position
                    // X, Y and the offset X, Y, read with invariant culture. Column 6 is the
                    // inside flag.
                    double[] v = f.Skip(2).Take(4).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                    // columns from the smallest X, rows from the largest Y
                    Eq((origin.x + (iMin + int.Parse(f[1])) * 40, origin.y + (jMax - int.Parse(f[0])) * 40), v[0], v[1]);
                    // A point is inside when it lies within the radius of 50.
                    bool inside = Math.Sqrt(v[0] * v[0] + v[1] * v[1]) <= 50;
                    Assert.Equal(inside, bool.Parse(f[6]));
                    (double x, double y) found = inside ? Seen((v[0], v[1]), q[n++]) : (v[0], v[1]);
                    // Points outside the wafer are not grabbed, so their offset must be zero.
                    Eq((found.x - v[0], found.y - v[1]), v[2], v[3]);
                }
                // Five points lie inside and use q[1] to q[5].
                Assert.Equal(6, n);
            }
            finally
            {
                File.Delete(RuleTests.MappingCsv);
            }
        }

        [Fact]
        public void AbortMetrocalWaferStageTrainingAnswersErrorAndWritesNoFile()
        {
            File.Delete(RuleTests.MappingCsv);
            using (Host host = new Host(frames: Host.Frame(Mid)))
            {
                Task<Response> run = Task.Run(() => host.Post("MetrocalWaferStageTraining", "MarkInfo", Host.Json(Host.Mark()),
                    "CellSizeX", 5.0, "CellSizeY", 5.0, "Diameter", 200.0, "EdgeExclusion", 0.0));
                WaitGrabs(host, 5 + 3); // past the axis alignment and into the mapping
                host.Post("AbortMetrocalWaferStageTraining");
                Assert.True(run.Wait(60000));
                // This abort answers Error, where the wafer map training abort answers Cancel.
                Assert.Equal(ResponseCode.Error, run.Result.Code);
                // Nothing of the mapping is written once it is aborted.
                Assert.False(File.Exists(RuleTests.MappingCsv));
            }
        }

        [Fact]
        public void ExchangeMetroUnitSwitchesTheCameraScale()
        {
            // Each post switches the unit: first to B, where the camera scale halves, then back to
            // A.
            using (Host host = new Host())
                foreach ((MetroUnitType unit, double k) in new[] { (MetroUnitType.MetroProbeUnitB, PublicCallTests.K / 2), (MetroUnitType.MetroProbeUnitA, PublicCallTests.K) })
                {
                    // This request answers no response.
                    Assert.Null(host.Post("ExchangeMetroUnit"));
                    Assert.Equal(unit, Global.MetroUnitUseNow);
                    // The switch also leaves a SwitchMetroUnitMessage as the repository's last
                    // item.
                    Assert.Equal(unit, ((SwitchMetroUnitMessage)MessageRespository.Instance.Items.Last()).MetroUnitNow);
                    double x = 0, y = 0, rz = 0;
                    // Stage at (0, -50) with the zero Rz and the mark at pixel (420, 300). The
                    // result should follow the polar model at the unit's scale.
                    host.Al.CalcMarkCartesianCordAtDestCord(0, -50, host.Al.mZeroRz, 420, 300, ref x, ref y, ref rz);
                    Eq(Seen((50, 0), (420, 300), k), x, y);
                }
        }

        [Fact]
        public void NotifyUIEditStatusTurnsTheImageWithTheWafer()
        {
            using (Host host = new Host(frames: Host.Frame(Mid)))
            {
                host.Post("MoveCartesianAbs", "CordX", -30.0, "CordY", -40.0);
                // Reads the Angle that GetImage answers for the served frame.
                Func<double> angle = () => Num(host.Post("GetImage", "MarkNo", 1), "Angle");
                host.Post("NotifyUIEditStatus", "IsEditingRecipe", true);
                Assert.Equal(0, angle()); // display mode 0 reports no angle
                // Host.Dispose sets this key back to empty, which reads as the default.
                Host.Set("ECS.Alignment.DisplayMode", "2");
                // In display mode 2 the angle is the stage's Atan2 angle in degrees, about
                // -126.87, with no 360 added.
                Assert.Equal(Math.Atan2(-40, -30) * 180 / Math.PI, angle(), 9);
                host.Post("NotifyUIEditStatus", "IsEditingRecipe", false);
                // Leaving recipe editing reports no angle even with display mode 2 still set.
                Assert.Equal(0, angle());
            }
        }
    }
}
