using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cimetrix.CimControlFramework.Configuration;
using Cimetrix.CimControlFramework.Notifications;
using Cimetrix.Library;
using Cimetrix.Value;
using PatternRecognitionLibrary;
using TALTALOR.Common.Base;
using TALTALOR.Common.CoordinateTransfer;
using TALTALOR.Common.Equipment;
using TALTALOR.Logical.AL;
using TALTALOR.Logical.WS;
using TALTALOR.Metrology.AF;
using TALTALOR.PeripheralProxy.CCDIlluminationProxy;
using TALTALOR.PeripheralProxy.CCDProxy;
using TALTALOR.PeripheralProxy.FSProxy;
using TALTALOR.RecipeManager.RecipeRepository;
using Xunit;

// The host services, Global and the configuration are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Alignment.Tests
{
    /// <summary>
    /// Builds the component the way the example host does: stand-in devices, the pattern-recognition
    /// replacement, Alignment, Initialize; requests go through the notification service.
    /// </summary>
    public sealed class Host : IDisposable
    {
        public const int W = 640, H = 480, MarkSize = 48;
        private static readonly List<string> mSetKeys = new List<string>();

        public BaseWaferStage Stage;
        public FSProxy FocusSensor;
        public AutoFocus AutoFocus;
        public CCDProxy Ccd;
        public CCDIlluminationProxy Illumination;
        public PatternRecognitionComponent Pr;
        public TALTALOR.Logical.AL.Alignment Al;

        /// <summary>A host on the shipped ComponentsConfig.json with the given series, serving the given frames.</summary>
        public Host(MachineSeries series = MachineSeries.ThreeD, params byte[][] frames)
        {
            Environment.CurrentDirectory = AppContext.BaseDirectory;
            Global.ComponentsConfig = Global.LoadComponentsConfig(Path.Combine(AppContext.BaseDirectory, Global.ComponentsConfigFileName));
            Global.ComponentsConfig.MachineSeries = series;
            Global.MetroUnitUseNowValueSet = MetroUnitType.MetroProbeUnitA;
            Stage = new BaseWaferStage();
            FocusSensor = new FSProxy();
            AutoFocus = new AutoFocus(Stage, FocusSensor);
            Ccd = new CCDProxy();
            foreach (byte[] frame in frames)
                Ccd.AddFrame(frame, W, H);
            Illumination = new CCDIlluminationProxy();
            Pr = new PatternRecognitionComponent();
            Al = new TALTALOR.Logical.AL.Alignment("Alignment", AutoFocus, Ccd, Pr, Illumination);
            Al.Initialize();
        }

        /// <summary>Sets a configuration value; Dispose sets it back to empty text, which reads as the default.</summary>
        public static void Set(string key, string value)
        {
            mSetKeys.Add(key);
            ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.SetParameterValues(new[] { key }, new[] { value });
        }

        public static T Get<T>(string key, T defaultValue)
        {
            return ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue(key, defaultValue);
        }

        /// <summary>Posts a request (name, then key/value pairs) and returns the response the handler posted.</summary>
        public Response Post(string name, params object[] keyValues)
        {
            Request request = new Request("Alignment", name);
            for (int i = 0; i < keyValues.Length; i += 2)
                request.Parameters[(string)keyValues[i]] = new CxValue(keyValues[i + 1]);
            return ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostRequest(request);
        }

        public void Dispose()
        {
            if (mSetKeys.Count > 0)
                ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.SetParameterValues(mSetKeys.ToArray(), mSetKeys.Select(k => "").ToArray());
            mSetKeys.Clear();
            Global.MetroUnitUseNowValueSet = MetroUnitType.MetroProbeUnitA;
            CoordTransfer.SetOffsetXY_WafertoChuck(CoordTransfer.MeasureUnit.MeasureUnitA, 0, 0);   // the frames are process-wide
        }

        #region Images
        /// <summary>The cross mark template (the shipped WSCenterMark.png drawn in code): MarkSize x MarkSize, white cross on black.</summary>
        public static byte[] Cross()
        {
            byte[] t = new byte[MarkSize * MarkSize];
            for (int y = 0; y < MarkSize; y++)
                for (int x = 0; x < MarkSize; x++)
                    if ((x >= 21 && x < 27 && y >= 6 && y < 42) || (y >= 21 && y < 27 && x >= 6 && x < 42))
                        t[y * MarkSize + x] = 255;
            return t;
        }

        /// <summary>A W x H camera frame of grey 40 with a copy of the cross centred on each given pixel.</summary>
        public static byte[] Frame(params (int x, int y)[] centres)
        {
            byte[] img = Enumerable.Repeat((byte)40, W * H).ToArray();
            byte[] t = Cross();
            foreach ((int cx, int cy) in centres)
                for (int y = 0; y < MarkSize; y++)
                    for (int x = 0; x < MarkSize; x++)
                        if (t[y * MarkSize + x] != 0)
                            img[(cy - MarkSize / 2 + y) * W + cx - MarkSize / 2 + x] = t[y * MarkSize + x];
            return img;
        }

        /// <summary>The cross as a recipe mark at a reference position, as JSON the requests take.</summary>
        public static TemplateMark Mark(double refX = 0, double refY = 0)
        {
            TemplateMark mark = new TemplateMark { RefPosX = refX, RefPosY = refY, MarkWidth = MarkSize, MarkHeight = MarkSize, TemplateData = Cross(), PRSearchStep = 1, PRSearchStepSize = 0.2 };
            mark.AlgoParameter.AlignRangeX = 0;
            return mark;
        }

        public static string Json(object value)
        {
            return JsonHelper.SerializeObject(value);
        }
        #endregion
    }
}
