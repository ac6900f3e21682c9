using System;
using System.IO;
using TALTALOR.Common.Equipment;
using TALTALOR.Common.Logging;

namespace TALTALOR.Common.Base
{
    /// <summary>Process-wide settings: the tool's build and the metrology unit in use.</summary>
    public static class Global
    {
        #region members
        public const string ComponentsConfigFileName = "ComponentsConfig.json";
        private static readonly object mLock = new object();
        private static ComponentsInfo mComponentsConfig;
        private static volatile MetroUnitType mMetroUnitUseNow = MetroUnitType.MetroProbeUnitA;
        #endregion

        #region ComponentsConfig
        /// <summary>
        /// The tool's build. Unless set, it is loaded on first read from ComponentsConfig.json
        /// beside the assembly.
        /// </summary>
        public static ComponentsInfo ComponentsConfig
        {
            get
            {
                lock (mLock)
                {
                    if (mComponentsConfig == null)
                        mComponentsConfig = LoadComponentsConfig(Path.Combine(AppContext.BaseDirectory, ComponentsConfigFileName));
                    return mComponentsConfig;
                }
            }
            set
            {
                lock (mLock)
                {
                    mComponentsConfig = value;
                }
            }
        }

        /// <summary>Reads a components file; throws when it is missing or holds no configuration.</summary>
        public static ComponentsInfo LoadComponentsConfig(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("Components configuration not found: " + path, path);
            ComponentsInfo info = JsonHelper.DeserializeJsonToObject<ComponentsInfo>(File.ReadAllText(path));
            if (info == null)
                throw new InvalidDataException("Components configuration is empty: " + path);
            // Each unit's camera reads its light spot from that unit's settings (CCDInfo.LightSpotX/Y).
            if (info.MetroUnitA != null && info.MetroUnitA.CCD != null)
                info.MetroUnitA.CCD.SettingPrefix = "ECS.CCD";
            if (info.MetroUnitB != null && info.MetroUnitB.CCD != null)
                info.MetroUnitB.CCD.SettingPrefix = "ECS.CCD2";
            Log.WriteIfEnabled(LogCategory.INFO, "Global", "Components configuration loaded from {0}: {1}", path, info.MachineSeries);
            return info;
        }
        #endregion

        #region MetroUnitUseNow
        /// <summary>The metrology unit in use (MetroProbeUnitA at start).</summary>
        public static MetroUnitType MetroUnitUseNow
        {
            get { return mMetroUnitUseNow; }
        }

        /// <summary>Switches the metrology unit in use.</summary>
        public static MetroUnitType MetroUnitUseNowValueSet
        {
            set
            {
                mMetroUnitUseNow = value;
                Log.WriteIfEnabled(LogCategory.INFO, "Global", "Metrology unit in use: {0}", value);
            }
        }
        #endregion
    }
}
