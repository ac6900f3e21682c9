using System.Drawing;
using Cimetrix.CimControlFramework.Configuration;
using Cimetrix.Library;
using TALTALOR.Common.Equipment;

namespace TALTALOR.Common.Base
{
    /// <summary>The tool's build: series and metrology units (loaded from ComponentsConfig.json).</summary>
    public class ComponentsInfo
    {
        public MachineSeries MachineSeries { get; set; }
        public MetroUnitInfo MetroUnitA { get; set; }
        public MetroUnitInfo MetroUnitB { get; set; }
    }

    /// <summary>One metrology unit and its camera.</summary>
    public class MetroUnitInfo
    {
        public bool Exist { get; set; }
        public CCDInfo CCD { get; set; }
    }

    /// <summary>A unit's camera.</summary>
    public class CCDInfo
    {
        public bool Exist { get; set; }
        /// <summary>Objective magnification.</summary>
        public double Magnification { get; set; }
        /// <summary>Sensor pixel size, um.</summary>
        public double PixelSize { get; set; }
        /// <summary>Image width x height in pixels (JSON "640, 480").</summary>
        public Size Pixelcount { get; set; }
        public double ImageHalfWidth { get { return Pixelcount.Width / 2.0; } }
        public double ImageHalfHeight { get { return Pixelcount.Height / 2.0; } }
        private double mLightSpotX, mLightSpotY;
        /// <summary>Prefix of the unit's camera settings ("ECS.CCD", "ECS.CCD2"), set by Global when the build is loaded.</summary>
        internal string SettingPrefix;

        /// <summary>
        /// The SE light-spot pixel: the unit's setting (PREFIX.LightSpotX/Y, written by FindSECenter) once it
        /// holds a value, else the configured one.
        /// </summary>
        public double LightSpotX
        {
            get { return LightSpotSetting(".LightSpotX", mLightSpotX); }
            set { mLightSpotX = value; }
        }
        public double LightSpotY
        {
            get { return LightSpotSetting(".LightSpotY", mLightSpotY); }
            set { mLightSpotY = value; }
        }
        /// <summary>Stage position (mm) at which the image centre sits over the rotation centre.</summary>
        public double CCDCenterX { get; set; }
        public double CCDCenterY { get; set; }
        /// <summary>Camera rotation, degrees.</summary>
        public double CCDRotation { get; set; }
        public double ExposureTimeFindSESpot { get; set; }
        public double ExposureTimeFindFlat { get; set; }
        public double ExposureTimeAlignment { get; set; }
        public double ExposureTimeFindNotch { get; set; }
        public double ExposureTimeFindCOW { get; set; }

        private double LightSpotSetting(string name, double configured)
        {
            if (SettingPrefix == null)
                return configured;
            return ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>(SettingPrefix + name, configured);
        }
    }
}
