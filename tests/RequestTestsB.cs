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
    /// <summary>
    /// Map training, test points, coordinates, images, stage mapping and unit requests. Expected values follow the
    /// polar model (ThreeD, CCDCenterY 0): with wafer point C under the image centre, pixel (px, py) is the wafer
    /// point C + dy e_r + dx e_t, dx = (px - 320) k, dy = (py - 240) k, e_r along C, e_t turned +90 degrees.
    /// </summary>
    public class RequestTestsB
    {
        private const double KA = 0.00048, KB = 0.00024;
        private static readonly (int, int) Mid = (320, 240);

        private static (double x, double y) Seen((double x, double y) c, (int x, int y) p, double k = KA)
        {
            double a = Math.Atan2(c.y, c.x), dx = (p.x - 320) * k, dy = (p.y - 240) * k;
            return (c.x + dy * Math.Cos(a) - dx * Math.Sin(a), c.y + dy * Math.Sin(a) + dx * Math.Cos(a));
        }

        private static byte[][] Frames(params (int, int)[] at) => at.Select(p => Host.Frame(p)).ToArray();
        private static double D(Response r, string key) => double.Parse(r.Parameters[key]);
        private static List<CxValue> Cells(params Cell[] cells) => cells.Select(c => new CxValue(Host.Json(c))).ToList();
        private static Cell NewCell(long id, int row, int col, CellStatus s = CellStatus.Dies) => new Cell { Id = id, CellRow = row, CellCol = col, CellStatus = s };
        private static string MapFile => AppDomain.CurrentDomain.BaseDirectory + @"Data\WSMetrologyData\" + "WSHorMapping.csv";

        private static void WaitGrabs(Host host, int count)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (Volatile.Read(ref host.Ccd.mGrabCount) <= count)
            {
                Assert.True(sw.ElapsedMilliseconds < 30000, "the run did not reach grab " + count);
                Thread.Sleep(1);
            }
        }

        [Fact]
        public void WaferMapTrainingAveragesEachCellOffsetOverThreePasses()
        {
            (int, int)[] at = { (380, 260), (300, 200), (350, 290), (270, 230) };
            TemplateMark mark = Host.Mark(10, 20);
            mark.MarkRow = 5; mark.MarkCol = 5;
            Cell[] cells = { NewCell(1, 5, 6), NewCell(2, 6, 5), NewCell(3, 7, 7, 0) };
            using (Host host = new Host(frames: Frames(at)))
            {
                Response r = host.Post("WaferMapTraining", "MarkInfo", Host.Json(mark), "CellSizeX", 5.0, "CellSizeY", 4.0, "CellList", Cells(cells));
                Assert.True(r.Code == ResponseCode.Success, r.Message);
                List<Cell> trained = JsonHelper.DeserializeJsonToObject<List<Cell>>(r.Parameters["CellList"]);
                Assert.Equal(new long[] { 1, 2 }, trained.Select(c => c.Id));

                (double x, double y) s = (10, 20);
                var dx = new List<double>[] { new List<double>(), new List<double>() };
                var dy = new List<double>[] { new List<double>(), new List<double>() };
                int g = 0;
                for (int pass = 0; pass < 3; pass++)
                {
                    s = Seen(s, at[g++ % 4]);
                    for (int i = 0; i < 2; i++)
                    {
                        (double x, double y) dest = (s.x + (cells[i].CellCol - 5) * 5.0, s.y - (cells[i].CellRow - 5) * 4.0);
                        var real = Seen(dest, at[g++ % 4]);
                        dx[i].Add(Math.Round(real.x - dest.x, 4));
                        dy[i].Add(Math.Round(real.y - dest.y, 4));
                    }
                }
                Assert.Equal(s.x, D(r, "StartX"), 9);
                Assert.Equal(s.y, D(r, "StartY"), 9);
                for (int i = 0; i < 2; i++)
                {
                    Assert.Equal(dx[i].Average(), trained[i].Celldx, 9);
                    Assert.Equal(dy[i].Average(), trained[i].Celldy, 9);
                }
            }
        }

        [Theory]
        [InlineData(0)]
        [InlineData(2)]
        public void AbortWaferMapTrainingDuringAPassAnswersCancel(int pass)
        {
            const int n = 30;
            TemplateMark mark = Host.Mark(10, 20);
            mark.MarkRow = 5; mark.MarkCol = 5;
            Cell[] cells = Enumerable.Range(0, n).Select(i => NewCell(i, 5 + i / 6, 5 + i % 6)).ToArray();
            using (Host host = new Host(frames: Host.Frame(Mid)))
            {
                Task<Response> run = Task.Run(() => host.Post("WaferMapTraining", "MarkInfo", Host.Json(mark), "CellSizeX", 5.0, "CellSizeY", 4.0, "CellList", Cells(cells)));
                WaitGrabs(host, pass * (n + 1) + 2);
                host.Post("AbortWaferMapTraining");
                Assert.True(run.Wait(60000));
                Assert.Equal(ResponseCode.Cancel, run.Result.Code);
                Assert.True(host.Ccd.mGrabCount < (pass + 1) * (n + 1), "the pass went on after the abort");
            }
        }

        [Fact]
        public void TestPointVerifyPostsEachPadOffsetPerCell()
        {
            (int, int)[] at = { (350, 260), (380, 220), (290, 270), (330, 300), (260, 210) };
            TemplateMark global = Host.Mark(10, 20);
            global.MarkRow = 3; global.MarkCol = 3;
            TemplateMark pad1 = Host.Mark(), pad2 = Host.Mark();
            pad1.Id = 11; pad1.OffsetX = 1.0; pad1.OffsetY = 0.5; pad1.PositionType = PositionTypeEnum.LEFT_TOP;
            pad2.Id = 12; pad2.OffsetX = 1.0; pad2.OffsetY = 0.5; pad2.PositionType = PositionTypeEnum.RIGHT_BOTTON;
            WaferMap map = new WaferMap();
            map.SelectCell.Cells.Add(NewCell(1, 3, 4));
            map.SelectCell.Cells.Add(NewCell(2, 4, 3));
            PattenMessage pattern = new PattenMessage();
            pattern.TestPadMarks.Add(pad1);
            pattern.TestPadMarks.Add(pad2);

            List<NotificationPostedEventArgs> posted = new List<NotificationPostedEventArgs>();
            EventHandler<NotificationPostedEventArgs> listen = (s, e) => posted.Add(e);
            INotificationClientService service = ServiceLocator<INotificationClientService, NotificationClientService>.Service;
            service.NotificationPosted += listen;
            try
            {
                using (Host host = new Host(frames: Frames(at)))
                {
                    Response r = host.Post("TestPointVerify", "WaferMapInfo", Host.Json(map), "PatternMsg", Host.Json(pattern), "GlobalMark", Host.Json(global),
                        "CellSizeX", 5.0, "CellSizeY", 4.0, "Diameter", 200.0, "OnlyCalc", false);
                    Assert.Equal(ResponseCode.Success, r.Code);
                }
            }
            finally
            {
                service.NotificationPosted -= listen;
            }

            var first = Seen((10, 20), at[0]);
            int g = 1;
            Assert.Equal(4, posted.Count);
            foreach (TemplateMark pad in pattern.TestPadMarks)
                foreach (Cell cell in map.SelectCell.Cells)
                {
                    (double x, double y) corner = pad.PositionType == PositionTypeEnum.LEFT_TOP ? (1.0, 0.5) : (5.0 - 1.0, 4.0 - 0.5);
                    (double x, double y) nominal = (first.x + (cell.CellCol - 3) * 5.0 + corner.x, first.y - (cell.CellRow - 3) * 4.0 + corner.y);
                    var real = Seen(nominal, at[g]);
                    NotificationPostedEventArgs e = posted[g - 1];
                    Film.MarkOffset offset = JsonHelper.DeserializeJsonToObject<Film.MarkOffset>(e.Text);
                    Assert.Equal("VerifyTestPad", e.Topic);
                    Assert.Equal((pad.Id, cell.Id, cell.CellId), (offset.TemplateMarkId, offset.CellId, offset.CellSeq));
                    Assert.Equal(Math.Round(real.x - nominal.x, 4), offset.Offset.X, 9);
                    Assert.Equal(Math.Round(real.y - nominal.y, 4), offset.Offset.Y, 9);
                    g++;
                }
        }

        [Theory]
        [InlineData(10.0, 20.0, 15.0)]   // second cell one pitch forward
        [InlineData(143.0, 20.0, 138.0)] // past 145 it is taken one pitch back
        public void CellSizeTrainingMeasuresTheSpanBetweenTwoFoundMarks(double x, double y, double secondX)
        {
            (int, int)[] at = { (360, 250), (290, 215) };
            using (Host host = new Host(frames: Frames(at)))
            {
                Response r = host.Post("CellSizeTraining", "MarkInfo", Host.Json(Host.Mark(x, y)), "CellSizeX", 5.0, "CellSizeY", 4.0);
                Assert.Equal(ResponseCode.Success, r.Code);
                var a = Seen((x, y), at[0]);
                var b = Seen((secondX, y + 4.0), at[1]);
                Assert.Equal(Math.Round(Math.Abs(a.x - b.x), 4), D(r, "TrainedWidth"), 9);
                Assert.Equal(Math.Round(Math.Abs(a.y - b.y), 4), D(r, "TrainedHeight"), 9);
            }
        }

        [Theory]
        [InlineData(PositionTypeEnum.LEFT_TOP)]
        [InlineData(PositionTypeEnum.LEFT_BOTTON)]
        [InlineData(PositionTypeEnum.RIGHT_TOP)]
        [InlineData(PositionTypeEnum.RIGHT_BOTTON)]
        public void TestPointTrainingAnswersThePadOffsetFromItsCorner(PositionTypeEnum type)
        {
            (int, int)[] at = { (340, 230), (300, 270) };
            TemplateMark pad = Host.Mark();
            pad.OffsetX = 1.5; pad.OffsetY = 1.0;
            bool right = type == PositionTypeEnum.RIGHT_TOP || type == PositionTypeEnum.RIGHT_BOTTON;
            bool bottom = type == PositionTypeEnum.LEFT_BOTTON || type == PositionTypeEnum.RIGHT_BOTTON;
            using (Host host = new Host(frames: Frames(at)))
            {
                Response r = host.Post("TestPointTraining", "MarkInfo", Host.Json(Host.Mark(10, 20)), "PadInfo", Host.Json(pad),
                    "CellSizeX", 5.0, "CellSizeY", 4.0, "PosType", type.ToString());
                Assert.Equal(ResponseCode.Success, r.Code);
                var g = Seen((10, 20), at[0]);
                var p = Seen((10 + (right ? 5.0 - 1.5 : 1.5), 20 + (bottom ? 4.0 - 1.0 : 1.0)), at[1]);
                double px = Math.Abs(g.x - p.x), py = Math.Abs(g.y - p.y);
                Assert.Equal(Math.Round(right ? 5.0 - px : px, 4), D(r, "TrainedPosX"), 9);
                Assert.Equal(Math.Round(bottom ? 4.0 - py : py, 4), D(r, "TrainedPosY"), 9);
            }
        }

        [Fact]
        public void WSImgCordCalculateAnswersTheWaferPointUnderTheCentre()
        {
            using (Host host = new Host())
            {
                Assert.Equal(ResponseCode.Succeeded, host.Post("MoveCartesianAbs", "CordX", -30.0, "CordY", -40.0).Code);
                Response r = host.Post("WSImgCordCalculate");
                Assert.Equal(ResponseCode.Succeeded, r.Code);
                Assert.Equal(-30.0, D(r, "WSX"), 9);
                Assert.Equal(-40.0, D(r, "WSY"), 9);
                Assert.Equal(-50.0, D(r, "R"), 9);
                Assert.Equal(Math.Atan2(-40, -30) * 180 / Math.PI + 360, D(r, "Rz"), 9);
            }
        }

        [Fact]
        public void CordPolarToCartesianFollowsThePolarModel()
        {
            using (Host host = new Host())
            {
                Response r = host.Post("CordPolarToCartesian", "CordR", -50.0, "CordRz", 10.0);
                Assert.Equal(ResponseCode.Succeeded, r.Code);
                double a = (10.0 + 68.0656) * Math.PI / 180;
                Assert.Equal(50 * Math.Cos(a), D(r, "CartesianX"), 9);
                Assert.Equal(50 * Math.Sin(a), D(r, "CartesianY"), 9);
            }
        }

        [Fact]
        public void AutoDefineWaferMapMeasuresPitchesFromTheFoundMarks()
        {
            // grabs: first mark, its Y neighbour, five for the axis alignment (centred: no turn), then the three finds
            (int, int)[] at = { (350, 260), (300, 230), Mid, Mid, Mid, Mid, Mid, (370, 250), (290, 270), (340, 200) };
            using (Host host = new Host(frames: Frames(at)))
            {
                Response r = host.Post("AutoDefineWaferMap", "MarkInfo", Host.Json(Host.Mark(10, 20)), "Diameter", 200.0, "NominalHeight", 4.0, "NominalWidth", 5.0);
                Assert.Equal(ResponseCode.Success, r.Code);
                var first = Seen((10, 20), at[0]);
                var second = Seen((first.x, first.y + 4.0), at[1]);
                double pitchY = Math.Abs(second.y - first.y);
                var refCell = Seen((10, 20), at[7]);
                var up = Seen((refCell.x, refCell.y + pitchY), at[8]);
                var right = Seen((refCell.x + 5.0, refCell.y), at[9]);
                Assert.Equal(refCell.x, D(r, "RefCellX"), 9);
                Assert.Equal(refCell.y, D(r, "RefCellY"), 9);
                Assert.Equal(up.y - refCell.y, D(r, "CellSizeY"), 9);
                Assert.Equal(right.x - refCell.x, D(r, "CellSizeX"), 9);
            }
        }

        [Fact]
        public void GetImageAnswersTheServedFrame()
        {
            byte[][] frames = Frames((100, 100), (500, 400));
            using (Host host = new Host(frames: frames))
            {
                foreach (byte[] frame in frames)
                {
                    Response r = host.Post("GetImage", "MarkNo", 1);
                    Assert.Equal(ResponseCode.Success, r.Code);
                    Assert.Equal(("640", "480", "0"), (r.Parameters["Width"], r.Parameters["Height"], r.Parameters["Angle"]));
                    Assert.Equal(frame, Convert.FromBase64String(r.Parameters["ImageData"]));
                }
            }
            using (Host host = new Host())
            {
                Response r = host.Post("GetImage", "MarkNo", 1);
                Assert.Equal((ResponseCode.Failure, ((int)AlignmentResult.UserManua).ToString()), (r.Code, r.Message));
            }
        }

        [Fact]
        public void MetrocalWaferStageTrainingWritesTheMappingGrid()
        {
            (int, int)[] q = { (340, 250), (300, 230), (330, 210), (310, 260), (350, 240), (290, 250), (335, 225), (305, 245) };
            File.Delete(MapFile);
            try
            {
                using (Host host = new Host(frames: Frames(new[] { Mid, Mid, Mid, Mid, Mid }.Concat(q).ToArray())))
                {
                    Response r = host.Post("MetrocalWaferStageTraining", "MarkInfo", Host.Json(Host.Mark(2, 3)),
                        "CellSizeX", 40.0, "CellSizeY", 40.0, "Diameter", 100.0, "EdgeExclusion", 0.0);
                    Assert.Equal(ResponseCode.Success, r.Code);
                }
                var origin = Seen((2, 3), q[0]);
                int iMin = (int)Math.Ceiling((-150 - origin.x) / 40), iMax = (int)Math.Floor((150 - origin.x) / 40);
                int jMin = (int)Math.Ceiling((-150 - origin.y) / 40), jMax = (int)Math.Floor((150 - origin.y) / 40);
                string[] lines = File.ReadAllLines(MapFile).Skip(1).ToArray();
                Assert.Equal((iMax - iMin + 1) * (jMax - jMin + 1), lines.Length);
                int n = 1;
                foreach (string line in lines)
                {
                    string[] f = line.Split(',');
                    int row = int.Parse(f[0]), col = int.Parse(f[1]);
                    double[] v = f.Skip(2).Take(4).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                    Assert.Equal(origin.x + (iMin + col) * 40, v[0], 9);
                    Assert.Equal(origin.y + (jMax - row) * 40, v[1], 9);
                    bool inside = Math.Sqrt(v[0] * v[0] + v[1] * v[1]) <= 50;
                    Assert.Equal(inside, bool.Parse(f[6]));
                    (double x, double y) found = inside ? Seen((v[0], v[1]), q[n++]) : (v[0], v[1]);
                    Assert.Equal(found.x - v[0], v[2], 9);
                    Assert.Equal(found.y - v[1], v[3], 9);
                }
                Assert.Equal(6, n);
            }
            finally
            {
                File.Delete(MapFile);
            }
        }

        [Fact]
        public void AbortMetrocalWaferStageTrainingAnswersErrorAndWritesNoFile()
        {
            File.Delete(MapFile);
            using (Host host = new Host(frames: Host.Frame(Mid)))
            {
                Task<Response> run = Task.Run(() => host.Post("MetrocalWaferStageTraining", "MarkInfo", Host.Json(Host.Mark()),
                    "CellSizeX", 5.0, "CellSizeY", 5.0, "Diameter", 200.0, "EdgeExclusion", 0.0));
                WaitGrabs(host, 5 + 3); // past the axis alignment and into the mapping
                host.Post("AbortMetrocalWaferStageTraining");
                Assert.True(run.Wait(60000));
                Assert.Equal(ResponseCode.Error, run.Result.Code);
                Assert.False(File.Exists(MapFile));
            }
        }

        [Fact]
        public void ExchangeMetroUnitSwitchesTheCameraScale()
        {
            using (Host host = new Host())
            {
                foreach ((MetroUnitType unit, double k) in new[] { (MetroUnitType.MetroProbeUnitB, KB), (MetroUnitType.MetroProbeUnitA, KA) })
                {
                    Assert.Null(host.Post("ExchangeMetroUnit"));
                    Assert.Equal(unit, Global.MetroUnitUseNow);
                    Assert.Equal(unit, ((SwitchMetroUnitMessage)MessageRespository.Instance.Items.Last()).MetroUnitNow);
                    double x = 0, y = 0, rz = 0;
                    host.Al.CalcMarkCartesianCordAtDestCord(0, -50, host.Al.mZeroRz, 420, 300, ref x, ref y, ref rz);
                    var expected = Seen((50, 0), (420, 300), k);
                    Assert.Equal(expected.x, x, 9);
                    Assert.Equal(expected.y, y, 9);
                }
            }
        }

        [Fact]
        public void NotifyUIEditStatusTurnsTheImageWithTheWafer()
        {
            using (Host host = new Host(frames: Host.Frame(Mid)))
            {
                host.Post("MoveCartesianAbs", "CordX", -30.0, "CordY", -40.0);
                Func<double> angle = () => D(host.Post("GetImage", "MarkNo", 1), "Angle");
                host.Post("NotifyUIEditStatus", "IsEditingRecipe", true);
                Assert.Equal(0, angle());   // display mode 0 searches nothing
                Host.Set("ECS.Alignment.DisplayMode", "2");
                Assert.Equal(Math.Atan2(-40, -30) * 180 / Math.PI, angle(), 9);
                host.Post("NotifyUIEditStatus", "IsEditingRecipe", false);
                Assert.Equal(0, angle());
            }
        }
    }
}
