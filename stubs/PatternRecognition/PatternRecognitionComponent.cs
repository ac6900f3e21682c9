// Stand-in for the outside pattern-recognition library (PatternRecognitionLibrary: the
// PatternRecognitionComponent and its OutputFeature points), which no package registry serves.
// It is a small working replacement that does real image work on the bytes it is given
// (8-bit grey images, row by row, width x height) and holds only the members the Alignment
// component calls.
//
// What it does:
// - CreateTemplateFeatureAndUpload: template features are the strong-gradient (Sobel) points of the
//   template, and of its half-size copy for the pyramid list.
// - GeoMatchUsingFeature: zero-mean normalized cross-correlation (NCC) of the template over the
//   search square, coarse-to-fine (see Matching.cs); matches are separated peaks at or above the
//   score limit.
// - FindCenterRowEdgePoint: the wafer edge its callers look at runs along the image rows (image y is
//   radial), so it scans the image's centre column for the dark/bright transition and answers
//   (centre column, edge row).
// - FindFlatPeakCoordX, FindNotchValleyPoint, FindSECenter, CalibrationRotationAngleY: plain
//   grey-level measurements, described at each method.
//
// What it leaves out:
// - Rotation is not searched: the rotation argument of the match is ignored, so a mark is found
//   only at the angle it was taught at.
// - The matcher does not use the feature lists; greediness, feature number, low/high thresholds,
//   weight factor, algorithm type, pyramid level, blur size, pinhole (ignore-region) and pHash
//   arguments are accepted and not used. In CreateTemplateFeatureAndUpload only highThreshold is
//   used (as the gradient threshold); the rotation, feature number, mode, pyramid level, blur size
//   and pinhole arguments are accepted and not used.
// - The results are plain integer pixel positions (no sub-pixel interpolation).
// - Nothing is uploaded anywhere: "upload" only fills featureList and featureListPyr.
using System;
using System.Collections.Generic;
using Cimetrix.CimControlFramework.Common.Commands;
using Cimetrix.CimControlFramework.Data;
using TALTALOR.Common.Base;
using TALTALOR.Common.Equipment;
using TALTALOR.Common.Logging;

namespace PatternRecognitionLibrary
{
    /// <summary>
    /// A feature point of a template: pixel position, Sobel gradient magnitude and gradient
    /// direction (degrees, atan2(gy, gx); x to the right, y downwards).
    /// </summary>
    public class OutputFeature
    {
        public int X { get; set; }
        public int Y { get; set; }
        public double Magnitude { get; set; }
        public double Direction { get; set; }

        public OutputFeature()
        {
        }

        public OutputFeature(int x, int y, double magnitude, double direction)
        {
            X = x;
            Y = y;
            Magnitude = magnitude;
            Direction = direction;
        }
    }

    /// <summary>
    /// Pattern recognition on 8-bit grey images. Every call runs to completion before it returns,
    /// so the returned command is already complete; results are left in the DataVariables below.
    /// </summary>
    public partial class PatternRecognitionComponent
    {
        #region Constants
        private const string OwnerName = "PatternRecognition";
        // Share of the largest gradient magnitude used as the feature threshold when no high
        // threshold is given.
        private const double FeatureMagnitudeFraction = 0.3;
        // Smallest step (grey levels, after smoothing) that counts as an edge on the centre column.
        private const double MinRowEdgeStep = 10.0;
        // The notch search has no threshold argument: the wafer is the pixels at or above this.
        private const int NotchWaferThreshold = 128;
        #endregion

        #region Fields
        private readonly object mSync = new object();

        /// <summary>Features of the last template (full size).</summary>
        public List<OutputFeature> featureList = new List<OutputFeature>();
        /// <summary>Features of the half-size copy of the last template.</summary>
        public List<OutputFeature> featureListPyr = new List<OutputFeature>();
        /// <summary>CCD rotation (degrees) from the last CalibrationRotationAngleY.</summary>
        public double constAngle = 0;

        public DataVariable mCoordinateX;
        public DataVariable mCoordinateY;
        public DataVariable mInputOutputScore;
        public DataVariable mMarkNo;
        public DataVariable mTrueMarkNo;
        public DataVariable mSECenterX;
        public DataVariable mSECenterY;
        #endregion

        #region Constructor
        public PatternRecognitionComponent()
        {
            mCoordinateX = new DataVariable(OwnerName, "CoordinateX", DataType.Double, "Result X, image pixels") { Value = 0.0 };
            mCoordinateY = new DataVariable(OwnerName, "CoordinateY", DataType.Double, "Result Y, image pixels") { Value = 0.0 };
            mInputOutputScore = new DataVariable(OwnerName, "InputOutputScore", DataType.Double, "Best match score (NCC)") { Value = 0.0 };
            mMarkNo = new DataVariable(OwnerName, "MarkNo", DataType.Int, "Number of matches found") { Value = 0 };
            mTrueMarkNo = new DataVariable(OwnerName, "TrueMarkNo", DataType.Int, "Number of matches found") { Value = 0 };
            mSECenterX = new DataVariable(OwnerName, "SECenterX", DataType.Double, "SE light spot centre X, image pixels") { Value = 0.0 };
            mSECenterY = new DataVariable(OwnerName, "SECenterY", DataType.Double, "SE light spot centre Y, image pixels") { Value = 0.0 };
        }
        #endregion

        #region Template
        /// <summary>
        /// Builds the template features: the points whose Sobel magnitude reaches the threshold
        /// (highThreshold when above 0, else FeatureMagnitudeFraction of the largest magnitude; never
        /// above the largest magnitude, so a template with an edge always has features), on the
        /// template (featureList) and on its half-size copy (featureListPyr). Fails for a missing or
        /// mis-sized template and for a flat one (no edge, nothing to match).
        /// </summary>
        public IWaitableCommand CreateTemplateFeatureAndUpload(byte[] patternImg, int imgWidth, int imgHeight, double highThreshold, double lowThreshold,
            double rotation, int num_Feature, int mode, int pyramid_level, int blurSize,
            double template_pinhole_d, double template_pinhole_x, double template_pinhole_y)
        {
            lock (mSync)
            {
                featureList = new List<OutputFeature>();
                featureListPyr = new List<OutputFeature>();

                ICommandResult check = CheckImage(patternImg, imgWidth, imgHeight, "Template");
                if (check.Failed)
                    return Done(check);

                float[] plane = ToPlane(patternImg, imgWidth * imgHeight);
                List<OutputFeature> features = GradientFeatures(plane, imgWidth, imgHeight, highThreshold);
                if (features.Count == 0)
                    return Done(CommandResults.Failed("Template has no edge, no feature created."));

                List<OutputFeature> pyr = new List<OutputFeature>();
                if (imgWidth >= 2 && imgHeight >= 2)
                {
                    int hw, hh;
                    float[] half = Downsample(plane, imgWidth, imgHeight, 2, out hw, out hh);
                    pyr = GradientFeatures(half, hw, hh, highThreshold);
                }
                if (pyr.Count == 0)
                {
                    // The half-size copy lost the edge (tiny or very fine template): the full-size
                    // points at half scale stand in for it.
                    foreach (OutputFeature f in features)
                        pyr.Add(new OutputFeature(f.X / 2, f.Y / 2, f.Magnitude, f.Direction));
                }

                featureList = features;
                featureListPyr = pyr;
                Log.WriteIfEnabled(LogCategory.Debug, OwnerName, "CreateTemplateFeatureAndUpload: {0}x{1}, features {2}, pyramid features {3}.",
                    imgWidth, imgHeight, featureList.Count, featureListPyr.Count);
                return Done(CommandResults.Succeeded);
            }
        }
        #endregion

        #region Matching
        /// <summary>
        /// Finds the template in the search square (top-left cuttingX, cuttingY, side alignRangeX,
        /// clipped to the image; the whole image when alignRangeX is 0 or less) by zero-mean NCC.
        /// mCoordinateX/Y = centre of the best match (top-left + template size / 2, full-image
        /// pixels), mInputOutputScore = its score, mMarkNo = mTrueMarkNo = number of matches (peaks
        /// with score >= scoreLimit, peaks closer than the template size counted once). Finding
        /// nothing is not a failure: mMarkNo is 0 and the score and centre are those of the best
        /// candidate (0 when there is none). A missing or mis-sized image or template fails, and so
        /// does a flat template.
        /// </summary>
        public IWaitableCommand GeoMatchUsingFeature(byte[] img, int imgWidth, int imgHeight,
            byte[] template, int templateWidth, int templateHeight,
            OutputFeature[] features, int featureCount, OutputFeature[] featuresPyr, int featurePyrCount,
            double greediness, int cuttingX, int cuttingY, int alignRangeX, double rotation,
            int featureNo, double lowThreshold, double highThreshold, double scoreLimit,
            double weightFactor, int algoType, int pyramidLevel, int blurSize,
            double template_pinhole_d, double template_pinhole_x, double template_pinhole_y,
            bool pHash, double iTemplatePinHoleX, double iTemplatePinHoleY)
        {
            lock (mSync)
            {
                SetMatchResult(0, 0, 0, 0);

                ICommandResult check = CheckImage(img, imgWidth, imgHeight, "Image");
                if (check.Succeeded)
                    check = CheckImage(template, templateWidth, templateHeight, "Template");
                if (check.Failed)
                    return Done(check);

                MatchResult result;
                try
                {
                    result = Match(img, imgWidth, imgHeight, template, templateWidth, templateHeight,
                        cuttingX, cuttingY, alignRangeX, scoreLimit);
                }
                catch (ArgumentException ex)
                {
                    return Done(CommandResults.Failed(ex.Message));
                }

                SetMatchResult(result.CenterX, result.CenterY, result.BestScore, result.Count);
                Log.WriteIfEnabled(LogCategory.Debug, OwnerName, "GeoMatchUsingFeature: marks {0}, score {1:F4}, centre ({2}, {3}).",
                    result.Count, result.BestScore, result.CenterX, result.CenterY);
                return Done(CommandResults.Succeeded);
            }
        }

        private void SetMatchResult(double x, double y, double score, int count)
        {
            mCoordinateX.Value = x;
            mCoordinateY.Value = y;
            mInputOutputScore.Value = score;
            mMarkNo.Value = count;
            mTrueMarkNo.Value = count;
        }
        #endregion

        #region Edge measurements
        /// <summary>
        /// The grey-level edge crossed by the centre column (w / 2), where the wafer edge under the camera
        /// runs along the rows: the column is averaged with its two neighbours and smoothed with [1 2 1];
        /// the edge lies between the two neighbouring rows with the largest absolute difference and is
        /// reported as the second of them (the first row past the edge). mCoordinateX = w / 2,
        /// mCoordinateY = that row. Fails when the largest difference is under MinRowEdgeStep grey levels.
        /// </summary>
        public IWaitableCommand FindCenterRowEdgePoint(byte[] img, int imgWidth, int imgHeight)
        {
            lock (mSync)
            {
                mCoordinateX.Value = 0.0;
                mCoordinateY.Value = 0.0;
                ICommandResult check = CheckImage(img, imgWidth, imgHeight, "Image");
                if (check.Failed)
                    return Done(check);
                if (imgHeight < 2)
                    return Done(CommandResults.Failed("Image too low for an edge."));

                int column = imgWidth / 2;
                int c0 = Math.Max(0, column - 1);
                int c1 = Math.Min(imgWidth - 1, column + 1);
                double[] mean = new double[imgHeight];
                for (int y = 0; y < imgHeight; y++)
                {
                    double sum = 0;
                    for (int c = c0; c <= c1; c++)
                        sum += img[y * imgWidth + c];
                    mean[y] = sum / (c1 - c0 + 1);
                }
                double[] smooth = new double[imgHeight];
                for (int y = 0; y < imgHeight; y++)
                {
                    double up = mean[Math.Max(0, y - 1)];
                    double down = mean[Math.Min(imgHeight - 1, y + 1)];
                    smooth[y] = (up + 2 * mean[y] + down) / 4.0;
                }

                int bestY = -1;
                double bestStep = 0;
                for (int y = 0; y + 1 < imgHeight; y++)
                {
                    double step = Math.Abs(smooth[y + 1] - smooth[y]);
                    if (step > bestStep)
                    {
                        bestStep = step;
                        bestY = y + 1;
                    }
                }
                if (bestY < 0 || bestStep < MinRowEdgeStep)
                    return Done(CommandResults.Failed("No edge on the centre column (largest step {0:F1}).", bestStep));

                mCoordinateX.Value = (double)column;
                mCoordinateY.Value = (double)bestY;
                Log.WriteIfEnabled(LogCategory.Debug, OwnerName, "FindCenterRowEdgePoint: edge at ({0}, {1}), step {2:F1}.", column, bestY, bestStep);
                return Done(CommandResults.Succeeded);
            }
        }

        /// <summary>
        /// The flat corner peak of the wafer edge profile: for each column the edge row is where
        /// the wafer (pixels >= threshold, after a vertical median of blurSize rows) ends, scanning
        /// from the top (see EdgeProfile); the peak is the column whose edge row is the largest (the
        /// wafer reaches furthest down). On a plateau the middle of its first run is taken.
        /// mCoordinateX/Y = (column, edge row). Fails when no column has an edge. mode is accepted
        /// and not used.
        /// </summary>
        public IWaitableCommand FindFlatPeakCoordX(byte[] img, int imgWidth, int imgHeight, int threshold, int blurSize, int mode)
        {
            lock (mSync)
            {
                return Done(FindProfileExtreme(img, imgWidth, imgHeight, threshold, blurSize, true, "FindFlatPeakCoordX"));
            }
        }

        /// <summary>
        /// The notch valley of the wafer edge profile (wafer = pixels >= 128, see EdgeProfile): the
        /// column whose edge row is the smallest, i.e. where the notch cuts furthest into the wafer.
        /// On a flat valley bottom the middle of its first run is taken. mCoordinateX/Y = (column,
        /// edge row). Fails when no column has an edge. type (notch shape) is accepted and not used.
        /// </summary>
        public IWaitableCommand FindNotchValleyPoint(byte[] img, int imgWidth, int imgHeight, int type)
        {
            lock (mSync)
            {
                return Done(FindProfileExtreme(img, imgWidth, imgHeight, NotchWaferThreshold, 0, false, "FindNotchValleyPoint"));
            }
        }

        private ICommandResult FindProfileExtreme(byte[] img, int imgWidth, int imgHeight, int threshold, int blurSize, bool largest, string source)
        {
            mCoordinateX.Value = 0.0;
            mCoordinateY.Value = 0.0;
            ICommandResult check = CheckImage(img, imgWidth, imgHeight, "Image");
            if (check.Failed)
                return check;

            int[] edgeRow = EdgeProfile(img, imgWidth, imgHeight, threshold, blurSize);
            int best = -1;
            for (int x = 0; x < imgWidth; x++)
            {
                if (edgeRow[x] < 0)
                    continue;
                if (best < 0 || (largest ? edgeRow[x] > best : edgeRow[x] < best))
                    best = edgeRow[x];
            }
            if (best < 0)
                return CommandResults.Failed("{0}: no wafer edge in the image (threshold {1}).", source, threshold);

            int first = Array.IndexOf(edgeRow, best);
            int last = first;
            while (last + 1 < imgWidth && edgeRow[last + 1] == best)
                last++;

            double column = (first + last) / 2.0;
            mCoordinateX.Value = column;
            mCoordinateY.Value = (double)best;
            Log.WriteIfEnabled(LogCategory.Debug, OwnerName, "{0}: column {1}, edge row {2}.", source, column, best);
            return CommandResults.Succeeded;
        }
        #endregion

        #region SE spot
        /// <summary>
        /// Centre of the SE light spot: centroid (mean column, mean row) of the pixels >= threshold,
        /// after a blurSize x blurSize mean filter when blurSize > 1 (it removes single hot pixels
        /// and does not move the centre of a symmetric spot). Results in mSECenterX/Y. Fails when
        /// no pixel reaches the threshold.
        /// </summary>
        public IWaitableCommand FindSECenter(byte[] img, int imgWidth, int imgHeight, int threshold, int blurSize)
        {
            lock (mSync)
            {
                mSECenterX.Value = 0.0;
                mSECenterY.Value = 0.0;
                ICommandResult check = CheckImage(img, imgWidth, imgHeight, "Image");
                if (check.Failed)
                    return Done(check);

                float[] plane = ToPlane(img, imgWidth * imgHeight);
                if (blurSize > 1)
                    plane = BoxBlur(plane, imgWidth, imgHeight, blurSize);

                double sumX = 0, sumY = 0;
                long count = 0;
                for (int y = 0; y < imgHeight; y++)
                {
                    int row = y * imgWidth;
                    for (int x = 0; x < imgWidth; x++)
                    {
                        if (plane[row + x] >= threshold)
                        {
                            sumX += x;
                            sumY += y;
                            count++;
                        }
                    }
                }
                if (count == 0)
                    return Done(CommandResults.Failed("No SE spot: no pixel at or above {0}.", threshold));

                double centerX = sumX / count;
                double centerY = sumY / count;
                mSECenterX.Value = centerX;
                mSECenterY.Value = centerY;
                Log.WriteIfEnabled(LogCategory.Debug, OwnerName, "FindSECenter: ({0:F2}, {1:F2}) from {2} pixels.", centerX, centerY, count);
                return Done(CommandResults.Succeeded);
            }
        }
        #endregion

        #region Calibration
        /// <summary>
        /// CCD rotation from two matches of one mark: x0 and x180 are the mark's image X (pixels) in
        /// the two images, y0 and y180 the stage Y (mm) at which they were taken. constAngle (degrees)
        /// = atan((x180 - x0) * k / (y180 - y0)), k = PixelSize / Magnification / 1000 (mm per pixel)
        /// of the current unit's CCD. Fails (constAngle 0) when y180 equals y0 or the CCD data are
        /// missing. mode is accepted and not used.
        /// </summary>
        public IWaitableCommand CalibrationRotationAngleY(double x0, double x180, double y0, double y180, int mode)
        {
            lock (mSync)
            {
                constAngle = 0;
                if (y180 == y0)
                    return Done(CommandResults.Failed("CalibrationRotationAngleY: no Y travel (y0 = y180 = {0}).", y0));

                double mmPerPixel;
                try
                {
                    ComponentsInfo config = Global.ComponentsConfig;
                    MetroUnitInfo unit = config == null ? null
                        : Global.MetroUnitUseNow == MetroUnitType.MetroProbeUnitB ? config.MetroUnitB : config.MetroUnitA;
                    CCDInfo ccd = unit == null ? null : unit.CCD;
                    if (ccd == null || ccd.Magnification == 0)
                        return Done(CommandResults.Failed("CalibrationRotationAngleY: no CCD data for {0}.", Global.MetroUnitUseNow));
                    mmPerPixel = ccd.PixelSize / ccd.Magnification / 1000.0;
                }
                catch (Exception ex)
                {
                    return Done(CommandResults.Failed("CalibrationRotationAngleY: CCD data not readable: {0}", ex.Message));
                }

                constAngle = Math.Atan((x180 - x0) * mmPerPixel / (y180 - y0)) * 180.0 / Math.PI;
                Log.WriteIfEnabled(LogCategory.Debug, OwnerName, "CalibrationRotationAngleY: x0 {0}, x180 {1}, y0 {2}, y180 {3}, angle {4}.", x0, x180, y0, y180, constAngle);
                return Done(CommandResults.Succeeded);
            }
        }
        #endregion

        #region Helpers
        private static IWaitableCommand Done(ICommandResult result)
        {
            return new WaitableCommand(result);
        }

        private static ICommandResult CheckImage(byte[] data, int width, int height, string what)
        {
            if (data == null)
                return CommandResults.Failed("{0} data missing.", what);
            if (width <= 0 || height <= 0 || (long)width * height != data.Length)
                return CommandResults.Failed("{0} size {1}x{2} does not match its {3} bytes.", what, width, height, data.Length);
            return CommandResults.Succeeded;
        }
        #endregion
    }
}
