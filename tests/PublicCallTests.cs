using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using Cimetrix.CimControlFramework.Common.Commands;
using Cimetrix.CimControlFramework.Data;
using Cimetrix.Library;
using TALTALOR.Common.Base;
using TALTALOR.Common.Equipment;
using TALTALOR.Common.State;
using TALTALOR.RecipeManager.RecipeRepository;
using MarkOffset = TALTALOR.RecipeManager.RecipeRepository.Film.MarkOffset;
using Xunit;

namespace Alignment.Tests
{
    /// <summary>One test per public call, made on host.Al the way another component makes it.</summary>
    public class PublicCallTests
    {
        /// <summary>mm per pixel of unit A (4.8 um / 10 / 1000).</summary>
        internal const double K = 0.00048;

        /// <summary>Polar model by hand: pixel (px, py) seen at radius r, angle a (stage Rz - zero Rz) is (r + dy) e_r + dx e_t.</summary>
        internal static (double x, double y) Wafer(double r, double angleDeg, double px, double py, double k = K)
        {
            double a = angleDeg * Math.PI / 180, dx = (px - 320) * k, dy = (py - 240) * k;
            return ((r + dy) * Math.Cos(a) - dx * Math.Sin(a), (r + dy) * Math.Sin(a) + dx * Math.Cos(a));
        }

        /// <summary>The wafer point at pixel (px, py) for the host's stage as it stands.</summary>
        internal static (double x, double y) Seen(Host host, double px, double py)
        {
            return Wafer(-StageY(host), StageRz(host) - host.Al.mZeroRz, px, py);
        }

        internal static void Near(double ex, double ey, (double x, double y) actual, int digits = 9)
        {
            Assert.Equal(ex, actual.x, digits);
            Assert.Equal(ey, actual.y, digits);
        }

        internal static void MoveStage(Host host, double x, double y, double rz)
        {
            host.Stage.Move2Point(new List<MotionParam> { new MotionParam { Ax = Axis.X, Pos = x }, new MotionParam { Ax = Axis.Y, Pos = y },
                new MotionParam { Ax = Axis.Rz, Pos = rz } }).WaitForCompletion();
        }

        internal static double StageY(Host host) => (double)host.Stage.mYActualPosition.Value;
        internal static double StageRz(Host host) => (double)host.Stage.mRzActualPosition.Value;

        /// <summary>Wafer (grey 200) from the top down to edgeRow(x), background (20) below.</summary>
        internal static byte[] EdgeFrame(Func<int, int> edgeRow)
        {
            return Enumerable.Range(0, Host.W * Host.H).Select(i => (byte)(i / Host.W < edgeRow(i % Host.W) ? 200 : 20)).ToArray();
        }

        [Fact]
        public void AxisAlignmentAutoRunSpiralsToTheMarkAndSetsTheReferenceCell()
        {
            // Two search positions without a mark (3 grabs each), then the mark centred for the find, recheck,
            // one-cell step and return; at the edge step it is seen 100 px to the right.
            byte[] b = Host.Frame(), c = Host.Frame((320, 240));
            using (Host host = new Host(MachineSeries.ThreeD, b, b, b, b, b, b, c, c, c, c, Host.Frame((420, 240))))
            {
                double zeroRz = host.Al.mZeroRz;
                TemplateMark mark = Host.Mark(-0.2, 10);
                mark.PRSearchStep = 5;
                ICommandResult result = host.Al.AxisAlignmentAutoRun(mark, 5, 100);

                Assert.True(result.Succeeded, result.ErrorCode);
                Assert.Equal(11, host.Ccd.mGrabCount);
                // Spiral steps +x, +y of 0.2: found at (0, 10.2). The edge step is (int)((50 - 10.2) / 5 - 1) = 6 cells,
                // to (0, 40.2), where the mark 100 px off is (-0.048, 40.2): the zero Rz is turned by that angle.
                double angle = Math.Atan2(-100 * K, 30) * 180 / Math.PI;
                Assert.Equal(zeroRz - angle, host.Al.mZeroRz, 6);
                // The reference cell is the first mark re-read with the corrected zero Rz.
                Near(-10.2 * Math.Sin(angle * Math.PI / 180), 10.2 * Math.Cos(angle * Math.PI / 180), (host.Al.mRefCellX, host.Al.mRefCellY), 6);
            }
        }

        [Fact]
        public void NotchOrientationSetsZeroRzFromTheValleyPixel()
        {
            foreach ((string key, string value) in new[] { ("FindNotchEnable", "true"), ("FindNotchCordY", "-100"), ("FindNotchCordRz", "21.9344"), ("FindNotchCordZ", "1.5") })
                Host.Set("ECS.CCD.Orientation.8inch." + key, value);
            // V notch: the wafer edge rises from row 300 to row 260 at column 400.
            using (Host host = new Host(frames: EdgeFrame(x => 300 - Math.Max(0, 40 - Math.Abs(x - 400)))))
            {
                double zeroRz = host.Al.mZeroRz;
                ICommandResult result = host.Al.NotchOrientation(200);

                Assert.True(result.Succeeded, result.ErrorCode);
                Assert.Equal((-100.0, 21.9344 - 360, 1.5), (StageY(host), StageRz(host), (double)host.Stage.mZActualPosition.Value));
                // Wafer angle -338.0656 - zeroRz = -270, i.e. 90 degrees; the valley pixel (400, 260) is the notch:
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
                Near(100 + 60 * K, 80 * K, (realX, realY));
            }
        }

        [Fact]
        public void FindRefCellAnswersTheWaferPointOfTheCross()
        {
            // The first grab sees the cross off-centre; after the move to it, the second sees it centred.
            using (Host host = new Host(frames: new[] { Host.Frame((400, 300)), Host.Frame((320, 240)) }))
            {
                double realX = 0, realY = 0;
                ICommandResult result = host.Al.FindRefCell(Host.Mark(), 0, 50, ref realX, ref realY);

                Assert.True(result.Succeeded, result.ErrorCode);
                // At (0, 50) the wafer angle is 90: e_r = (0, 1), e_t = (-1, 0).
                Near(-80 * K, 50 + 60 * K, (realX, realY));
                Assert.Equal(2, host.Ccd.mGrabCount);
            }
        }

        [Fact]
        public void TestTargetAlignmentAndMoveBringsTheMarkUnderTheCentre()
        {
            using (Host host = new Host(frames: Host.Frame((400, 300))))
            {
                double zeroRz = host.Al.mZeroRz, x = 0, y = 0;
                MoveStage(host, 0, -100, zeroRz);
                int markNo = 0;
                ICommandResult result = host.Al.TestTargetAlignmentAndMove(Host.Mark(), 0, ref x, ref y, ref markNo);

                Assert.True(result.Succeeded, result.ErrorCode);
                Assert.Equal((1, true), (markNo, host.Al.mFieldAlignmentSuccess));
                // The mark P = (100 + 60 k, 80 k) comes under the centre: radius |P|, angle atan2(P).
                double px = 100 + 60 * K, py = 80 * K;
                Near(-Math.Sqrt(px * px + py * py), zeroRz + Math.Atan2(py, px) * 180 / Math.PI, (StageY(host), StageRz(host)));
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
                ObservableCollection<MarkOffset> offsets = new ObservableCollection<MarkOffset>(new[] { ("1,2", 7L, 0.1, 0.2), ("1,2", 0L, 0.3, 0.4), ("1,2", 8L, 0.5, 0.6), ("2,2", 7L, 0.7, 0.8) }
                    .Select(e => new MarkOffset { CellSeq = e.Item1, TemplateMarkId = e.Item2, Offset = { X = e.Item3, Y = e.Item4 } }));
                PointVector offset = new PointVector(5, 5);
                host.Al.GetTestPadOffset(cell, pad, offsets, ref offset);
                Assert.Equal((x, y), (offset.x, offset.y));
            }
        }

        [Fact]
        public void Move2SEPointAbsPutsThePointUnderTheLightSpot()
        {
            using (Host host = new Host())
            {
                ICommandResult result = host.Al.Move2SEPointAbs(30, 40, 0);
                Assert.True(result.Succeeded, result.ErrorCode);
                Near(30, 40, Seen(host, 330, 250));
            }
        }

        [Theory]
        [InlineData(true, "Pass")]
        [InlineData(false, "Fail")]
        public void GetImgAndSaveImgWritesTheGrabbedImageAsPng(bool pass, string folder)
        {
            byte[] frame = Enumerable.Range(0, Host.W * Host.H).Select(i => (byte)(i % Host.W + 3 * (i / Host.W))).ToArray();
            string recipe = "T" + Guid.NewGuid().ToString("N");
            string recipeDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Images", recipe);
            try
            {
                using (Host host = new Host(frames: frame))
                    Assert.True(host.Al.GetImgAndSaveImg(12.5, "SaveTest", pass, false, recipe).Succeeded);
                string file = Assert.Single(Directory.GetFiles(Path.Combine(recipeDir, folder), "*.png"));
                Assert.Contains("SaveTest", Path.GetFileName(file));
                using (Bitmap bmp = new Bitmap(file))
                {
                    Assert.Equal((Host.W, Host.H), (bmp.Width, bmp.Height));
                    for (int y = 0; y < Host.H; y += 7)
                        for (int x = 0; x < Host.W; x += 3)
                        {
                            Color c = bmp.GetPixel(x, y);
                            Assert.Equal((frame[y * Host.W + x], c.R, c.R), (c.R, c.G, c.B));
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
                    Global.MetroUnitUseNowValueSet = MetroUnitType.MetroProbeUnitB;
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
                Near(100 * Math.Cos(Math.PI / 6), 50, (x, y));
            }
        }

        [Fact]
        public void GetImgAndFindFlatCornerAnswersTheWaferPointOfThePeak()
        {
            // The wafer edge reaches furthest down (row 300) at column 250.
            using (Host host = new Host(frames: EdgeFrame(x => 300 - Math.Abs(x - 250))))
            {
                MoveStage(host, 0, -50, host.Al.mZeroRz);
                double x = 0, y = 0;
                ICommandResult result = host.Al.GetImgAndFindFlatCorner(ref x, ref y);
                Assert.True(result.Succeeded, result.ErrorCode);
                Near(50 + 60 * K, -70 * K, (x, y));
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
                host.Al.mCOWX = 1.25;
                data.EventTriggered -= handler;
                Assert.Equal(1.25, (double)fired["COWX"]);
                Assert.True(host.Al.Shutdown().Succeeded);
                Assert.Equal(CustomModuleState.Shutdown, host.Al.ModuleState);
            }
        }

        [Fact]
        public void UseHorMappingLoadsTheMappingAtConstructionAndWhenSwitchedOn()
        {
            RuleTests.WriteMappingCsv();
            try
            {
                using (Host running = new Host())
                {
                    Host.Set("ECS.WS.StageMapping.UseHorMapping", "true");
                    using (Host started = new Host())
                    {
                        foreach (Host host in new[] { running, started })
                        {
                            Assert.True(host.Al.mHorMappingDataValid);
                            Assert.True(host.Al.Move2PointAbs(3, 4, 0).Succeeded);
                            // (3, 4) lies at column 1.3, row 0.6: weights 0.28, 0.12, 0.42, 0.18 on [0,1], [0,2], [1,1], [1,2].
                            Near(3 + 0.0278, 4 + 0.0083, Seen(host, 320, 240));
                        }
                        // The coordinate read takes the offset off again.
                        double x = 0, y = 0, rz = 0, r = 0;
                        started.Al.GetWaferCoordNow(ref x, ref y, ref rz, ref r);
                        Near(3, 4, (x, y), 6);
                    }
                }
            }
            finally
            {
                File.Delete(RuleTests.MappingCsv);
            }
        }
    }
}
