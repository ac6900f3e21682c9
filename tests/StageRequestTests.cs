using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cimetrix.CimControlFramework.Common.Commands;
using Cimetrix.CimControlFramework.Notifications;
using TALTALOR.Common.Base;
using TALTALOR.Common.Equipment;
using TALTALOR.RecipeManager.RecipeRepository;
using Xunit;
using Pt = (double x, double y);
using StagePose = (double y, double rz);

namespace Alignment.Tests;

/// <summary>The request jobs, checked with the polar model (unit A, CCDCenterY 0): see Polar.</summary>
public class StageRequestTests
{
    private const double K = 4.8 / 10 / 1000.0, Zero0 = -68.0656, Tol = 1e-6;   // Zero0: ECS.WS.RzNotchToZeroOffset
    private static readonly (int x, int y) C = (Host.W / 2, Host.H / 2);

    /// <summary>Wafer point at pixel (px, py), stage at s: (r + dy) e_r + dx e_t, r = -Y, angle Rz - zeroRz.</summary>
    private static Pt Polar(StagePose s, double zeroRz, double px, double py)
    {
        double r = -s.y, a = (s.rz - zeroRz) * Math.PI / 180, dx = (px - Host.W / 2.0) * K, dy = (py - Host.H / 2.0) * K;
        return ((r + dy) * Math.Cos(a) - dx * Math.Sin(a), (r + dy) * Math.Sin(a) + dx * Math.Cos(a));
    }

    /// <summary>Stage pose putting wafer point p under the image centre.</summary>
    private static StagePose StageFor(Pt p, double zeroRz) => (-Math.Sqrt(p.x * p.x + p.y * p.y), Math.Atan2(p.y, p.x) * 180 / Math.PI + zeroRz);

    /// <summary>Angle of the line p -> q from +Y toward +X, degrees.</summary>
    private static double AxisAngle(Pt p, Pt q) => Math.Atan2(q.x - p.x, q.y - p.y) * 180 / Math.PI;

    private static StagePose Pose(Host host) => ((double)host.Stage.mYActualPosition.Value, (double)host.Stage.mRzActualPosition.Value);

    private static Response Ok(Response r)
    {
        Assert.NotNull(r);
        Assert.True(r.Code == ResponseCode.Success || r.Code == ResponseCode.Succeeded, $"{r.Code}: {r.Message}");
        return r;
    }

    private static double Num(Response r, string key) => double.Parse(r.Parameters[key], CultureInfo.CurrentCulture);

    private static void AssertAngle(double expected, double actual) =>
        Assert.True(Math.Abs(Math.IEEERemainder(actual - expected, 360)) < Tol, $"angle {actual}, expected {expected} (mod 360)");

    private static void AssertPose(StagePose expected, Host host)
    {
        Assert.Equal(expected.y, Pose(host).y, Tol);
        AssertAngle(expected.rz, Pose(host).rz);   // Rz is normalised, compare mod 360
    }

    private static void MoveStage(Host host, double y, double rz)
    {
        host.Stage.AxisMovePosition(Axis.Y, y).WaitForCompletion();
        host.Stage.AxisMovePosition(Axis.Rz, rz).WaitForCompletion();
    }

    /// <summary>Wafer (200) above row r, background (40) from r on: the centre-column edge is at r.</summary>
    private static byte[] Edge(int r) => Enumerable.Range(0, Host.W * Host.H).Select(i => (byte)(i / Host.W < r ? 200 : 40)).ToArray();

    /// <summary>The frame seen at stage pose s of a wafer (200) of the given radius centred on c, background 40.</summary>
    private static byte[] Disc(StagePose s, Pt c, double radius) => Enumerable.Range(0, Host.W * Host.H).Select(i => Polar(s, Zero0, i % Host.W, i / Host.W))
        .Select(p => (byte)((p.x - c.x) * (p.x - c.x) + (p.y - c.y) * (p.y - c.y) <= radius * radius ? 200 : 40)).ToArray();

    [Fact]
    public void AxisAlignAmendsZeroRzAndAnswersTheRefCell()
    {
        // Grabs: first mark, recheck, next cell, back at the start (mark at q), near the edge.
        (int x, int y) q = (400, 300);
        Pt s = (10, 20);
        double cell = 5, diameter = 100;
        using (Host host = new Host(MachineSeries.ThreeD, Host.Frame(C), Host.Frame(C), Host.Frame(C), Host.Frame(q), Host.Frame(C)))
        {
            Response r = Ok(host.Post("AxisAlign", "CellSizeX", cell, "CellSizeY", cell, "Diameter", diameter, "MarkInfo", Host.Json(Host.Mark(s.x, s.y))));

            // One cell in +Y without a rotation is a radial step: the second mark is on the start ray.
            StagePose pose0 = StageFor(s, Zero0);
            Pt first = Polar(pose0, Zero0, C.x, C.y);
            Pt second = Polar((StageFor((first.x, first.y + cell), Zero0).y, pose0.rz), Zero0, C.x, C.y);
            double zero1 = Zero0 - AxisAngle(first, second);
            // Back at the start (mark seen at q), then n cells toward the edge.
            StagePose pose3 = StageFor(s, zero1);
            Pt back = Polar(pose3, zero1, q.x, q.y), centre = Polar(pose3, zero1, C.x, C.y);
            int n = (int)((diameter / 2 - s.y) / cell - 1);
            Pt edge = Polar(StageFor((centre.x, centre.y + n * cell), zero1), zero1, C.x, C.y);
            double zero2 = zero1 - AxisAngle(back, edge);
            Pt refCell = Polar(pose3, zero2, q.x, q.y);

            Assert.Equal(refCell.x, Num(r, "X"), Tol);
            Assert.Equal(refCell.y, Num(r, "Y"), Tol);
            AssertAngle(zero2, host.Al.mZeroRz);
            Assert.Equal(5, host.Ccd.mGrabCount);
        }
    }

    [Fact]
    public async Task CancelAxisAlignEndsTheRunningSearchAsFailed()
    {
        TemplateMark mark = Host.Mark();
        mark.PRSearchStep = 100000;   // a spiral far longer than the test
        using (Host host = new Host(MachineSeries.ThreeD, Host.Frame()))
        {
            Task<ICommandResult> run = Task.Run(() => host.Al.AxisAlignmentAutoRun(mark, 5, 100));
            Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref host.Ccd.mGrabCount) >= 9, 60000), "the search did not start");
            host.Post("CancelAxisAlign");
            int atCancel = Volatile.Read(ref host.Ccd.mGrabCount);

            Assert.True(await Task.WhenAny(run, Task.Delay(60000)) == run, "the search did not stop");
            Assert.InRange(host.Ccd.mGrabCount - atCancel, 0, 3);   // only the step under way finishes
            Assert.Equal((0.0, 0.0), (host.Al.mRefCellX, host.Al.mRefCellY));
            Assert.True((await run).Failed, "a cancelled alignment reported success");

            // It ends that run only: the next one searches (2 steps, 3 grabs each).
            TemplateMark again = Host.Mark();
            again.PRSearchStep = 2;
            int before = host.Ccd.mGrabCount;
            host.Al.AxisAlignmentAutoRun(again, 5, 100);
            Assert.Equal(6, host.Ccd.mGrabCount - before);
        }
    }

    [Fact]
    public void MoveCartesianAbsThenWSImgCordCalculateReadsThePointBack()
    {
        using (Host host = new Host())
        {
            Ok(host.Post("MoveCartesianAbs", "CordX", 12.5, "CordY", -30.0));

            AssertPose(StageFor((12.5, -30.0), Zero0), host);
            Response w = Ok(host.Post("WSImgCordCalculate"));
            Assert.Equal(12.5, Num(w, "WSX"), Tol);
            Assert.Equal(-30.0, Num(w, "WSY"), Tol);
        }
    }

    [Fact]
    public void VegaReadsTheWaferAtItsZeroRzThroughUnitExchangesAndZeroRzChanges()
    {
        using (Host host = new Host(MachineSeries.Vega))
        {
            Ok(host.Post("MoveCartesianAbs", "CordX", 10.0, "CordY", 20.0));
            foreach (string exchange in new[] { null, "ExchangeMetroUnit" })
            {
                if (exchange != null)
                    for (int i = 0; i < 2; i++)
                        Assert.Null(host.Post(exchange));   // answers nothing
                Response w = Ok(host.Post("WSImgCordCalculate"));
                Assert.Equal((10.0, 20.0, 0.0), (Math.Round(Num(w, "WSX"), 9), Math.Round(Num(w, "WSY"), 9), Math.Round(Num(w, "Rz"), 9)));
            }
            Assert.True(host.Al.Move2PointAbs(10, 20, 30).Succeeded);
            AssertAngle(30, Num(Ok(host.Post("WSImgCordCalculate")), "Rz"));
            host.Al.mZeroRz = -60;   // as AxisAlign amends it
            Ok(host.Post("MoveToZeroRz"));
            Response z = Ok(host.Post("WSImgCordCalculate"));
            AssertAngle(0, Num(z, "Rz"));
            // At the zero Rz the wafer's axes are the stage's: stage X +1 shows the point 1 mm further in -X.
            host.Stage.AxisMoveRelative(Axis.X, 1).WaitForCompletion();
            Response m = Ok(host.Post("WSImgCordCalculate"));
            Assert.Equal(Num(z, "WSX") - 1, Num(m, "WSX"), Tol);
            Assert.Equal(Num(z, "WSY"), Num(m, "WSY"), Tol);
        }
    }

    [Fact]
    public void MoveCartesianRelShiftsThePointUnderTheCentre()
    {
        using (Host host = new Host())
        {
            MoveStage(host, -40, -100);
            Pt now = Polar(Pose(host), Zero0, C.x, C.y);

            Ok(host.Post("MoveCartesianRel", "CordX", 3.0, "CordY", 4.0));

            AssertPose(StageFor((now.x + 3, now.y + 4), Zero0), host);
        }
    }

    [Fact]
    public void MoveToZeroRzTurnsToTheSetZero()
    {
        using (Host host = new Host())
        {
            Host.Set("ECS.WS.RzNotchToZeroOffset", "-12.5");
            MoveStage(host, -10, -200);

            Ok(host.Post("MoveToZeroRz"));

            Assert.Equal((-10.0, -12.5), Pose(host));
        }
    }

    [Fact]
    public void MoveToCCDCenterKeepsRzAndRefusesAPointOffTheRay()
    {
        using (Host host = new Host())
        {
            MoveStage(host, -10, -150);
            double a = (-150 - Zero0) * Math.PI / 180;

            // A point 35 mm out on the ray now under the centre: radial travel only.
            Ok(host.Post("MoveToCCDCenter", "CordX", 35 * Math.Cos(a), "CordY", 35 * Math.Sin(a)));

            Assert.Equal(-35, Pose(host).y, Tol);
            Assert.Equal(-150, Pose(host).rz);

            // Off the ray: not reachable without turning, refused without moving.
            StagePose before = Pose(host);
            Response off = host.Post("MoveToCCDCenter", "CordX", -7.0, "CordY", 12.5);
            Assert.Equal((ResponseCode.Rejected, "20015"), (off.Code, off.Message.Substring(0, 5)));
            Assert.Equal(before, Pose(host));

            // Mapping on, offset (0.03, -0.02) out here: the point as asked is judged against the line
            // of the point read now, and reached within the mapping's tangential rest (~0.007 mm).
            RuleTests.WriteMappingCsv();
            try
            {
                Host.Set("ECS.WS.StageMapping.UseHorMapping", "true");
                Ok(host.Post("MoveCartesianAbs", "CordX", 10.0, "CordY", 20.0));
                double rz = Pose(host).rz;
                Ok(host.Post("MoveToCCDCenter", "CordX", 12.0, "CordY", 24.0));
                Response w = Ok(host.Post("WSImgCordCalculate"));
                Assert.True(Math.Abs(Num(w, "WSX") - 12) < 0.02 && Math.Abs(Num(w, "WSY") - 24) < 0.02, $"{Num(w, "WSX")}, {Num(w, "WSY")}");
                Assert.Equal(rz, Pose(host).rz);
                before = Pose(host);
                Assert.Equal(ResponseCode.Rejected, host.Post("MoveToCCDCenter", "CordX", -7.0, "CordY", 12.5).Code);
                Assert.Equal(before, Pose(host));
            }
            finally
            {
                File.Delete(RuleTests.MappingCsv);
            }
        }
    }

    [Theory]
    [InlineData(200, 200, 260, true)]    // corner line ~-0.03 deg: inside the 0.05 deg limit
    [InlineData(200, 100, 400, false)]   // ~-0.13 deg: over the limit, discarded
    [InlineData(100, 260, 250, true)]    // 4 inch: its own corners, 30 mm apart
    public void FlatOrientationTurnsZeroRzByTheCornerLine(int diameter, int leftRow, int rightRow, bool changes)
    {
        // 8 inch and 4 inch defaults
        Pt left = diameter == 200 ? (-29.3273, -68.9140) : (-15, -47.6970), right = diameter == 200 ? (29.2788, -68.9183) : (15, -47.6970);
        using (Host host = new Host(MachineSeries.ThreeD, Edge(leftRow), Edge(rightRow)))
        {
            Ok(host.Post("FlatOrientation", "WaferDiameter", diameter));

            Pt l = Polar(StageFor(left, Zero0), Zero0, C.x, leftRow);
            Pt rt = Polar(StageFor(right, Zero0), Zero0, C.x, rightRow);
            double angle = Math.Atan2(rt.y - l.y, rt.x - l.x) * 180 / Math.PI;
            double change = Math.Abs(angle) > 0.05 ? 0 : angle;
            Assert.Equal(changes, change != 0);
            Assert.Equal(Zero0 - change, host.Al.mZeroRz, Tol);
        }
    }

    [Fact]
    public void FindSECenterStoresTheSpotCentroid()
    {
        byte[] img = new byte[Host.W * Host.H];
        for (int y = 100; y <= 120; y++)
            for (int x = 400; x <= 430; x++)
                img[y * Host.W + x] = 255;
        using (Host host = new Host(MachineSeries.ThreeD, img))
        {
            Host.Set("ECS.CCD.LightSpotX", "");   // Dispose resets what the job writes
            Host.Set("ECS.CCD.LightSpotY", "");

            Response r = Ok(host.Post("FindSECenter", "MoveToViewSpot", true, "AutoFocus", true));

            Assert.Equal((415.0, 110.0), (Num(r, "SECenterX"), Num(r, "SECenterY")));
            Assert.Equal((415.0, 110.0), (Host.Get("ECS.CCD.LightSpotX", 0.0), Host.Get("ECS.CCD.LightSpotY", 0.0)));
            Assert.Equal(-135, Pose(host).y, Tol);   // default view spot R

            // The moves to the SE spot take the spot found; unit B's own setting moves unit B's spot only.
            Host.Set("ECS.CCD2.LightSpotX", "100");
            Host.Set("ECS.CCD2.LightSpotY", "50");
            Assert.True(host.Al.Move2SEPointAbs(0, -50, 0).Succeeded);
            Pt a = Polar(Pose(host), Zero0, 415, 110);
            Assert.Equal((0.0, -50.0), (Math.Round(a.x, 9), Math.Round(a.y, 9)));
            Global.MetroUnitUseNowValueSet = MetroUnitType.MetroProbeUnitB;
            Assert.True(host.Al.Move2SEPointAbs(0, -50, 0).Succeeded);
            Pt b = PublicCallTests.Wafer(-Pose(host).y, Pose(host).rz - Zero0, 100, 50, K / 2);
            Assert.Equal((0.0, -50.0), (Math.Round(b.x, 9), Math.Round(b.y, 9)));
        }
    }

    [Theory]
    [InlineData(MachineSeries.AL101e, 0.0, 0.0)]     // goes to Rz 0, Y = CCDCenterY first
    [InlineData(MachineSeries.AL201, -3.0, -40.0)]   // stays where it is
    public void FindWSRotationCenterTakesTheMidpoint(MachineSeries series, double stageY, double stageRz)
    {
        (int x, int y) p0 = (350, 260), p180 = (310, 200);
        using (Host host = new Host(series, Host.Frame(p0), Host.Frame(p180)))
        {
            MoveStage(host, -3, -40);

            Response r = Ok(host.Post("FindWSRotationCenter"));

            Assert.Equal(-((p0.x + p180.x) / 2.0 - C.x) * K, Num(r, "CCDCenterX"), Tol);
            Assert.Equal(stageY - ((p0.y + p180.y) / 2.0 - C.y) * K, Num(r, "CCDCenterY"), Tol);
            Assert.Equal(stageRz + 180, Pose(host).rz, Tol);
        }
    }

    // A 300 mm wafer shifted by (0.05, -0.03) mm, seen at stage Y -150 and FindCoW's angles Rz 0, -90, -270.
    [Theory]
    [InlineData(MachineSeries.ThreeD)]
    [InlineData(MachineSeries.Carina)]   // answers through the coordinate transfer's wafer-to-chuck offset
    public void FindWaferCenterAndDetermineCowAnswerTheWaferCentre(MachineSeries series)
    {
        Pt shift = (0.05, -0.03);
        using (Host host = new Host(series, new double[] { 0, -90, -270 }.Select(rz => Disc((-150, rz), shift, 150)).ToArray()))
        {
            foreach (string name in new[] { "FindWaferCenter", "DetermineCow" })
            {
                Response r = Ok(host.Post(name, "WaferDiameter", 300));
                Assert.Equal(shift.x, Num(r, "WaferCenterX"), 0.001);
                Assert.Equal(shift.y, Num(r, "WaferCenterY"), 0.001);
            }

            // A coordinate over its range limit is a bad measurement: 0.
            Host.Set("ECS.CCD.Orientation.12inch.FindCOWCordXOverRangeLimit", "0.025");
            Response o = Ok(host.Post("FindWaferCenter", "WaferDiameter", 300));
            Assert.Equal(0.0, Num(o, "WaferCenterX"));
            Assert.Equal(shift.y, Num(o, "WaferCenterY"), 0.001);
        }
    }

    [Fact]
    public void CalculateSRStandardChuckIsStored()
    {
        using (Host host = new Host())
        {
            Host.Set("ECS.WS.SrStandardChuck", "");   // Dispose resets what the job writes
            Host.Set("ECS.WS.ThicknessRef", "4.2");
            Host.Set("ECS.FocusSensor.StressFocusPlane", "0.8");
            Host.Set("ECS.Metrology.MetrologyPoint.SE_Sys_25nm.Y", "-50");

            Response r = Ok(host.Post("CalculateSRStandardChuck"));

            // fs_ref - fs_get + z_ref - z_actual + thickness; focus ends at the plane, sensor 0.
            double expected = (0 - 0) + (0.8 - 0.8) + 4.2;
            Assert.Equal(expected, Num(r, "SrStandardChuck"), Tol);
            Assert.Equal(expected, Host.Get("ECS.WS.SrStandardChuck", 0.0), Tol);
            Assert.Equal((0.0, 0.8), (Pose(host).y, (double)host.Stage.mZActualPosition.Value));   // reference spot: origin
        }
    }

    [Fact]
    public void CalibrateCCDRotationFindsTheTemplateFileCross()
    {
        string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".png");
        byte[] cross = Host.Cross();
        using (Bitmap bmp = new Bitmap(Host.MarkSize, Host.MarkSize, PixelFormat.Format24bppRgb))
        {
            for (int i = 0; i < cross.Length; i++)
                bmp.SetPixel(i % Host.MarkSize, i / Host.MarkSize, Color.FromArgb(cross[i], cross[i], cross[i]));
            bmp.Save(path, ImageFormat.Png);
        }
        using (Host host = new Host(MachineSeries.ThreeD, Host.Frame((250, 180))))
        {
            MoveStage(host, -20, -30);

            Response r = Ok(host.Post("CalibrateCCDRotation", "TemplateFullPath", path));

            File.Delete(path);
            Assert.Equal((250.0, 180.0, "1"), (Num(r, "PixX"), Num(r, "PixY"), r.Parameters["MarkNo"]));
            Assert.Equal((-20.0, -30.0), (Num(r, "R"), Num(r, "Rz")));
        }
    }

    [Fact]
    public void AutoCalibrateCCDRotationAnswersTheDriftAngle()
    {
        (int x, int y) p1 = (330, 260), p2 = (300, 200), p3 = (310, 210);
        using (Host host = new Host(MachineSeries.ThreeD, Host.Frame(p1), Host.Frame(p2), Host.Frame(p3)))
        {
            Response r = Ok(host.Post("AutoCalibrateCCDRotation"));

            // The mark is aimed MarkSize / 2 + 10 px from the edge: Y travels -(480 - y1 - 34) K, then +(y2 - 34) K;
            // the X drift from frame 2 to 3 over it.
            double y0 = -(Host.H - p1.y - Host.MarkSize / 2 - 10) * K, y180 = y0 + (p2.y - Host.MarkSize / 2 - 10) * K;
            Assert.Equal(Math.Atan((p3.x - p2.x) * K / (y180 - y0)) * 180 / Math.PI, Num(r, "CamRotation"), 1e-9);
            Assert.Equal(y180, Pose(host).y, Tol);
        }
    }

    [Theory]
    [InlineData(2)]
    [InlineData(0)]
    public void PatternRecognitionCountsTheCopies(int copies)
    {
        using (Host host = new Host(MachineSeries.ThreeD, Host.Frame(new[] { (150, 120), (450, 330) }.Take(copies).ToArray())))
        {
            Response r = Ok(host.Post("PatternRecognition", "MarkInfo", Host.Json(Host.Mark())));

            Assert.Equal(copies.ToString(), r.Parameters["MarkNo"]);
        }
    }
}
