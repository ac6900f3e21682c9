// Stand-in for the outside pattern-recognition library (see PatternRecognitionComponent.cs): the
// image work behind it. Template matching is zero-mean normalized cross-correlation (NCC), run
// coarse-to-fine: the search square and the template are shrunk 2x, 4x or 8x by block averaging,
// the NCC score map of the small pair gives candidate peaks, and each candidate is refined at full
// resolution in a small neighbourhood (then by hill climbing). Window sums and sums of squares come
// from integral images. A very fine-textured template can lose its contrast in the small copy: the
// factor is lowered until the small copy keeps contrast (down to a full-resolution scan, whose
// correlation numerators are taken by FFT when the scan is large), and the best coarse peaks are
// refined whatever their coarse score. Rotation is not searched.
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading.Tasks;

namespace PatternRecognitionLibrary
{
    public partial class PatternRecognitionComponent
    {
        #region Match types
        private sealed class MatchResult
        {
            public double CenterX;
            public double CenterY;
            public double BestScore;
            public int Count;
        }

        private struct Peak
        {
            public int U;
            public int V;
            public double Score;

            public Peak(int u, int v, double score)
            {
                U = u;
                V = v;
                Score = score;
            }
        }

        /// <summary>A grey plane (pixel - 128, as float) with integral images of sum and sum of squares.</summary>
        private sealed class Plane
        {
            public readonly float[] P;
            public readonly int W;
            public readonly int H;
            private readonly double[] mSum;
            private readonly double[] mSumSq;

            public Plane(float[] pixels, int width, int height)
            {
                P = pixels;
                W = width;
                H = height;
                int stride = width + 1;
                mSum = new double[stride * (height + 1)];
                mSumSq = new double[stride * (height + 1)];
                for (int y = 0; y < height; y++)
                {
                    double rowSum = 0, rowSq = 0;
                    int src = y * width;
                    int dst = (y + 1) * stride;
                    for (int x = 0; x < width; x++)
                    {
                        double p = pixels[src + x];
                        rowSum += p;
                        rowSq += p * p;
                        mSum[dst + x + 1] = mSum[dst - stride + x + 1] + rowSum;
                        mSumSq[dst + x + 1] = mSumSq[dst - stride + x + 1] + rowSq;
                    }
                }
            }

            public void Window(int u, int v, int w, int h, out double sum, out double sumSq)
            {
                int stride = W + 1;
                int a = v * stride + u;
                int b = a + w;
                int c = (v + h) * stride + u;
                int d = c + w;
                sum = mSum[d] - mSum[b] - mSum[c] + mSum[a];
                sumSq = mSumSq[d] - mSumSq[b] - mSumSq[c] + mSumSq[a];
            }
        }

        /// <summary>A zero-mean template and its norm.</summary>
        private sealed class Template
        {
            public readonly float[] Z;
            public readonly int W;
            public readonly int H;
            public readonly double Norm;

            public Template(float[] pixels, int width, int height)
            {
                W = width;
                H = height;
                int n = width * height;
                double mean = 0;
                for (int i = 0; i < n; i++)
                    mean += pixels[i];
                mean /= n;
                Z = new float[n];
                double sq = 0;
                for (int i = 0; i < n; i++)
                {
                    double z = pixels[i] - mean;
                    Z[i] = (float)z;
                    sq += z * z;
                }
                Norm = Math.Sqrt(sq);
            }

            /// <summary>True when the grey levels hardly vary (NCC undefined).</summary>
            public bool Flat
            {
                get { return Norm * Norm < 1e-4 * W * H; }
            }
        }
        #endregion

        #region Match
        // Least share of the template variance the coarse copy must keep (see Retention).
        private const double MinCoarseRetention = 0.25;

        private static MatchResult Match(byte[] img, int imgWidth, int imgHeight, byte[] template, int templateWidth, int templateHeight,
            int cuttingX, int cuttingY, int alignRangeX, double scoreLimit)
        {
            MatchResult result = new MatchResult();

            // Search square, clipped to the image; the whole image when no range is given.
            int rx0 = 0, ry0 = 0, rx1 = imgWidth, ry1 = imgHeight;
            if (alignRangeX > 0)
            {
                rx0 = Math.Max(0, cuttingX);
                ry0 = Math.Max(0, cuttingY);
                rx1 = Math.Min(imgWidth, cuttingX + alignRangeX);
                ry1 = Math.Min(imgHeight, cuttingY + alignRangeX);
            }
            int rw = rx1 - rx0;
            int rh = ry1 - ry0;

            Template full = new Template(ToPlane(template, templateWidth * templateHeight), templateWidth, templateHeight);
            if (full.Flat)
                throw new ArgumentException("Template is flat (no contrast), nothing to match.");
            if (rw < templateWidth || rh < templateHeight)
                return result;

            float[] regionPixels = new float[rw * rh];
            for (int y = 0; y < rh; y++)
            {
                int src = (ry0 + y) * imgWidth + rx0;
                int dst = y * rw;
                for (int x = 0; x < rw; x++)
                    regionPixels[dst + x] = img[src + x] - 128f;
            }
            Plane region = new Plane(regionPixels, rw, rh);

            // Coarse factor from the template's short side; lowered while the small template is flat.
            int minSide = Math.Min(templateWidth, templateHeight);
            int factor = minSide >= 128 ? 8 : minSide >= 48 ? 4 : minSide >= 24 ? 2 : 1;
            Template coarseTemplate = full;
            Plane coarse = region;
            while (factor > 1)
            {
                if (Retention(full, factor) >= MinCoarseRetention)
                {
                    int cw, ch;
                    float[] small = Downsample(full.Z, templateWidth, templateHeight, factor, out cw, out ch);
                    coarseTemplate = new Template(small, cw, ch);
                    break;
                }
                factor /= 2;
            }
            if (factor > 1)
            {
                int cw, ch;
                float[] small = Downsample(regionPixels, rw, rh, factor, out cw, out ch);
                coarse = new Plane(small, cw, ch);
            }

            // Coarse candidates: local maxima of the small score map, thinned, best first.
            int mapW = coarse.W - coarseTemplate.W + 1;
            int mapH = coarse.H - coarseTemplate.H + 1;
            float[] map = ScoreMap(coarse, coarseTemplate, mapW, mapH);
            List<Peak> candidates = CoarsePeaks(map, mapW, mapH, Math.Max(1, coarseTemplate.W / 2), Math.Max(1, coarseTemplate.H / 2), scoreLimit);

            // Refine each candidate at full resolution.
            int maxU = rw - templateWidth;
            int maxV = rh - templateHeight;
            List<Peak> refined = new List<Peak>();
            foreach (Peak c in candidates)
                refined.Add(Refine(region, full, Math.Min(c.U * factor, maxU), Math.Min(c.V * factor, maxV), Math.Max(1, factor / 2), maxU, maxV));
            if (refined.Count == 0)
                return result;

            refined.Sort((a, b) => b.Score.CompareTo(a.Score));
            Peak best = refined[0];
            List<Peak> accepted = new List<Peak>();
            foreach (Peak p in refined)
            {
                if (p.Score < scoreLimit)
                    break;
                bool near = false;
                foreach (Peak a in accepted)
                {
                    if (Math.Abs(a.U - p.U) < templateWidth && Math.Abs(a.V - p.V) < templateHeight)
                    {
                        near = true;
                        break;
                    }
                }
                if (!near)
                    accepted.Add(p);
            }

            result.CenterX = rx0 + best.U + templateWidth / 2.0;
            result.CenterY = ry0 + best.V + templateHeight / 2.0;
            result.BestScore = best.Score;
            result.Count = accepted.Count;
            return result;
        }

        /// <summary>
        /// Share of the template's grey-level variance that survives block averaging by factor, at
        /// the worst block phase: the image is cut into blocks at whatever phase the mark happens to
        /// sit, and a fine pattern (lines a pixel or two wide) averages away at some phases.
        /// </summary>
        private static double Retention(Template t, int factor)
        {
            double fullVariance = t.Norm * t.Norm / (t.W * t.H);
            double worst = double.MaxValue;
            for (int py = 0; py < factor; py++)
            {
                for (int px = 0; px < factor; px++)
                {
                    int cw = (t.W - px) / factor, ch = (t.H - py) / factor;
                    if (cw < 1 || ch < 1)
                        return 0;
                    double sum = 0, sumSq = 0;
                    for (int y = 0; y < ch; y++)
                    {
                        for (int x = 0; x < cw; x++)
                        {
                            double block = 0;
                            for (int j = 0; j < factor; j++)
                            {
                                int row = (py + y * factor + j) * t.W + px + x * factor;
                                for (int i = 0; i < factor; i++)
                                    block += t.Z[row + i];
                            }
                            block /= factor * factor;
                            sum += block;
                            sumSq += block * block;
                        }
                    }
                    int n = cw * ch;
                    double variance = sumSq / n - (sum / n) * (sum / n);
                    worst = Math.Min(worst, variance / fullVariance);
                }
            }
            return worst;
        }

        /// <summary>NCC score of the template with its top-left at (u, v) of the plane.</summary>
        private static double Score(Plane plane, Template t, int u, int v)
        {
            // The template is zero-mean, so the window mean drops out of the numerator.
            double dot = 0;
            for (int j = 0; j < t.H; j++)
                dot += Dot(t.Z, j * t.W, plane.P, (v + j) * plane.W + u, t.W);
            return Normalize(plane, t, u, v, dot);
        }

        /// <summary>NCC from the numerator (zero-mean template . window) and the window statistics.</summary>
        private static double Normalize(Plane plane, Template t, int u, int v, double dot)
        {
            int n = t.W * t.H;
            double sum, sumSq;
            plane.Window(u, v, t.W, t.H, out sum, out sumSq);
            double variance = sumSq - sum * sum / n;
            if (variance <= 1e-4 * n)
                return 0;
            double score = dot / (t.Norm * Math.Sqrt(variance));
            return Math.Max(-1.0, Math.Min(1.0, score));
        }

        private static float Dot(float[] a, int ai, float[] b, int bi, int n)
        {
            int i = 0;
            int lanes = Vector<float>.Count;
            float s = 0;
            if (n >= lanes)
            {
                Vector<float> acc = Vector<float>.Zero;
                for (; i <= n - lanes; i += lanes)
                    acc += new Vector<float>(a, ai + i) * new Vector<float>(b, bi + i);
                s = Vector.Dot(acc, Vector<float>.One);
            }
            for (; i < n; i++)
                s += a[ai + i] * b[bi + i];
            return s;
        }

        // Above this many multiply-adds the score map's numerators are taken by FFT.
        private const long DirectMapLimit = 200000000;

        private static float[] ScoreMap(Plane plane, Template t, int mapW, int mapH)
        {
            if ((long)mapW * mapH * t.W * t.H > DirectMapLimit)
                return ScoreMapFft(plane, t, mapW, mapH);

            float[] map = new float[mapW * mapH];
            Parallel.For(0, mapH, v =>
            {
                for (int u = 0; u < mapW; u++)
                    map[v * mapW + u] = (float)Score(plane, t, u, v);
            });
            return map;
        }

        /// <summary>
        /// The score map with the numerators (cross-correlation of the zero-mean template with the
        /// plane) computed by FFT: corr = IFFT(FFT(plane) . conj(FFT(template))). The transform size
        /// is at least the plane size, so the valid positions never wrap around.
        /// </summary>
        private static float[] ScoreMapFft(Plane plane, Template t, int mapW, int mapH)
        {
            int n1 = NextPowerOfTwo(plane.W);
            int n2 = NextPowerOfTwo(plane.H);
            double[] aRe = new double[n1 * n2], aIm = new double[n1 * n2];
            double[] bRe = new double[n1 * n2], bIm = new double[n1 * n2];
            for (int y = 0; y < plane.H; y++)
                for (int x = 0; x < plane.W; x++)
                    aRe[y * n1 + x] = plane.P[y * plane.W + x];
            for (int y = 0; y < t.H; y++)
                for (int x = 0; x < t.W; x++)
                    bRe[y * n1 + x] = t.Z[y * t.W + x];

            Fft2(aRe, aIm, n1, n2, false);
            Fft2(bRe, bIm, n1, n2, false);
            for (int i = 0; i < aRe.Length; i++)
            {
                double re = aRe[i] * bRe[i] + aIm[i] * bIm[i];
                double im = aIm[i] * bRe[i] - aRe[i] * bIm[i];
                aRe[i] = re;
                aIm[i] = im;
            }
            Fft2(aRe, aIm, n1, n2, true);

            double scale = 1.0 / ((double)n1 * n2);
            float[] map = new float[mapW * mapH];
            Parallel.For(0, mapH, v =>
            {
                for (int u = 0; u < mapW; u++)
                    map[v * mapW + u] = (float)Normalize(plane, t, u, v, aRe[v * n1 + u] * scale);
            });
            return map;
        }

        private static int NextPowerOfTwo(int n)
        {
            int p = 1;
            while (p < n)
                p <<= 1;
            return p;
        }

        /// <summary>2-D FFT in place (rows of length n1, n2 rows); the inverse is not scaled.</summary>
        private static void Fft2(double[] re, double[] im, int n1, int n2, bool inverse)
        {
            Parallel.For(0, n2, () => new double[2 * n1], (y, state, buffer) =>
            {
                for (int x = 0; x < n1; x++)
                {
                    buffer[x] = re[y * n1 + x];
                    buffer[n1 + x] = im[y * n1 + x];
                }
                Fft(buffer, n1, inverse);
                for (int x = 0; x < n1; x++)
                {
                    re[y * n1 + x] = buffer[x];
                    im[y * n1 + x] = buffer[n1 + x];
                }
                return buffer;
            }, buffer => { });
            Parallel.For(0, n1, () => new double[2 * n2], (x, state, buffer) =>
            {
                for (int y = 0; y < n2; y++)
                {
                    buffer[y] = re[y * n1 + x];
                    buffer[n2 + y] = im[y * n1 + x];
                }
                Fft(buffer, n2, inverse);
                for (int y = 0; y < n2; y++)
                {
                    re[y * n1 + x] = buffer[y];
                    im[y * n1 + x] = buffer[n2 + y];
                }
                return buffer;
            }, buffer => { });
        }

        /// <summary>Iterative radix-2 FFT of n points: real parts in data[0..n), imaginary in data[n..2n).</summary>
        private static void Fft(double[] data, int n, bool inverse)
        {
            for (int i = 1, j = 0; i < n; i++)
            {
                int bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1)
                    j ^= bit;
                j ^= bit;
                if (i < j)
                {
                    double tr = data[i];
                    data[i] = data[j];
                    data[j] = tr;
                    double ti = data[n + i];
                    data[n + i] = data[n + j];
                    data[n + j] = ti;
                }
            }
            for (int len = 2; len <= n; len <<= 1)
            {
                double angle = 2 * Math.PI / len * (inverse ? 1 : -1);
                double wRe = Math.Cos(angle), wIm = Math.Sin(angle);
                int halfLen = len >> 1;
                for (int start = 0; start < n; start += len)
                {
                    double cRe = 1, cIm = 0;
                    for (int k = 0; k < halfLen; k++)
                    {
                        int a = start + k, b = a + halfLen;
                        double xRe = data[b] * cRe - data[n + b] * cIm;
                        double xIm = data[b] * cIm + data[n + b] * cRe;
                        data[b] = data[a] - xRe;
                        data[n + b] = data[n + a] - xIm;
                        data[a] += xRe;
                        data[n + a] += xIm;
                        double nextRe = cRe * wRe - cIm * wIm;
                        cIm = cRe * wIm + cIm * wRe;
                        cRe = nextRe;
                    }
                }
            }
        }

        /// <summary>
        /// Local maxima (3x3) with a positive score, best first, none closer than (dx, dy) to a
        /// better one. The best 16 are kept whatever their score (the small copy can score a true
        /// match low), the rest only at half the score limit or more, at most 256 in all.
        /// </summary>
        private static List<Peak> CoarsePeaks(float[] map, int mapW, int mapH, int dx, int dy, double scoreLimit)
        {
            List<Peak> peaks = new List<Peak>();
            for (int v = 0; v < mapH; v++)
            {
                for (int u = 0; u < mapW; u++)
                {
                    float s = map[v * mapW + u];
                    if (s <= 0)
                        continue;
                    bool isMax = true;
                    for (int j = Math.Max(0, v - 1); j <= Math.Min(mapH - 1, v + 1) && isMax; j++)
                        for (int i = Math.Max(0, u - 1); i <= Math.Min(mapW - 1, u + 1); i++)
                            if (map[j * mapW + i] > s)
                            {
                                isMax = false;
                                break;
                            }
                    if (isMax)
                        peaks.Add(new Peak(u, v, s));
                }
            }
            peaks.Sort((a, b) => b.Score.CompareTo(a.Score));

            List<Peak> kept = new List<Peak>();
            foreach (Peak p in peaks)
            {
                if (kept.Count >= 256 || (kept.Count >= 16 && p.Score < 0.5 * scoreLimit))
                    break;
                bool near = false;
                foreach (Peak k in kept)
                {
                    if (Math.Abs(k.U - p.U) < dx && Math.Abs(k.V - p.V) < dy)
                    {
                        near = true;
                        break;
                    }
                }
                if (!near)
                    kept.Add(p);
            }
            return kept;
        }

        /// <summary>
        /// Best full-resolution position within +-radius of (u, v), then steepest ascent over the
        /// 3x3 neighbourhood until no neighbour scores higher.
        /// </summary>
        private static Peak Refine(Plane plane, Template t, int u, int v, int radius, int maxU, int maxV)
        {
            Peak best = new Peak(u, v, Score(plane, t, u, v));
            for (int step = 0; step < 256; step++)
            {
                int cu = best.U, cv = best.V;
                for (int y = Math.Max(0, cv - radius); y <= Math.Min(maxV, cv + radius); y++)
                {
                    for (int x = Math.Max(0, cu - radius); x <= Math.Min(maxU, cu + radius); x++)
                    {
                        if (x == cu && y == cv)
                            continue;
                        double s = Score(plane, t, x, y);
                        if (s > best.Score)
                            best = new Peak(x, y, s);
                    }
                }
                if (best.U == cu && best.V == cv)
                    break;
                radius = 1;
            }
            return best;
        }
        #endregion

        #region Image helpers
        private static float[] ToPlane(byte[] data, int count)
        {
            float[] plane = new float[count];
            for (int i = 0; i < count; i++)
                plane[i] = data[i];
            return plane;
        }

        /// <summary>Block mean over factor x factor blocks; the partial blocks at the right and bottom are dropped.</summary>
        private static float[] Downsample(float[] src, int width, int height, int factor, out int outWidth, out int outHeight)
        {
            outWidth = Math.Max(1, width / factor);
            outHeight = Math.Max(1, height / factor);
            float[] dst = new float[outWidth * outHeight];
            for (int y = 0; y < outHeight; y++)
            {
                for (int x = 0; x < outWidth; x++)
                {
                    double sum = 0;
                    int n = 0;
                    for (int j = y * factor; j < Math.Min(height, (y + 1) * factor); j++)
                        for (int i = x * factor; i < Math.Min(width, (x + 1) * factor); i++)
                        {
                            sum += src[j * width + i];
                            n++;
                        }
                    dst[y * outWidth + x] = (float)(sum / n);
                }
            }
            return dst;
        }

        /// <summary>
        /// Sobel gradient points (borders clamped) with magnitude >= the threshold: highThreshold when
        /// above 0, else FeatureMagnitudeFraction of the largest magnitude; capped at the largest
        /// magnitude. Empty for a flat plane.
        /// </summary>
        private static List<OutputFeature> GradientFeatures(float[] p, int width, int height, double highThreshold)
        {
            double[] gx = new double[width * height];
            double[] gy = new double[width * height];
            double[] mag = new double[width * height];
            double max = 0;
            for (int y = 0; y < height; y++)
            {
                int ym = Math.Max(0, y - 1) * width, y0 = y * width, yp = Math.Min(height - 1, y + 1) * width;
                for (int x = 0; x < width; x++)
                {
                    int xm = Math.Max(0, x - 1), xp = Math.Min(width - 1, x + 1);
                    double sx = (p[ym + xp] + 2 * p[y0 + xp] + p[yp + xp]) - (p[ym + xm] + 2 * p[y0 + xm] + p[yp + xm]);
                    double sy = (p[yp + xm] + 2 * p[yp + x] + p[yp + xp]) - (p[ym + xm] + 2 * p[ym + x] + p[ym + xp]);
                    int i = y0 + x;
                    gx[i] = sx;
                    gy[i] = sy;
                    mag[i] = Math.Sqrt(sx * sx + sy * sy);
                    if (mag[i] > max)
                        max = mag[i];
                }
            }

            List<OutputFeature> features = new List<OutputFeature>();
            if (max <= 1e-6)
                return features;
            double threshold = highThreshold > 0 ? Math.Min(highThreshold, max) : FeatureMagnitudeFraction * max;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int i = y * width + x;
                    if (mag[i] >= threshold)
                        features.Add(new OutputFeature(x, y, mag[i], Math.Atan2(gy[i], gx[i]) * 180.0 / Math.PI));
                }
            }
            return features;
        }

        /// <summary>Mean over a size x size window (size made odd), the window clipped at the borders.</summary>
        private static float[] BoxBlur(float[] src, int width, int height, int size)
        {
            int half = (size | 1) / 2;
            Plane integral = new Plane(src, width, height);
            float[] dst = new float[width * height];
            for (int y = 0; y < height; y++)
            {
                int y0 = Math.Max(0, y - half), y1 = Math.Min(height - 1, y + half);
                for (int x = 0; x < width; x++)
                {
                    int x0 = Math.Max(0, x - half), x1 = Math.Min(width - 1, x + half);
                    double sum, sumSq;
                    integral.Window(x0, y0, x1 - x0 + 1, y1 - y0 + 1, out sum, out sumSq);
                    dst[y * width + x] = (float)(sum / ((x1 - x0 + 1) * (y1 - y0 + 1)));
                }
            }
            return dst;
        }

        /// <summary>
        /// Wafer edge profile across the columns. Each column is first median-filtered vertically
        /// over blurSize rows (when above 1; it removes specks and keeps the edge in place). The wafer
        /// is the pixels >= threshold; scanning from the top, the edge row is the first row that is
        /// not wafer (the number of wafer rows above the edge; 0 when the top pixel is already not
        /// wafer). A column that is all wafer or holds no wafer pixel has no edge: -1.
        /// </summary>
        private static int[] EdgeProfile(byte[] img, int width, int height, int threshold, int blurSize)
        {
            int half = blurSize > 1 ? Math.Min(15, (blurSize | 1) / 2) : 0;
            int[] window = new int[2 * half + 1];
            int[] edge = new int[width];
            for (int x = 0; x < width; x++)
            {
                int first = -1;
                bool anyWafer = false;
                for (int y = 0; y < height; y++)
                {
                    int value;
                    if (half == 0)
                    {
                        value = img[y * width + x];
                    }
                    else
                    {
                        int n = 0;
                        for (int j = Math.Max(0, y - half); j <= Math.Min(height - 1, y + half); j++)
                            window[n++] = img[j * width + x];
                        Array.Sort(window, 0, n);
                        value = window[n / 2];
                    }
                    bool wafer = value >= threshold;
                    if (wafer)
                        anyWafer = true;
                    else if (first < 0)
                        first = y;
                    if (first >= 0 && anyWafer)
                        break;
                }
                edge[x] = first >= 0 && anyWafer ? first : -1;
            }
            return edge;
        }
        #endregion
    }
}
