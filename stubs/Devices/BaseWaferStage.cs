// Stand-in for the wafer stage (motion controller of the X, Y, Z and Rz axes and its digital outputs).
// The device is not rebuilt: moves set the positions at once and complete, a linear target past the
// travel limit fails with an error code and moves nothing.
using System;
using System.Collections.Generic;
using Cimetrix.Library;
using Cimetrix.CimControlFramework.Common.Commands;
using Cimetrix.CimControlFramework.Configuration;
using Cimetrix.CimControlFramework.Data;
using TALTALOR.Common.Equipment;
using TALTALOR.Common.Logging;

namespace TALTALOR.Logical.WS
{
    public class BaseWaferStage
    {
        /// <summary>Error code of a target past the travel limit.</summary>
        public const string TravelLimitErrorCode = "30101";

        private readonly object mLock = new object();
        private double mX, mY, mZ, mRz;

        public string Name { get; private set; }

        public DataVariable mXActualPosition;
        public DataVariable mYActualPosition;
        public DataVariable mZActualPosition;
        public DataVariable mRzActualPosition;
        public DataVariable mZeroRzOrientation;

        /// <summary>Digital outputs written, keyed (card, bit).</summary>
        public Dictionary<(int card, int bit), bool> mOutputs = new Dictionary<(int card, int bit), bool>();

        public BaseWaferStage(string name = "WaferStage")
        {
            Name = name;
            mXActualPosition = new DataVariable(name, "XActualPosition", DataType.Double, "X actual position (mm)");
            mYActualPosition = new DataVariable(name, "YActualPosition", DataType.Double, "Y (R) actual position (mm)");
            mZActualPosition = new DataVariable(name, "ZActualPosition", DataType.Double, "Z actual position (mm)");
            mRzActualPosition = new DataVariable(name, "RzActualPosition", DataType.Double, "Rz actual position (deg)");
            mZeroRzOrientation = new DataVariable(name, "ZeroRzOrientation", DataType.Double, "Rz of the wafer zero orientation (deg)");
            mZeroRzOrientation.Value = 0d;
            Refresh();
        }

        #region Motion
        public IWaitableCommand Move2Point(List<MotionParam> points)
        {
            lock (mLock)
            {
                // every target is checked before any axis moves
                foreach (MotionParam p in points)
                {
                    ICommandResult check = CheckTarget(p.Ax, p.Pos);
                    if (check.Failed)
                        return new WaitableCommand(check);
                }
                foreach (MotionParam p in points)
                    SetPosition(p.Ax, p.Pos);
                Refresh();
            }
            return new WaitableCommand(CommandResults.Succeeded);
        }

        public IWaitableCommand AxisMovePosition(Axis axis, double position)
        {
            return Move2Point(new List<MotionParam> { new MotionParam { Ax = axis, Pos = position } });
        }

        public IWaitableCommand AxisMoveRelative(Axis axis, double distance)
        {
            lock (mLock)
            {
                return AxisMovePosition(axis, GetPosition(axis) + distance);
            }
        }

        public IWaitableCommand AxisFeedBackPosition(Axis axis)
        {
            lock (mLock)
            {
                Refresh();
            }
            return new WaitableCommand(CommandResults.Succeeded);
        }
        #endregion

        #region IO
        public IWaitableCommand WriteOutput(int card, int bit, bool on)
        {
            lock (mLock)
            {
                mOutputs[(card, bit)] = on;
            }
            return new WaitableCommand(CommandResults.Succeeded);
        }
        #endregion

        #region Axes
        /// <summary>Every axis name other than X, Y/R and Z is the rotation Rz (Rz, RZ, T).</summary>
        private static bool IsRotation(Axis axis)
        {
            return axis != Axis.X && axis != Axis.Y && axis != Axis.R && axis != Axis.Z;
        }

        private ICommandResult CheckTarget(Axis axis, double position)
        {
            if (IsRotation(axis))
                return CommandResults.Succeeded;
            double limit = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service
                .GetParameterValue<double>("ECS.WS.TravelLimit", 200.0);
            if (double.IsNaN(position) || Math.Abs(position) > limit)
            {
                Log.WriteIfEnabled(LogCategory.Error, Name, "{0} target {1} mm is past the travel limit +-{2} mm", axis, position, limit);
                return CommandResults.Failed("{0}: {1} target {2} mm is past the travel limit +-{3} mm", TravelLimitErrorCode, axis, position, limit);
            }
            return CommandResults.Succeeded;
        }

        private double GetPosition(Axis axis)
        {
            switch (axis)
            {
                case Axis.X: return mX;
                case Axis.Y:
                case Axis.R: return mY;
                case Axis.Z: return mZ;
                default: return mRz;
            }
        }

        private void SetPosition(Axis axis, double position)
        {
            switch (axis)
            {
                case Axis.X: mX = position; break;
                case Axis.Y:
                case Axis.R: mY = position; break;
                case Axis.Z: mZ = position; break;
                default: mRz = position; break;
            }
        }

        /// <summary>Keeps the Actual variables equal to the axis positions.</summary>
        private void Refresh()
        {
            mXActualPosition.Value = mX;
            mYActualPosition.Value = mY;
            mZActualPosition.Value = mZ;
            mRzActualPosition.Value = mRz;
        }
        #endregion
    }
}
