/*
 * Holds the state and settings of a wafer alignment component: the devices it drives (auto focus
 * with its wafer stage, the CCD, illumination and pattern recognition), tuning values read from
 * the configuration service, and the wafer-to-chuck offsets it publishes. Setting the
 * center-of-wafer X or Y, or the zero Rz, stores the value, copies it into a registered data
 * variable, raises mOperateCompleted, and on some machine series forwards the offset to
 * CoordTransfer for the measuring unit now in use. The CCD-related properties choose unit A or
 * unit B settings from Global.MetroUnitUseNow and fall back to fixed defaults. The constructor
 * reads parameters, subscribes to configuration changes, sets up the coordinate frame and may load
 * horizontal mapping data. A configuration change repeats the parameter read and the mapping load.
 */
using System;
using System.Linq;
using System.Drawing;
using System.ComponentModel;
using System.Collections.Generic;

using Cimetrix.Library;
using Cimetrix.CimControlFramework.Data;
using Cimetrix.CimControlFramework.Common.Commands;
using Cimetrix.CimControlFramework.Configuration;
using Cimetrix.CimControlFramework.Equipment.Components;
using Cimetrix.CimControlFramework.Notifications;

using TALTALOR.Common.Base;
using TALTALOR.Common.Equipment;
using TALTALOR.Common.State;
using TALTALOR.Common.CoordinateTransfer;
using TALTALOR.Common.Logging;
using TALTALOR.Common.BaseComponents;

using TALTALOR.Metrology.AF;

using TALTALOR.Logical.WS;

using TALTALOR.RecipeManager.RecipeRepository;

using TALTALOR.PeripheralProxy.CCDProxy;
using TALTALOR.PeripheralProxy.CCDIlluminationProxy;
using PatternRecognitionLibrary;
using ConfigurationServiceLocator = Cimetrix.Library.ServiceLocator<Cimetrix.CimControlFramework.Configuration.IConfigurationClientService, Cimetrix.CimControlFramework.Configuration.ConfigurationClientService>;
using DataServiceLocator = Cimetrix.Library.ServiceLocator<Cimetrix.CimControlFramework.Data.IDataClientService, Cimetrix.CimControlFramework.Data.DataClientService>;

namespace TALTALOR.Logical.AL
{
    #region class. Alignment
    public partial class Alignment : BaseComponent
    {
        #region Auto Focus
        private AutoFocus mAutoFocus;
        /// <summary>
        /// Taken from the AutoFocus passed to the constructor; mZeroRz reads and writes its
        /// mZeroRzOrientation, so this must be set before mZeroRz is first read.
        /// </summary>
        private BaseWaferStage mWaferStage;
        #endregion
        #region CCD
        private CCDProxy mCCD;
        private CCDIlluminationProxy mIllumination;
        #endregion
        #region Pattern Recognition

        /// <summary>
        /// Read through the mPRCompoent* properties below, which parse its output variables into
        /// numbers.
        /// </summary>
        public PatternRecognitionComponent mPRComponent;
        #endregion
        private Cimetrix.CimControlFramework.Notifications.Publisher mPublisher;
        #region Mapping
        //Mapping Train
        private PointVector[,] mMappingPoints;
        //Mapping Operate
        private PointVector[,] mMappingOffset;
        #endregion
        private double[,] mMatchScore;

        #region Current Precision Unit
        /// <summary>
        /// Chosen again on every read, so the COW and zero Rz setters and the constructor's
        /// EstablishCoord call all target the measuring unit selected at the moment of the call.
        /// </summary>
        public CoordTransfer.MeasureUnit mCurrentUnitCoord
        {
            get
            {
                // Each measuring unit resolves to its own coordinate frame; any other
                // MetroUnitUseNow value falls back to the unit A frame.
                if (Global.MetroUnitUseNow == MetroUnitType.MetroProbeUnitA)
                {
                    return CoordTransfer.MeasureUnit.MeasureUnitA;
                }
                else if (Global.MetroUnitUseNow == MetroUnitType.MetroProbeUnitB)
                {
                    return CoordTransfer.MeasureUnit.MeasureUnitB;
                }
                return CoordTransfer.MeasureUnit.MeasureUnitA;
            }
        }
        #endregion

        #region Component Information
        /// <summary>
        /// Get information about the components configuration.
        /// </summary>
        /// <value>
        /// The components info.
        /// </value>
        public ComponentsInfo mComponentsInfo { get { return Global.ComponentsConfig; } }
        #endregion

        #region Parameters
        #region Alignment
        #region FindFlatThreshold
        /// <summary>
        /// This property and the other parameter properties below ask the configuration service on
        /// every read, so a changed setting applies at the next read without GetParameters. The
        /// second argument is the value used when the key is not configured. Their setters do
        /// nothing, so a value assigned to them is not kept.
        /// </summary>
        private int mFindFlatThreshold
        {
            get { return ConfigurationServiceLocator.Service.GetParameterValue<Int32>("ECS.Alignment.FindFlatThreshold", 50); }
            set { }
        }
        #endregion
        #region FindFlatBlurSize
        private int mFindFlatBlurSize
        {
            get { return ConfigurationServiceLocator.Service.GetParameterValue<Int32>("ECS.Alignment.FindFlatBlurSize", 5); }
            set { }
        }
        #endregion
        #region FindSESpotThreshHold
        /// <summary>
        /// Reads a key under ECS.Metrology rather than ECS.Alignment, so it shares its value with
        /// that section's spot search setting.
        /// </summary>
        private int mFindSESpotThreshHold
        {
            get
            {
                return ConfigurationServiceLocator.Service.GetParameterValue<Int32>("ECS.Metrology.MetrologyPoint.AlgoParams.ThreshHold", 240);
            }
            set { }
        }
        #endregion

        #region FindSESpotBlurSize
        private int mFindSESpotBlurSize
        {
            get { return ConfigurationServiceLocator.Service.GetParameterValue<Int32>("ECS.Metrology.MetrologyPoint.AlgoParams.BlurSize", 11); }
            set { }
        }
        #endregion

        #region AlignmentRangePixFast
        private int mAlignmentRangePixFast
        {
            get { return ConfigurationServiceLocator.Service.GetParameterValue<Int32>("ECS.Alignment.AxisAlignmentRangePixFast", 600); }
            set { }
        }
        #endregion

        #region mAlignmentRangeErrWindow
        private int AlignmentRangeErrWindow
        {
            get { return ConfigurationServiceLocator.Service.GetParameterValue<Int32>("ECS.Alignment.AlignmentRangeErrWindow", 100); }
            set { }
        }
        #endregion

        /// <summary>
        /// Can be read from outside the class but set only from inside it.
        /// </summary>
        public bool mFieldAlignmentOverRange { get; private set; }

        /// <summary>
        /// Comes from the selected unit's CCDInfo; when no CCD exists for that unit, it comes from
        /// a newly built default CCDInfo.
        /// </summary>
        public double mSEPosPixX
        {
            get { return mCCDInfo.LightSpotX; }
        }

        public double mSEPosPixY
        {
            get { return mCCDInfo.LightSpotY; }
        }
        public double mMaxAlignmentDifferenceValue
        {
            get;
            private set;
        }
        #endregion

        #region COWX
        private double cowX = 0;
        /// <summary>
        /// The getter returns the stored field. The setter publishes the new value through mCOWXDV
        /// and logs it.
        /// </summary>
        public double mCOWX
        {
            get { return cowX; }
            set
            {
                cowX = value;
                // mCOWXDV is created in CreateVariables, so this setter needs that call to have
                // run first.
                mCOWXDV.Value = value;
                DataServiceLocator.Service.TriggerEvent(mOperateCompleted, mCOWXDV);

                // Both COW setters send the pair (cowX, -cowY), so changing either axis also sends
                // the other axis's current value. Example: cowX = 1.5 and cowY = 2 give an offset
                // of (1.5, -2). Only JC200 and Carina take this branch.
                if (mComponentsInfo.MachineSeries == MachineSeries.JC200 || mComponentsInfo.MachineSeries == MachineSeries.Carina)
                {
                    // Host frame: FindWaferCenter reads it back through WaferCoordTransfer_HostToSystem (Y negated).
                    CoordTransfer.SetOffsetXY_WafertoChuck(this.mCurrentUnitCoord, cowX, -cowY);
                }
                Log.WriteIfEnabled(LogCategory.Alignment, base.Name, string.Format("CoordTransfer :Update WaferShiftX {0}", value));
            }
        }
        #endregion

        #region COWY
        private double cowY = 0;
        /// <summary>
        /// Mirrors mCOWX: it stores the value, publishes it through mCOWYDV, and on JC200 or Carina
        /// resends the pair with Y negated.
        /// </summary>
        public double mCOWY
        {
            get { return cowY; }
            set
            {
                cowY = value;
                mCOWYDV.Value = value;
                DataServiceLocator.Service.TriggerEvent(mOperateCompleted, mCOWYDV);

                if (mComponentsInfo.MachineSeries == MachineSeries.JC200 || mComponentsInfo.MachineSeries == MachineSeries.Carina)
                {
                    CoordTransfer.SetOffsetXY_WafertoChuck(this.mCurrentUnitCoord, cowX, -cowY);
                }

                Log.WriteIfEnabled(LogCategory.Alignment, base.Name, string.Format("CoordTransfer :Update WaferShiftY {0}", value));
            }
        }
        #endregion

        #region mRefCellX
        public double mRefCellX = 0;
        #endregion

        #region mRefCellY
        public double mRefCellY = 0;
        #endregion
        #region mRefCellRz

        public double mRefCellRz = 0; 
        #endregion

        #region mNotchRz
        /// <summary>
        /// Stored here only; no CoordTransfer update runs when it is set.
        /// </summary>
        public double mNotchRz { get; set; } = 0;
        #endregion

        #region mZeroRz
        /// <summary>
        /// Reading can cause a write. When the stage's stored orientation is exactly 0, the getter
        /// assigns the configured ECS.WS.RzNotchToZeroOffset through the setter below. That
        /// normalizes the value, stores it in the wafer stage, publishes it and may update
        /// CoordTransfer. The getter then returns the stored orientation plus mZeroRzOffset.
        /// </summary>
        public double mZeroRz
        {
            get
            {
                // No Use Calib , load from setting

                if ((double)this.mWaferStage.mZeroRzOrientation.Value == 0)
                {
                    mZeroRz = ConfigurationServiceLocator.Service.GetParameterValue<double>("ECS.WS.RzNotchToZeroOffset", -68.0656);

                }
                return (double)this.mWaferStage.mZeroRzOrientation.Value + mZeroRzOffset;
            }
            set
            {
                // The angle is normalized by MathLib.StdRzN360ToP360 before it is stored, so the
                // wafer stage, mZeroRzDV and CoordTransfer all receive the same value.
                TALTALOR.Common.Base.MathLib.StdRzN360ToP360(ref value);
                this.mWaferStage.mZeroRzOrientation.Value = value;
                // An exception while publishing is swallowed, so the orientation stored in the
                // line above stays set and the coordinate update below still runs.
                try
                {
                    this.mZeroRzDV.Value = value;
                    DataServiceLocator.Service.TriggerEvent(mOperateCompleted, mWaferStage.mZeroRzOrientation, mZeroRzDV);
                }
                catch { }

                // The check uses JC200 or Vega. This is the same pair that calls EstablishCoord in
                // the constructor, and it differs from the JC200/Carina check in the COW setters.
                if (TALTALOR.Common.Base.Global.ComponentsConfig.MachineSeries == MachineSeries.JC200 || TALTALOR.Common.Base.Global.ComponentsConfig.MachineSeries == MachineSeries.Vega)
                {
                    TALTALOR.Common.Logging.Log.WriteIfEnabled(LogCategory.Alignment, base.Name, string.Format("CoordTransfer :Update zero rz:{0}", value));

                    // The angle is converted to radians for the wafer-to-chuck Rz offset with the
                    // same sign as EstablishCoord, which receives mZeroRz without negation.
                    CoordTransfer.SetOffsetRz_WafertoChuck(this.mCurrentUnitCoord, MathLib.AngleOppositeToRadian(value));
                }
            }
        }
        /// <summary>
        /// The setter removes mZeroRzOffset before storing and the getter returns mZeroRz, which
        /// adds it back. Because the offset is 0, setting 10 stores 10, after normalization.
        /// </summary>
        public double mZeroRzAmendment
        {
            get
            {
                return this.mZeroRz;
            }
            set
            {
                this.mZeroRz = value - mZeroRzOffset;
            }
        }
        public double mZeroRzOffset
        {
            get
            {
                return 0;
            }
        }
        #endregion

        #region PR Result
        /// <summary>
        /// Starts at -1. AxisAlignmentAutoRun passes it by reference, so after a run it holds the X
        /// coordinate that run produced.
        /// </summary>
        private double vCoordinateX = -1;
        /// <summary>
        /// Gives 0 when the PR output is null or its text does not parse as a double, because
        /// TryParse sets its out value to 0 on failure. Example: "12.5" gives 12.5, and "abc" gives
        /// 0.
        /// </summary>
        private double mPRCompoentCoordinateX
        {
            get
            {
                double res = 0;

                if (this.mPRComponent.mCoordinateX.Value != null) double.TryParse(this.mPRComponent.mCoordinateX.Value.ToString(), out res);
                return res;
            }
        }

        private double vCoordinateY = -1;
        private double mPRCompoentCoordinateY
        {
            get
            {
                double res = 0;

                if (this.mPRComponent.mCoordinateY.Value != null) double.TryParse(this.mPRComponent.mCoordinateY.Value.ToString(), out res);
                return res;
            }
        }

        /// <summary>
        /// Uses the same null-or-unparseable-gives-0 rule, so a score of 0 cannot be told apart
        /// from a missing score.
        /// </summary>
        private double mPRCompoentAlignmentScore
        {
            get
            {
                double res = 0;

                if (this.mPRComponent.mInputOutputScore.Value != null) double.TryParse(this.mPRComponent.mInputOutputScore.Value.ToString(), out res);
                return res;
            }
        }

        /// <summary>
        /// Passed by reference along with vCoordinateX and vCoordinateY, and overwritten by each
        /// auto run.
        /// </summary>
        private int markNo = 0;
        /// <summary>
        /// Parses with int.TryParse, so a value such as "2.0" is not a valid integer and gives 0.
        /// </summary>
        private int mPRCompoentMarkNo
        {
            get
            {
                int res = 0;

                if (this.mPRComponent.mMarkNo.Value != null) int.TryParse(this.mPRComponent.mMarkNo.Value.ToString(), out res);
                return res;
            }
        }
        #endregion

        #region Diameter
        public double mDiameter = 0;
        #endregion
        #region Image
        #region Magnificaiton
        /// <summary>
        /// Gives 1 when the selected unit has no CCD, or when the unit in use is neither A nor B.
        /// Otherwise it gives that CCD's configured magnification.
        /// </summary>
        public double mMagnification
        {
            get
            {
                double magnification = 1;

                if (TALTALOR.Common.Base.Global.MetroUnitUseNow == MetroUnitType.MetroProbeUnitA)
                {
                    if (TALTALOR.Common.Base.Global.ComponentsConfig.MetroUnitA.CCD.Exist)
                    {
                        magnification = TALTALOR.Common.Base.Global.ComponentsConfig.MetroUnitA.CCD.Magnification;
                    }
                }
                else if (TALTALOR.Common.Base.Global.MetroUnitUseNow == MetroUnitType.MetroProbeUnitB)
                {
                    if (TALTALOR.Common.Base.Global.ComponentsConfig.MetroUnitB.CCD.Exist)
                    {
                        magnification = TALTALOR.Common.Base.Global.ComponentsConfig.MetroUnitB.CCD.Magnification;
                    }
                }

                return magnification;
            }
        }
        #endregion

        #region PixelSize
        /// <summary>
        /// Follows the same unit and CCD-existence rule as mMagnification, with 4.8 as the value
        /// when no configured CCD applies.
        /// </summary>
        public double mPixelSize
        {
            get
            {
                double pixelSize = 4.8;

                if (TALTALOR.Common.Base.Global.MetroUnitUseNow == MetroUnitType.MetroProbeUnitA)
                {
                    if (TALTALOR.Common.Base.Global.ComponentsConfig.MetroUnitA.CCD.Exist)
                    {
                        pixelSize = TALTALOR.Common.Base.Global.ComponentsConfig.MetroUnitA.CCD.PixelSize;
                    }
                }
                else if (TALTALOR.Common.Base.Global.MetroUnitUseNow == MetroUnitType.MetroProbeUnitB)
                {
                    if (TALTALOR.Common.Base.Global.ComponentsConfig.MetroUnitB.CCD.Exist)
                    {
                        pixelSize = TALTALOR.Common.Base.Global.ComponentsConfig.MetroUnitB.CCD.PixelSize;
                    }
                }

                return pixelSize;
            }
        }
        #endregion

        #region ImageHalfWidth
        /// <summary>
        /// Gives 1224 unless the selected unit's CCD exists, in which case the configured
        /// ImageHalfWidth is used.
        /// </summary>
        public double mImgHalfWidth
        {
            get
            {
                double widthHalf = 1224;

                if (TALTALOR.Common.Base.Global.MetroUnitUseNow == MetroUnitType.MetroProbeUnitA)
                {
                    if (TALTALOR.Common.Base.Global.ComponentsConfig.MetroUnitA.CCD.Exist)
                    {
                        widthHalf = TALTALOR.Common.Base.Global.ComponentsConfig.MetroUnitA.CCD.ImageHalfWidth;
                    }
                }
                else if (TALTALOR.Common.Base.Global.MetroUnitUseNow == MetroUnitType.MetroProbeUnitB)
                {
                    if (TALTALOR.Common.Base.Global.ComponentsConfig.MetroUnitB.CCD.Exist)
                    {
                        widthHalf = TALTALOR.Common.Base.Global.ComponentsConfig.MetroUnitB.CCD.ImageHalfWidth;
                    }
                }

                return widthHalf;
            }
        }
        #endregion
        #region ImageHalfHeight
        /// <summary>
        /// Gives 1024 unless the selected unit's CCD exists, in which case the configured
        /// ImageHalfHeight is used.
        /// </summary>
        public double mImgHalfHeight
        {
            get
            {
                double heightHalf = 1024;

                if (TALTALOR.Common.Base.Global.MetroUnitUseNow == MetroUnitType.MetroProbeUnitA)
                {
                    if (TALTALOR.Common.Base.Global.ComponentsConfig.MetroUnitA.CCD.Exist)
                    {
                        heightHalf = TALTALOR.Common.Base.Global.ComponentsConfig.MetroUnitA.CCD.ImageHalfHeight;
                    }
                }
                else if (TALTALOR.Common.Base.Global.MetroUnitUseNow == MetroUnitType.MetroProbeUnitB)
                {
                    if (TALTALOR.Common.Base.Global.ComponentsConfig.MetroUnitB.CCD.Exist)
                    {
                        heightHalf = TALTALOR.Common.Base.Global.ComponentsConfig.MetroUnitB.CCD.ImageHalfHeight;
                    }
                }

                return heightHalf;
            }
        }
        #endregion

        #region CCD相關定義(配置文件中進行配置)
        /// <summary>
        /// Returns the configured CCDInfo of the selected unit when that CCD exists. Otherwise it
        /// builds a new CCDInfo on every call, so the exposure times and light spot read through it
        /// come from that default object.
        /// </summary>
        public CCDInfo mCCDInfo
        {
            get
            {
                if (TALTALOR.Common.Base.Global.MetroUnitUseNow == MetroUnitType.MetroProbeUnitA)
                {
                    if (TALTALOR.Common.Base.Global.ComponentsConfig.MetroUnitA.CCD.Exist)
                    {
                        return TALTALOR.Common.Base.Global.ComponentsConfig.MetroUnitA.CCD;
                    }
                }
                else if (TALTALOR.Common.Base.Global.MetroUnitUseNow == MetroUnitType.MetroProbeUnitB)
                {
                    if (TALTALOR.Common.Base.Global.ComponentsConfig.MetroUnitB.CCD.Exist)
                    {
                        return TALTALOR.Common.Base.Global.ComponentsConfig.MetroUnitB.CCD;
                    }
                }
                return new CCDInfo();
            }
        }
        #endregion
        #endregion

        #region Expose time
        #region mFindSESpot
        /// <summary>
        /// This and the exposure time properties below read the current mCCDInfo, so they follow
        /// the unit selected at the time of the read.
        /// </summary>
        private double mFindSESpotExposureTime
        {
            get { return this.mCCDInfo.ExposureTimeFindSESpot; }
        }
        #endregion
        #region mFindFlat
        private double mFindFlatExposureTime
        {
            get { return this.mCCDInfo.ExposureTimeFindFlat; }
        }
        #endregion
        #region mAlignmentExposureTime
        private double mAlignmentExposureTime
        {
            get { return mCCDInfo.ExposureTimeAlignment; }
        }
        #endregion
        #region mFineAxisAlignment
        #endregion
        #region mNotchSearch
        /// <summary>
        /// Loaded again from ECS.Alignment.FieldAlignment on every configuration change, so a value
        /// assigned at run time lasts only until the next change.
        /// </summary>
        public bool mIsFieldAlignmentUse = true;
        private double mFindNotchExposureTime
        {
            get { return this.mCCDInfo.ExposureTimeFindNotch; }
        }
        #endregion
        #region mFindCenterOfWafer
        private double mFindCOWExposureTime
        {
            get { return this.mCCDInfo.ExposureTimeFindCOW; }
        }
        #endregion
        #endregion

        #region Save Pre-Alignment Image
        /// <summary>
        /// Each unit uses its own configuration key. It gives false when the unit in use is neither
        /// A nor B.
        /// </summary>
        public bool mSavePreAlignmentImg
        {
            get
            {
                if (TALTALOR.Common.Base.Global.MetroUnitUseNow == MetroUnitType.MetroProbeUnitA)
                {
                    return ConfigurationServiceLocator.Service.GetParameterValue<bool>("ECS.CCD.Orientation.SavePreAlignmentImg", false);
                }
                else if (TALTALOR.Common.Base.Global.MetroUnitUseNow == MetroUnitType.MetroProbeUnitB)
                {
                    return ConfigurationServiceLocator.Service.GetParameterValue<bool>("ECS.CCD2.Orientation.SavePreAlignmentImg", false);
                }

                return false;
            }
        }
        #endregion
        #endregion

        #region System Parameters
        // system 
        public DataVariable mSystemX { get; protected set; }
        public DataVariable mSystemY { get; protected set; }
        public DataVariable mSystemRz { get; protected set; }
        public DataVariable mCOWXDV { get; protected set; }
        public DataVariable mCOWYDV { get; protected set; }
        public DataVariable mZeroRzDV { get; protected set; }
        public DataVariable mPointWaferPolarR { get; protected set; }
        public DataVariable mPointWaferPolarRz { get; protected set; }
        public DataVariable mCCDCenterX { get; protected set; }
        public DataVariable mCCDCenterY { get; protected set; }
        public DataVariable mSECenterX { get; protected set; }
        public DataVariable mSECenterY { get; protected set; }
        #endregion

        #region Crate Variables
        /// <summary>
        /// Each variable is created under this component's name with a double 0 value, so readers
        /// see a numeric value before any setter runs. All are registered in one call, and
        /// base.CreateVariables runs after that.
        /// </summary>
        protected override void CreateVariables()
        {
            #region Create system parameters
            mSystemX = new DataVariable(this.Name, "SystemX", DataType.Double, "System coordinate X.");
            mSystemX.Value = 0d;
            mSystemY = new DataVariable(this.Name, "SystemY", DataType.Double, "System coordinate Y.");
            mSystemY.Value = 0d;
            mSystemRz = new DataVariable(this.Name, "SystemRz", DataType.Double, "System coordinate Rz.");
            mSystemRz.Value = 0d;
            mCOWXDV = new DataVariable(this.Name, "COWX", DataType.Double, "Center of wafer coordinate X.");
            mCOWXDV.Value = 0d;
            mCOWYDV = new DataVariable(this.Name, "COWY", DataType.Double, "Center of wafer coordinate Y.");
            mCOWYDV.Value = 0d;
            mZeroRzDV = new DataVariable(this.Name, "ZeroRz", DataType.Double, "Wafer to Chuck Zero Rz.");
            mZeroRzDV.Value = 0d;
            mPointWaferPolarR = new DataVariable(this.Name, "PointWaferPolarR", DataType.Double, "Point WaferPolarR.");
            mPointWaferPolarR.Value = 0d;
            mPointWaferPolarRz = new DataVariable(this.Name, "PointWaferPolarRz", DataType.Double, "Point WaferPolarRz.");
            mPointWaferPolarRz.Value = 0d;
            mCCDCenterX = new DataVariable(this.Name, "CCDCenterX", DataType.Double, "CCD CenterX.");
            mCCDCenterX.Value = 0d;
            mCCDCenterY = new DataVariable(this.Name, "CCDCenterY", DataType.Double, "CCD CenterY.");
            mCCDCenterY.Value = 0d;
            mSECenterX = new DataVariable(this.Name, "SECenterX", DataType.Double, "SE CenterX.");
            mSECenterX.Value = 0d;
            mSECenterY = new DataVariable(this.Name, "SECenterY", DataType.Double, "SE CenterY.");
            mSECenterY.Value = 0d;
            #endregion

            #region Regisger system parameters
            // The COW and zero Rz setters raise events with mCOWXDV, mCOWYDV and mZeroRzDV, so
            // those variables must be registered here before the events are raised.
            DataServiceLocator.Service.RegisterVariables(mSystemX, mSystemY, mSystemRz, mZeroRzDV, mCOWXDV, mCOWYDV, mPointWaferPolarR, mPointWaferPolarRz, mCCDCenterX, mCCDCenterY, mSECenterX, mSECenterY);
            #endregion

            base.CreateVariables();
        }
        #endregion

        #region construction
        #region Recipe相關
        public bool mIsInRecipe = false;
        public string mRecipeName = "";
        public string templateFile = "";
        public string mWaferMapTraining = "WaferMapTraining";
        public string mVerifyTestPad = "VerifyTestPad";
        public int mRecipeAlignmentRange = 1000;
        #endregion
        #endregion

        #region Axis Parameter

        /// <summary>
        /// Cleared in the finally block of AxisAlignmentAutoRun, whether the run returns or throws.
        /// </summary>
        public bool CancelAxisAlignmentTrainingFlag = false;

        #region Field Alignment
        public bool mFieldAlignmentSuccess = true;

        public bool mUseMappingResult = false;
        public bool mHorMappingDataValid = false;

        public double mDestZ = 0;

        /// <summary>
        /// Public lists with no upper size limit; nothing in this class adds to them or clears
        /// them.
        /// </summary>
        public List<double> mPointPixDifferenceXList = new List<double>();
        public List<double> mPointPixDifferenceYList = new List<double>();
        public List<double> mPointCordDifferenceXList = new List<double>();
        public List<double> mPointCordDifferenceYList = new List<double>();
        public List<double> mPointScoreList = new List<double>();
        public List<bool> mFieldAlignmentSuccessList = new List<bool>();
        #endregion

        #region Search Step
        public double mSearchStep = 0.2;
        #endregion

        #endregion

        #region Search View Spot Parameter

        /// <summary>
        /// The view-spot R, Rz and Z are loaded in GetParameters. When their keys are missing, the
        /// defaults -135, -90 and -0.496 apply.
        /// </summary>
        private double mPositionRViewSpot = 0;
        private double mPositionRzViewSpot = 0;
        private double mPositionZViewSpot = 0;

        #endregion

        #region FindCenterOfWafer
        private bool mFindCOWEnable = true;

        private double mFindCOWDefaultX = 0;
        private double mFindCOWDefaultY = 0;
        #endregion

        #region FindNotch Parameter
        private int mFindNotchType = 1;
        private bool mFindNotchEnable = false;
        private double mFindNotchWaferCordX = 0;
        private double mFindNotchWaferCordY = 0;
        private double mFindNotchWaferCordZ = 0;
        private double mFindNotchWaferCordRz = 0;
        #endregion


        #region Find Center of Wafer Parameter
        private double mFindCenterOfWaferCordX = 0;
        private double mFindCenterOfWaferCordR = 0;
        private double mFindCenterOfWaferCordZ = 0;
        private double mFindCenterOfWaferCordRzFirst = 0;
        private double mFindCenterOfWaferCordRzSecond = 0;
        private double mFindCenterOfWaferCordRzThird = 0;


        private double mFindCOWCordXOverRangeLimit = 0;
        private double mFindCOWCordYOverRangeLimit = 0;
        private bool mFindCOWZeroRzModificationEnable = true;
        #endregion

        #region mUseHorMapping
        public bool mUseHorMapping = false;
        #endregion

        #region mRotateImageEnable
        private bool mRotateImageEnable = false;
        #endregion

        #region 圖像存檔
        public ImgSaveHandle mSaveImgFunc = new ImgSaveHandle();
        #endregion

        #region construction

        /// <summary>
        /// The order matters. mWaferStage must be assigned before mZeroRz is read for
        /// EstablishCoord. GetParameters must run before mUseHorMapping is tested. The handler
        /// subscription means later configuration changes repeat that read.
        /// </summary>
        public Alignment(string name, AutoFocus autoFocus, CCDProxy ccd, PatternRecognitionComponent PRComponent, CCDIlluminationProxy Illumination) : base(name)
        {
            mAutoFocus = autoFocus;
            mWaferStage = autoFocus.mWaferStage;
            mCCD = ccd;
            mPRComponent = PRComponent;
            mIllumination = Illumination;
            mPublisher = new Publisher(name);

            // Fills mIsFieldAlignmentUse, the view-spot values and mUseHorMapping from
            // configuration.
            GetParameters();

            ConfigurationServiceLocator.Service.ConfigurationChanged += Service_ConfigurationChanged;

            RegisterNotificationServiceServices();

            if (mComponentsInfo.MachineSeries == MachineSeries.JC200 || mComponentsInfo.MachineSeries == MachineSeries.Vega)
            {
                // Reading mZeroRz here can, when the stage's orientation is 0, store the
                // configured offset and run the setter's publishing and CoordTransfer steps before
                // the frame is set up.
                TALTALOR.Common.CoordinateTransfer.CoordTransfer.EstablishCoord(mCurrentUnitCoord, mCCDInfo, mZeroRz);
            }
            
            #region Load Hor Mapping Data

            if (mUseHorMapping)
            {
                LoadHorMappingInfo();
            }

            #endregion
        }

        private bool isWaferMapTraining = false;
        private bool isAbortMapTraining = false;        
        private bool isMetrocalWaferStageTraining = false;
        private bool isAbortMetrocalWaferStageTraining = false;


        void Service_ConfigurationChanged(object sender, ConfigurationChangedEventArgs e)
        {
            // The values in GetParameters are refreshed; with UseHorMapping on, the mapping file is
            // loaded again, as the constructor does.
            GetParameters();
            if (mUseHorMapping)
            {
                LoadHorMappingInfo();
            }
        }

        /// <summary>
        /// Each value is read with a default, so a missing key never leaves a field unset. A later
        /// call replaces values that were assigned at run time.
        /// </summary>
        private void GetParameters()
        {
            mIsFieldAlignmentUse = ConfigurationServiceLocator.Service.GetParameterValue<bool>("ECS.Alignment.FieldAlignment", true);
            mPositionRViewSpot = ConfigurationServiceLocator.Service.GetParameterValue<double>("ECS.Metrology.MetrologyPoint.SE_Sys_ViewSpot.R", -135);
            mPositionRzViewSpot = ConfigurationServiceLocator.Service.GetParameterValue<double>("ECS.Metrology.MetrologyPoint.SE_Sys_ViewSpot.Rz", -90);
            mPositionZViewSpot = ConfigurationServiceLocator.Service.GetParameterValue<double>("ECS.Metrology.MetrologyPoint.SE_Sys_ViewSpot.Z", -0.496);

            mUseHorMapping = ConfigurationServiceLocator.Service.GetParameterValue<bool>("ECS.WS.StageMapping.UseHorMapping", false);
        }

        #endregion

        #region On Shutdown
        /// <summary>
        /// The base shutdown runs first. The module state is then set to Shutdown, and Succeeded is
        /// returned regardless of what base.PerformShutdown returned.
        /// </summary>
        protected override ICommandResult PerformShutdown()
        {
            Log.WriteIfEnabled(LogCategory.Shutdown, base.Name, "PerformShutdown --->>>");
            base.PerformShutdown();

            base.SetModuleState(CustomModuleState.Shutdown);

            Log.WriteIfEnabled(LogCategory.Shutdown, base.Name, "PerformShutdown ---<<<");
            return CommandResults.Succeeded;
        }


        #endregion

        #region AxisAlignmentAutoRun
        public ICommandResult AxisAlignmentAutoRun(TemplateMark markInfo, double cellSize, double diameter)
        {
            Log.WriteIfEnabled(LogCategory.Shutdown, base.Name, "AxisAlignmentAutoRun --->>>");
            // The PR result fields are passed by reference, so the alignment run overwrites
            // vCoordinateX, vCoordinateY and markNo. The final argument is true for the auto-run
            // path. As the AxisAlign request does, the cancel flag is cleared when the run ends.
            try
            {
                // The mark's own RefPosX and RefPosY are used as the reference position. cellSize
                // and diameter are passed through unchanged.
                return AxisAlignmentWithRotation(markInfo, ref vCoordinateX, ref vCoordinateY, ref markNo, markInfo.RefPosX, markInfo.RefPosY, cellSize, diameter, true);
            }
            finally
            {
                // Runs whether the alignment returns normally or throws, so the next run starts
                // with the cancel flag cleared.
                CancelAxisAlignmentTrainingFlag = false;
            }
        }
        #endregion
        

        /// <summary>
        /// The module state is set to Initialize before the base initialization runs, and the
        /// base's result is returned unchanged.
        /// </summary>
        protected override ICommandResult PerformInitialize()
        {
            base.SetModuleState(CustomModuleState.Initialize);
            return base.PerformInitialize();
        }
    }
    #endregion
}
