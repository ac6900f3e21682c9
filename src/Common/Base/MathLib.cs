using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using TALTALOR.Common.Equipment;

namespace TALTALOR.Common.Base
{
    /// <summary>
    /// Geometry helpers of the alignment. Angles are degrees unless a name says radian.
    /// Pixel scale k = PixelSize (um) / Magnification / 1000 mm per pixel (0 when no magnification is set).
    /// Polar stage model (every series but Vega): the stage moves radially with Y and turns with Rz; the wafer
    /// point under the image centre is PolarToCatesian(CCDCenterY - stageY, stageRz - zeroRz), and a pixel
    /// (dx, dy) mm off the image centre is the wafer point (r + dy) e_r + dx e_t with r = CCDCenterY - stageY,
    /// a = stageRz - zeroRz, e_r = (cos a, sin a), e_t = (-sin a, cos a) (image y grows radially outward).
    /// CCD data not passed by a call are read from the current unit's CCD in Global.
    /// </summary>
    public static class MathLib
    {
        #region Angles
        /// <summary>Normalises an angle into (-360, 0].</summary>
        public static void StdRz0ToN360(ref double angle)
        {
            angle %= 360.0;
            if (angle > 0) angle -= 360.0;
            if (angle <= -360.0) angle = 0;
        }

        /// <summary>Normalises an angle into [0, 360).</summary>
        public static void StdRz0To360(ref double angle)
        {
            angle %= 360.0;
            if (angle < 0) angle += 360.0;
            if (angle >= 360.0) angle = 0;
        }

        /// <summary>Normalises an angle into (-360, 360), keeping its sign (angle % 360).</summary>
        public static void StdRzN360ToP360(ref double angle)
        {
            angle %= 360.0;
        }

        /// <summary>Degrees to radians.</summary>
        public static double AngleOppositeToRadian(double angle)
        {
            return angle * Math.PI / 180.0;
        }

        /// <summary>Radians to degrees.</summary>
        public static double RadianOppositeToAngle(double radian)
        {
            return radian * 180.0 / Math.PI;
        }

        /// <summary>Angle in degrees of the line from (x1, y1) to (x2, y2) measured from +Y toward +X: atan2(x2 - x1, y2 - y1).</summary>
        public static void CalcAngleAtan(double x1, double y1, double x2, double y2, ref double angle)
        {
            angle = RadianOppositeToAngle(Math.Atan2(x2 - x1, y2 - y1));
        }
        #endregion

        #region Polar and Cartesian
        /// <summary>x = r cos a, y = r sin a (a in degrees).</summary>
        public static void PolarToCatesian(double r, double angle, ref double x, ref double y)
        {
            double a = AngleOppositeToRadian(angle);
            x = r * Math.Cos(a);
            y = r * Math.Sin(a);
        }

        /// <summary>Inverse of PolarToCatesian: r = |(x, y)|, angle = atan2(y, x) in degrees.</summary>
        public static void WSCordCartesianToPolar(double x, double y, ref double r, ref double angle)
        {
            r = Math.Sqrt(x * x + y * y);
            angle = RadianOppositeToAngle(Math.Atan2(y, x));
        }

        /// <summary>
        /// Stage targets that put the wafer point at polar (r, angle) under the image centre:
        /// destR = CCDCenterY - r, destRz = angle + zeroRz normalised into (-360, 0].
        /// </summary>
        public static void MoveToZeroPolar(double r, double angle, double zeroRz, ref double destR, ref double destRz)
        {
            destR = CurrentCCD().CCDCenterY - r;
            destRz = angle + zeroRz;
            StdRz0ToN360(ref destRz);
        }

        /// <summary>Circumcentre of three points; at infinity when they are collinear (callers reject it as over range).</summary>
        public static void CalcCircleCenter(double x1, double y1, double x2, double y2, double x3, double y3, ref double cx, ref double cy)
        {
            double d = 2.0 * (x1 * (y2 - y3) + x2 * (y3 - y1) + x3 * (y1 - y2));
            if (d == 0)
            {
                cx = double.PositiveInfinity;
                cy = double.PositiveInfinity;
                return;
            }
            double s1 = x1 * x1 + y1 * y1, s2 = x2 * x2 + y2 * y2, s3 = x3 * x3 + y3 * y3;
            cx = (s1 * (y2 - y3) + s2 * (y3 - y1) + s3 * (y1 - y2)) / d;
            cy = (s1 * (x3 - x2) + s2 * (x1 - x3) + s3 * (x2 - x1)) / d;
        }

        /// <summary>Cell origin on the wafer map: x = x0 + (col - col0) width, y = y0 - (row - row0) height (rows grow downward).</summary>
        public static void CalcTestPositionMoveVectorCartesian(int row0, int col0, double x0, double y0, int row, int col, double height, double width, ref double x, ref double y)
        {
            x = x0 + (col - col0) * width;
            y = y0 - (row - row0) * height;
        }
        #endregion

        #region Pixels and millimetres
        /// <summary>mm per pixel: PixelSize (um) / Magnification / 1000; 0 without a magnification.</summary>
        private static double PixelScale(double pixelSize, double magnification)
        {
            return magnification == 0 ? 0 : pixelSize / magnification / 1000.0;
        }

        /// <summary>Offset in mm of a pixel from the image centre: dx = (pixX - halfW) k, dy = (pixY - halfH) k.</summary>
        public static void CCDPixToMM(double pixX, double pixY, double halfWidth, double halfHeight, double pixelSize, double magnification, out double dx, out double dy)
        {
            double k = PixelScale(pixelSize, magnification);
            dx = (pixX - halfWidth) * k;
            dy = (pixY - halfHeight) * k;
        }

        /// <summary>As CCDPixToMM with Y the other way: dy = -(pixY - halfH) k.</summary>
        public static void CCDPixToMMFD(double pixX, double pixY, double halfWidth, double halfHeight, double pixelSize, double magnification, out double dx, out double dy)
        {
            CCDPixToMM(pixX, pixY, halfWidth, halfHeight, pixelSize, magnification, out dx, out dy);
            dy = -dy;
        }

        /// <summary>A pixel distance in mm: pix k.</summary>
        public static void PixToDistmm(double pix, double pixelSize, double magnification, out double mm)
        {
            mm = pix * PixelScale(pixelSize, magnification);
        }
        #endregion

        #region Polar stage
        /// <summary>Wafer point seen at pixel (pixX, pixY) with the stage at (stageY, stageRz): (r + dy) e_r + dx e_t.</summary>
        public static void CalcMarkCartesianCord(double stageY, double stageRz, double pixX, double pixY, double zeroRz, double halfWidth, double halfHeight, double pixelSize, double magnification, ref double waferX, ref double waferY)
        {
            double dx, dy;
            CCDPixToMM(pixX, pixY, halfWidth, halfHeight, pixelSize, magnification, out dx, out dy);
            PolarPixelPoint(CurrentCCD().CCDCenterY - stageY, stageRz - zeroRz, dx, dy, out waferX, out waferY);
        }

        /// <summary>
        /// Absolute stage targets (Y, Rz) that bring the wafer point seen at (pixX, pixY) under the image centre,
        /// or under the current CCD's SE light-spot pixel when toSE; offsetX/offsetY (mm, image axes) shift the
        /// target further. In the stage-angle frame, with P the point and (vT, uT) the target offset
        /// (tangential, radial): r' = sqrt(|P|^2 - vT^2) - uT, Rz' = atan2(P) - atan2(vT, r' + uT), Y' = CCDCenterY - r'.
        /// Rz' is normalised into (-360, 0].
        /// </summary>
        public static void CCDCordToDestMoveVectorPolar(double curStageY, double curStageRz, double pixX, double pixY, double offsetX, double offsetY, bool toSE, double halfWidth, double halfHeight, double pixelSize, double magnification, ref double moveStageY, ref double moveStageRz)
        {
            CCDInfo ccd = CurrentCCD();
            double dx, dy;
            CCDPixToMM(pixX, pixY, halfWidth, halfHeight, pixelSize, magnification, out dx, out dy);
            double px, py;
            PolarPixelPoint(ccd.CCDCenterY - curStageY, curStageRz, dx, dy, out px, out py);

            double vT = offsetX, uT = offsetY;
            if (toSE)
            {
                double sx, sy;
                CCDPixToMM(ccd.LightSpotX, ccd.LightSpotY, halfWidth, halfHeight, pixelSize, magnification, out sx, out sy);
                vT += sx;
                uT += sy;
            }

            double rT = Math.Sqrt(Math.Max(0, px * px + py * py - vT * vT));
            moveStageY = ccd.CCDCenterY - (rT - uT);
            moveStageRz = RadianOppositeToAngle(Math.Atan2(py, px) - Math.Atan2(vT, rT));
            StdRz0ToN360(ref moveStageRz);
        }

        /// <summary>(r + dy) e_r + dx e_t for the angle a in degrees.</summary>
        private static void PolarPixelPoint(double r, double angle, double dx, double dy, out double x, out double y)
        {
            double a = AngleOppositeToRadian(angle);
            double c = Math.Cos(a), s = Math.Sin(a);
            x = (r + dy) * c - dx * s;
            y = (r + dy) * s + dx * c;
        }

        /// <summary>The current unit's CCD from Global (a blank CCDInfo when it does not exist).</summary>
        private static CCDInfo CurrentCCD()
        {
            ComponentsInfo config = Global.ComponentsConfig;
            MetroUnitInfo unit = config == null ? null
                : Global.MetroUnitUseNow == MetroUnitType.MetroProbeUnitA ? config.MetroUnitA : config.MetroUnitB;
            if (unit != null && unit.CCD != null && unit.CCD.Exist)
                return unit.CCD;
            return new CCDInfo();
        }
        #endregion

        #region Image
        /// <summary>8-bit grey bytes of a bitmap, row by row, width x height (luma 0.299 R + 0.587 G + 0.114 B).</summary>
        public static void GetImgByteData(Bitmap bmp, out byte[] data)
        {
            int width = bmp.Width, height = bmp.Height;
            data = new byte[width * height];
            using (Bitmap copy = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(copy))
                {
                    g.DrawImage(bmp, new Rectangle(0, 0, width, height), 0, 0, width, height, GraphicsUnit.Pixel);
                }
                BitmapData bits = copy.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    byte[] row = new byte[width * 4];
                    for (int y = 0; y < height; y++)
                    {
                        Marshal.Copy(IntPtr.Add(bits.Scan0, y * bits.Stride), row, 0, row.Length);
                        for (int x = 0; x < width; x++)
                        {
                            int i = x * 4; // B, G, R, A
                            data[y * width + x] = (byte)Math.Min(255, (int)(0.114 * row[i] + 0.587 * row[i + 1] + 0.299 * row[i + 2] + 0.5));
                        }
                    }
                }
                finally
                {
                    copy.UnlockBits(bits);
                }
            }
        }
        #endregion
    }
}
