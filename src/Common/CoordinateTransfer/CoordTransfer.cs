using System;
using System.Collections.Generic;
using TALTALOR.Common.Base;

namespace TALTALOR.Common.CoordinateTransfer
{
    /// <summary>
    /// Cartesian stage frames (Vega series; angles in radians). One frame per measure unit: the unit's CCD and
    /// the wafer-to-chuck offset (offX, offY, offRz). A frame not yet established uses the unit's CCD from
    /// Global.ComponentsConfig and zero offsets.
    /// Model, with k = PixelSize / Magnification / 1000 mm per pixel and R(t) the rotation by t:
    /// pixel offset d = ((pixX - halfW) k, (pixY - halfH) k);
    /// chuck point Q = R(-stageRz) ((CCDCenterX, CCDCenterY) + d - (stageX, stageY));
    /// wafer point W = R(offRz) (Q - (offX, offY)); wafer rz = stageRz - offRz (with the stage at Rz = offRz the
    /// wafer's axes are the stage's axes).
    /// </summary>
    public static class CoordTransfer
    {
        public enum MeasureUnit { MeasureUnitA, MeasureUnitB }

        private class Frame
        {
            public MeasureUnit Unit;
            /// <summary>Set by EstablishCoord; until then the unit's CCD is read from Global.ComponentsConfig.</summary>
            public CCDInfo EstablishedCCD;
            public double OffX = 0, OffY = 0, OffRz = 0;

            public CCDInfo CCD
            {
                get
                {
                    if (EstablishedCCD != null)
                        return EstablishedCCD;
                    MetroUnitInfo info = Unit == MeasureUnit.MeasureUnitA ? Global.ComponentsConfig.MetroUnitA : Global.ComponentsConfig.MetroUnitB;
                    return (info != null ? info.CCD : null) ?? new CCDInfo();
                }
            }
        }

        private static readonly Dictionary<MeasureUnit, Frame> mFrames = new Dictionary<MeasureUnit, Frame>();
        private static readonly object mLock = new object();

        #region Frame
        /// <summary>The unit's frame, created on first use with zero offsets.</summary>
        private static Frame GetFrame(MeasureUnit unit)
        {
            lock (mLock)
            {
                Frame frame;
                if (!mFrames.TryGetValue(unit, out frame))
                {
                    frame = new Frame { Unit = unit };
                    mFrames[unit] = frame;
                }
                return frame;
            }
        }

        /// <summary>Sets the unit's CCD and its Rz offset from the zero Rz (degrees); the X/Y offsets are kept.</summary>
        public static void EstablishCoord(MeasureUnit unit, CCDInfo ccd, double zeroRz)
        {
            Frame frame = GetFrame(unit);
            lock (mLock)
            {
                frame.EstablishedCCD = ccd ?? new CCDInfo();
                frame.OffRz = MathLib.AngleOppositeToRadian(zeroRz);
            }
        }

        /// <summary>Sets the wafer-to-chuck Rz offset (radians).</summary>
        public static void SetOffsetRz_WafertoChuck(MeasureUnit unit, double offsetRz)
        {
            Frame frame = GetFrame(unit);
            lock (mLock)
            {
                frame.OffRz = offsetRz;
            }
        }

        /// <summary>Sets the wafer-to-chuck X/Y offset (mm, chuck frame).</summary>
        public static void SetOffsetXY_WafertoChuck(MeasureUnit unit, double offsetX, double offsetY)
        {
            Frame frame = GetFrame(unit);
            lock (mLock)
            {
                frame.OffX = offsetX;
                frame.OffY = offsetY;
            }
        }

        /// <summary>The wafer-to-chuck offset as (offX, offY, 0, 0, 0, offRz).</summary>
        public static Coordinate_Transfer_BaseCode_Method.Coordinate GetOffset_WafertoChuck(MeasureUnit unit)
        {
            Frame frame = GetFrame(unit);
            lock (mLock)
            {
                return new Coordinate_Transfer_BaseCode_Method.Coordinate(frame.OffX, frame.OffY, 0, 0, 0, frame.OffRz);
            }
        }
        #endregion

        #region Transfer
        /// <summary>Wafer point W and wafer rz of the pixel (pixX, pixY) seen with the stage at (stageX, stageY, stageRz).</summary>
        public static void GetWaferCoordNow(MeasureUnit unit, double stageX, double stageY, double stageRz, double pixX, double pixY, double halfWidth, double halfHeight, ref double x, ref double y, ref double rz)
        {
            Frame frame = GetFrame(unit);
            CCDInfo ccd = frame.CCD;
            double k = Scale(ccd);
            double mx = ccd.CCDCenterX + (pixX - halfWidth) * k - stageX;
            double my = ccd.CCDCenterY + (pixY - halfHeight) * k - stageY;
            double qx, qy;
            Rotate(mx, my, -stageRz, out qx, out qy);
            Rotate(qx - frame.OffX, qy - frame.OffY, frame.OffRz, out x, out y);
            rz = stageRz - frame.OffRz;
        }

        /// <summary>
        /// Stage X, Y (at the given stage Rz) that put the wafer point (waferX, waferY) under the image centre, or
        /// under the CCD's SE light-spot pixel when toSE: Q = R(-offRz) W + off, stage = CCDCenter + dT - R(stageRz) Q.
        /// </summary>
        public static void GetStagePositionOfWaferPoint(MeasureUnit unit, bool toSE, double waferX, double waferY, double stageRz, ref double stageX, ref double stageY)
        {
            Frame frame = GetFrame(unit);
            CCDInfo ccd = frame.CCD;
            double dxT = 0, dyT = 0;
            if (toSE)
            {
                double k = Scale(ccd);
                dxT = (ccd.LightSpotX - ccd.ImageHalfWidth) * k;
                dyT = (ccd.LightSpotY - ccd.ImageHalfHeight) * k;
            }
            double qx, qy, mx, my;
            Rotate(waferX, waferY, -frame.OffRz, out qx, out qy);
            Rotate(qx + frame.OffX, qy + frame.OffY, stageRz, out mx, out my);
            stageX = ccd.CCDCenterX + dxT - mx;
            stageY = ccd.CCDCenterY + dyT - my;
        }

        /// <summary>
        /// Stage pose (x, y, rz = stageRz) that brings the point seen at (pixX, pixY) (offsets measured from
        /// centrePixX/Y) under the image centre, or under the SE light spot when toSE. Inverse of GetWaferCoordNow.
        /// </summary>
        public static void GetMarkPositionInCoordStage(MeasureUnit unit, bool toSE, double pixX, double pixY, double centrePixX, double centrePixY, double stageX, double stageY, double stageRz, ref double x, ref double y, ref double rz)
        {
            double wx = 0, wy = 0, wrz = 0;
            GetWaferCoordNow(unit, stageX, stageY, stageRz, pixX, pixY, centrePixX, centrePixY, ref wx, ref wy, ref wrz);
            GetStagePositionOfWaferPoint(unit, toSE, wx, wy, stageRz, ref x, ref y);
            rz = stageRz;
        }

        private static double Scale(CCDInfo ccd)
        {
            return ccd.Magnification == 0 ? 0 : ccd.PixelSize / ccd.Magnification / 1000.0;
        }

        private static void Rotate(double x, double y, double t, out double rx, out double ry)
        {
            double c = Math.Cos(t), s = Math.Sin(t);
            rx = x * c - y * s;
            ry = x * s + y * c;
        }
        #endregion
    }

    /// <summary>Coordinate value type of the transfer code.</summary>
    public static class Coordinate_Transfer_BaseCode_Method
    {
        /// <summary>A pose: position x, y, z and rotations Rx, Ry, Rz.</summary>
        public class Coordinate
        {
            private readonly double mX, mY, mZ, mRx, mRy, mRz;

            public Coordinate(double x, double y, double z, double Rx, double Ry, double Rz)
            {
                mX = x; mY = y; mZ = z; mRx = Rx; mRy = Ry; mRz = Rz;
            }

            public double getX_() { return mX; }
            public double getY_() { return mY; }
            public double getZ_() { return mZ; }
            public double getRx_() { return mRx; }
            public double getRy_() { return mRy; }
            public double getRz_() { return mRz; }
        }
    }
}
