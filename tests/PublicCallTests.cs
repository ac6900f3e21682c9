using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using Cimetrix.CimControlFramework.Common.Commands;
using Cimetrix.CimControlFramework.Data;
using Cimetrix.Library;
using TALTALOR.Common.Equipment;
using TALTALOR.Common.State;
using TALTALOR.RecipeManager.RecipeRepository;
using Xunit;

namespace Alignment.Tests
{
    /// <summary>One test per public call, made on host.Al the way another component makes it.</summary>
    public class PublicCallTests
    {
        /// <summary>mm per pixel of unit A (4.8 um / 10 / 1000).</summary>
        internal const double K = 0.00048;

        /// <summary>
        /// The polar model by hand: the wafer point seen at pixel (px, py) with the wafer at radius r and angle a
        /// (stage Rz - zero Rz) under the image centre is (r + dy) e_r + dx e_t.
        /// </summary>
        internal static (double x, double y) Wafer(double r, double angleDeg, double px, double py, double k = K)
        {
            double a = angleDeg * Math.PI / 180, dx = (px - 320) * k, dy = (py - 240) * k;
            return ((r + dy) * Math.Cos(a) - dx * Math.Sin(a), (r + dy) * Math.Sin(a) + dx * Math.Cos(a));
        }

        internal static void Pose(Host host, double x, double y, double rz)
        {
            host.Stage.Move2Point(new List<MotionParam> { new MotionParam { Ax = Axis.X, Pos = x }, new MotionParam { Ax = Axis.Y, Pos = y }, new MotionParam { Ax = Axis.Rz, Pos = rz } }).WaitForCompletion();
        }

        internal static double StageY(Host host) { return (double)host.Stage.mYActualPosition.Value; }
        internal static double StageRz(Host host) { return (double)host.Stage.mRzActualPosition.Value; }

        /// <summary>Wafer (grey 200) from the top down to edgeRow(x), background (20) below.</summary>
        internal static byte[] EdgeFrame(Func<int, int> edgeRow)
        {
            byte[] img = new byte[Host.W * Host.H];
            for (int y = 0; y < Host.H; y++)
                for (int x = 0; x < Host.W; x++)
                    img[y * Host.W + x] = (byte)(y < edgeRow(x) ? 200 : 20);
            return img;
        }

        #region Stage mapping file
        /// <summary>The path LoadHorMappingInfo reads (the handler's expression, backslashes and all).</summary>
        internal static readonly string MappingCsv = AppDomain.CurrentDomain.BaseDirectory + @"Data\WSMetrologyData\" + "WSHorMapping.csv";

        /// <summary>
        /// A 3 x 3 grid, X -10, 0, 10 (columns), Y 10, 0, -10 (rows). Offsets (x, y) by row:
        /// row 0: (0.01, 0), (0.02, -0.01), (0.03, -0.02); row 1: (0, 0.01), (0.04, 0.03), (0.01, 0.005);
        /// row 2: (0, 0), (9, 9) INVALID, (0, 0).
        /// </summary>
        internal static void WriteMappingCsv()
        {
            double[,] ox = { { 0.01, 0.02, 0.03 }, { 0, 0.04, 0.01 }, { 0, 9, 0 } };
            double[,] oy = { { 0, -0.01, -0.02 }, { 0.01, 0.03, 0.005 }, { 0, 9, 0 } };
            List<string> lines = new List<string> { "Row,Col,NominalX,NominalY,OffsetX,OffsetY,Valid,Score" };
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                    lines.Add(FormattableString.Invariant($"{r},{c},{-10 + 10 * c},{10 - 10 * r},{ox[r, c]},{oy[r, c]},{(r == 2 && c == 1 ? "False" : "True")},1"));
            File.WriteAllLines(MappingCsv, lines);
        }
        #endregion

        [Fact]
        public void AxisAlignmentAutoRunSpiralsToTheMarkAndSetsTheReferenceCell()
        {
            // Two search positions without a mark (3 grabs each: match, refocus, +70 um), then the mark at the
            // centre for the first find, recheck, one-cell step and return; at the edge step it sits 100 px to the right.
            byte[] blank = Host.Frame(), centred = Host.Frame((320, 240)), right = Host.Frame((420, 240));
            using (Host host = new Host(MachineSeries.ThreeD, blank, blank, blank, blank, blank, blank, centred, centred, centred, centred, right))
            {
                double zeroRz = host.Al.mZeroRz;
                TemplateMark mark = Host.Mark(-0.2, 10);
                mark.PRSearchStep = 5;

                ICommandResult result = host.Al.AxisAlignmentAutoRun(mark, 5, 100);

                Assert.True(result.Succeeded, result.ErrorCode);
                Assert.Equal(11, host.Ccd.mGrabCount);
                // Spiral step 1 (+x) and 2 (+y) of 0.2: the mark is found at (0, 10.2). The edge step goes
                // (int)((50 - 10.2) / 5 - 1) = 6 cells up, to (0, 40.2), where the mark is seen 100 px off: (-0.048, 40.2).
                double angle = Math.Atan2(-100 * K, 30) * 180 / Math.PI;
                Assert.Equal(zeroRz - angle, host.Al.mZeroRz, 6);
                // The reference cell is the first mark re-read with the corrected zero Rz.
                Assert.Equal(-10.2 * Math.Sin(angle * Math.PI / 180), host.Al.mRefCellX, 6);
                Assert.Equal(10.2 * Math.Cos(angle * Math.PI / 180), host.Al.mRefCellY, 6);
            }
        }

        [Fact]
        public void NotchOrientationSetsZeroRzFromTheValleyPixel()
        {
            Host.Set("ECS.CCD.Orientation.8inch.FindNotchEnable", "true");
            Host.Set("ECS.CCD.Orientation.8inch.FindNotchCordY", "-100");
            Host.Set("ECS.CCD.Orientation.8inch.FindNotchCordRz", "21.9344");
            Host.Set("ECS.CCD.Orientation.8inch.FindNotchCordZ", "1.5");
            // V notch: the wafer edge rises from row 300 to row 260 at column 400.
            using (Host host = new Host(frames: EdgeFrame(x => 300 - Math.Max(0, 40 - Math.Abs(x - 400)))))
            {
                double zeroRz = host.Al.mZeroRz;

                ICommandResult result = host.Al.NotchOrientation(200);

                Assert.True(result.Succeeded, result.ErrorCode);
                Assert.Equal(-100, StageY(host), 9);
                Assert.Equal(21.9344 - 360, StageRz(host), 9);
                Assert.Equal(1.5, (double)host.Stage.mZActualPosition.Value, 9);
                // Wafer angle -338.0656 - zeroRz = -270, i.e. 90 degrees; the valley pixel (400, 260) is the wafer point:
                (double wx, double wy) = Wafer(100, 90, 400, 260);
                Assert.Equal(zeroRz + Math.Atan(wx / wy) * 180 / Math.PI, host.Al.mZeroRz, 6);
            }
        }

        [Fact]
        public void FindCellAnswersTheWaferPointOfTheCross()
        {
            using (Host host = new Host(frames: Host.Frame((400, 300))))
            {
                double realX = 0, realY = 0;
                ICommandResult result = host.Al.FindCell(Host.Mark(), 100, 0, ref realX, ref realY);

                Assert.True(result.Succeeded, result.ErrorCode);
                // At (100, 0) the wafer angle is 0: the cross 80 px right, 60 px down is (100 + 60 k, 80 k).
                Assert.Equal(100 + 60 * K, realX, 9);
                Assert.Equal(80 * K, realY, 9);
            }
        }

        [Fact]
        public void FindRefCellAnswersTheWaferPointOfTheCross()
        {
            // First grab sees the cross off-centre; after the move to it, the second grab sees it centred.
            using (Host host = new Host(frames: new[] { Host.Frame((400, 300)), Host.Frame((320, 240)) }))
            {
                double realX = 0, realY = 0;
                ICommandResult result = host.Al.FindRefCell(Host.Mark(), 0, 50, ref realX, ref realY);

                Assert.True(result.Succeeded, result.ErrorCode);
                // At (0, 50) the wafer angle is 90: e_r = (0, 1), e_t = (-1, 0).
                Assert.Equal(-80 * K, realX, 9);
                Assert.Equal(50 + 60 * K, realY, 9);
                Assert.Equal(2, host.Ccd.mGrabCount);
            }
        }

        [Fact]
        public void TestTargetAlignmentAndMoveBringsTheMarkUnderTheCentre()
        {
            using (Host host = new Host(frames: Host.Frame((400, 300))))
            {
                double zeroRz = host.Al.mZeroRz;
                Pose(host, 0, -100, zeroRz);
                double x = 0, y = 0;
                int markNo = 0;

                ICommandResult result = host.Al.TestTargetAlignmentAndMove(Host.Mark(), 0, ref x, ref y, ref markNo);

                Assert.True(result.Succeeded, result.ErrorCode);
                Assert.Equal(1, markNo);
                Assert.True(host.Al.mFieldAlignmentSuccess);
                // The mark (100 + 60 k, 80 k) comes under the centre: radius |P|, angle atan2(P).
                double px = 100 + 60 * K, py = 80 * K;
                Assert.Equal(-Math.Sqrt(px * px + py * py), StageY(host), 9);
                Assert.Equal(zeroRz + Math.Atan2(py, px) * 180 / Math.PI, StageRz(host), 9);
            }
        }

        [Theory]
        [InlineData("1,2", 7, 0.3, 0.4)]   // entry for pad 7, then the wildcard: the last one wins
        [InlineData("1,2", 8, 0.5, 0.6)]   // wildcard, then the entry for pad 8
        [InlineData("1,2", 9, 0.3, 0.4)]   // only the wildcard
        [InlineData("3,3", 7, 0.0, 0.0)]   // no entry for the cell
        public void GetTestPadOffsetTakesTheLastMatchingEntry(string cell, long pad, double x, double y)
        {
            using (Host host = new Host())
            {
                ObservableCollection<TALTALOR.RecipeManager.RecipeRepository.Film.MarkOffset> offsets = new ObservableCollection<TALTALOR.RecipeManager.RecipeRepository.Film.MarkOffset>();
                foreach ((string seq, long id, double ox, double oy) in new[] { ("1,2", 7L, 0.1, 0.2), ("1,2", 0L, 0.3, 0.4), ("1,2", 8L, 0.5, 0.6), ("2,2", 7L, 0.7, 0.8) })
                    offsets.Add(new TALTALOR.RecipeManager.RecipeRepository.Film.MarkOffset { CellSeq = seq, TemplateMarkId = id, Offset = { X = ox, Y = oy } });
                PointVector offset = new PointVector(5, 5);

                host.Al.GetTestPadOffset(cell, pad, offsets, ref offset);

                Assert.Equal(x, offset.x);
                Assert.Equal(y, offset.y);
            }
        }

        [Fact]
        public void Move2SEPointAbsPutsThePointUnderTheLightSpot()
        {
            using (Host host = new Host())
            {
                ICommandResult result = host.Al.Move2SEPointAbs(30, 40, 0);

                Assert.True(result.Succeeded, result.ErrorCode);
                // Read back at the light-spot pixel (330, 250) with the stage where it went.
                (double x, double y) = Wafer(-StageY(host), StageRz(host) - host.Al.mZeroRz, 330, 250);
                Assert.Equal(30, x, 9);
                Assert.Equal(40, y, 9);
            }
        }

        [Theory]
        [InlineData(true, "Pass")]
        [InlineData(false, "Fail")]
        public void GetImgAndSaveImgWritesTheGrabbedImageAsPng(bool pass, string folder)
        {
            byte[] frame = new byte[Host.W * Host.H];
            for (int i = 0; i < frame.Length; i++)
                frame[i] = (byte)((i % Host.W + 3 * (i / Host.W)) % 256);
            string recipe = "T" + Guid.NewGuid().ToString("N");
            string recipeDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Images", recipe);
            try
            {
                using (Host host = new Host(frames: frame))
                {
                    Assert.True(host.Al.GetImgAndSaveImg(12.5, "SaveTest", pass, false, recipe).Succeeded);
                }
                string file = Assert.Single(Directory.GetFiles(Path.Combine(recipeDir, folder), "*.png"));
                Assert.Contains("SaveTest", Path.GetFileName(file));
                using (Bitmap bmp = new Bitmap(file))
                {
                    Assert.Equal(Host.W, bmp.Width);
                    Assert.Equal(Host.H, bmp.Height);
                    for (int y = 0; y < Host.H; y += 7)
                        for (int x = 0; x < Host.W; x += 3)
                        {
                            Color c = bmp.GetPixel(x, y);
                            Assert.Equal(frame[y * Host.W + x], c.R);
                            Assert.Equal(c.R, c.G);
                            Assert.Equal(c.R, c.B);
                        }
                }
            }
            finally
            {
                if (Directory.Exists(recipeDir))
                    Directory.Delete(recipeDir, true);
            }
        }

        [Theory]
        [InlineData(false, null, 100, true)]
        [InlineData(false, "37", 37, true)]
        [InlineData(true, "55", 55, true)]
        [InlineData(false, "300", 0, false)]
        public void SetDefaultBrightnessSetsChannelOne(bool unitB, string value, int expected, bool ok)
        {
            using (Host host = new Host())
            {
                if (unitB)
                    TALTALOR.Common.Base.Global.MetroUnitUseNowValueSet = MetroUnitType.MetroProbeUnitB;
                if (value != null)
                    Host.Set(unitB ? "ECS.CCD2.Brightness" : "ECS.CCD.Brightness", value);

                Assert.Equal(ok, host.Al.SetDefaultBrightness().Succeeded);
                host.Illumination.GetBrightness(1);
                Assert.Equal(expected, host.Illumination.mCurrBrightnessVIS);
            }
        }

        [Fact]
        public void GetWaferCordAtDestSensorCordAnswersTheCentrePoint()
        {
            using (Host host = new Host())
            {
                double x = 0, y = 0, rz = 0;
                host.Al.GetWaferCordAtDestSensorCord(7, -100, host.Al.mZeroRz + 30, ref x, ref y, ref rz);

                Assert.Equal(100 * Math.Cos(Math.PI / 6), x, 9);
                Assert.Equal(50, y, 9);
            }
        }

        [Fact]
        public void GetImgAndFindFlatCornerAnswersTheWaferPointOfThePeak()
        {
            // The wafer edge reaches furthest down (row 300) at column 250.
            using (Host host = new Host(frames: EdgeFrame(x => 300 - Math.Abs(x - 250))))
            {
                Pose(host, 0, -50, host.Al.mZeroRz);
                double x = 0, y = 0;

                ICommandResult result = host.Al.GetImgAndFindFlatCorner(ref x, ref y);

                Assert.True(result.Succeeded, result.ErrorCode);
                Assert.Equal(50 + 60 * K, x, 9);
                Assert.Equal(-70 * K, y, 9);
            }
        }

        [Fact]
        public void InitializeRegistersTheVariablesAndShutdownSetsTheState()
        {
            using (Host host = new Host())
            {
                Assert.Equal(CustomModuleState.Initialize, host.Al.ModuleState);
                Dictionary<string, object> fired = null;
                EventHandler<DataEventTriggeredEventArgs> handler = (s, e) => fired = e.Values;
                IDataClientService data = ServiceLocator<IDataClientService, DataClientService>.Service;
                data.EventTriggered += handler;
                try
                {
                    host.Al.mCOWX = 1.25;
                }
                finally
                {
                    data.EventTriggered -= handler;
                }
                Assert.Equal(1.25, (double)fired["COWX"]);
                Assert.Equal(1.25, (double)host.Al.mCOWXDV.Value);

                Assert.True(host.Al.Shutdown().Succeeded);
                Assert.Equal(CustomModuleState.Shutdown, host.Al.ModuleState);
            }
        }

        [Fact]
        public void UseHorMappingLoadsTheMappingAtConstruction()
        {
            WriteMappingCsv();
            try
            {
                using (Host plain = new Host())
                {
                    Host.Set("ECS.WS.StageMapping.UseHorMapping", "true");
                    using (Host mapped = new Host())
                    {
                        Assert.True(mapped.Al.mHorMappingDataValid);
                        // The instance built before the change has no mapping loaded: its move is raw.
                        Assert.True(plain.Al.Move2PointAbs(3, 4, 0).Succeeded);
                        Assert.True(mapped.Al.Move2PointAbs(3, 4, 0).Succeeded);
                        (double px, double py) = Wafer(-StageY(plain), StageRz(plain) - plain.Al.mZeroRz, 320, 240);
                        (double mx, double my) = Wafer(-StageY(mapped), StageRz(mapped) - mapped.Al.mZeroRz, 320, 240);
                        Assert.Equal(3, px, 9);
                        Assert.Equal(4, py, 9);
                        // (3, 4) lies at columns 1.3, rows 0.6: weights 0.28, 0.12, 0.42, 0.18 on [0,1], [0,2], [1,1], [1,2].
                        Assert.Equal(3 + 0.0278, mx, 9);
                        Assert.Equal(4 + 0.0083, my, 9);
                        // The coordinate read takes the offset off again.
                        double x = 0, y = 0, rz = 0, r = 0;
                        mapped.Al.GetWaferCoordNow(ref x, ref y, ref rz, ref r);
                        Assert.Equal(3, x, 6);
                        Assert.Equal(4, y, 6);
                    }
                }
            }
            finally
            {
                File.Delete(MappingCsv);
            }
        }
    }
}
