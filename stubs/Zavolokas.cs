// Stand-in for the Zavolokas imaging libraries: only the members that src/Program.cs calls.
using System;
using System.Drawing;

namespace Zavolokas.Structures {
  public class ZsImage {
    public int Width, Height;
    public double[] Data; // per pixel: alpha, then RGB or Lab

    public ZsImage(int width, int height, double[] data = null) {
      Width = width; Height = height; Data = data ?? new double[width * height * 4];
    }
  }

  public static class ZsImageExtensions {
    static readonly double[] ToXyz = { 0.4124, 0.3576, 0.1805, 0.2126, 0.7152, 0.0722, 0.0193, 0.1192, 0.9505 };
    static readonly double[] ToRgb = { 3.2406, -1.5372, -0.4986, -0.9689, 1.8758, 0.0415, 0.0557, -0.2040, 1.0570 };
    static readonly double[] White = { 0.95047, 1, 1.08883 };

    public static ZsImage ToArgbImage(this Bitmap bitmap) {
      var image = new ZsImage(bitmap.Width, bitmap.Height);
      for (int i = 0; i < image.Data.Length; i += 4) {
        var c = bitmap.GetPixel(i / 4 % image.Width, i / 4 / image.Width);
        image.Data[i] = c.A; image.Data[i + 1] = c.R; image.Data[i + 2] = c.G; image.Data[i + 3] = c.B;
      }
      return image;
    }

    public static Bitmap FromRgbToBitmap(this ZsImage image) {
      var bitmap = new Bitmap(image.Width, image.Height);
      Func<int, int> v = i => (int)Math.Max(0, Math.Min(255, Math.Round(image.Data[i])));
      for (int i = 0; i < image.Data.Length; i += 4)
        bitmap.SetPixel(i / 4 % image.Width, i / 4 / image.Width, Color.FromArgb(v(i), v(i + 1), v(i + 2), v(i + 3)));
      return bitmap;
    }

    internal static ZsImage FromRgbToLab(this ZsImage image) {
      var d = (double[])image.Data.Clone();
      for (int i = 0; i < d.Length; i += 4) {
        var f = new double[3];
        for (int k = 0; k < 3; k++) {
          for (int j = 0; j < 3; j++) {
            double c = d[i + 1 + j] / 255;
            f[k] += ToXyz[3 * k + j] * (c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4)) / White[k];
          }
          f[k] = f[k] > 0.008856 ? Math.Pow(f[k], 1 / 3d) : 7.787 * f[k] + 16 / 116d;
        }
        d[i + 1] = 116 * f[1] - 16; d[i + 2] = 500 * (f[0] - f[1]); d[i + 3] = 200 * (f[1] - f[2]);
      }
      return new ZsImage(image.Width, image.Height, d);
    }

    public static ZsImage FromLabToRgb(this ZsImage image) {
      var d = (double[])image.Data.Clone();
      for (int i = 0; i < d.Length; i += 4) {
        double fy = (d[i + 1] + 16) / 116;
        var f = new[] { fy + d[i + 2] / 500, fy, fy - d[i + 3] / 200 };
        for (int k = 0; k < 3; k++) {
          double c = 0;
          for (int j = 0; j < 3; j++)
            c += ToRgb[3 * k + j] * White[j] * (f[j] * f[j] * f[j] > 0.008856 ? f[j] * f[j] * f[j] : (f[j] - 16 / 116d) / 7.787);
          d[i + 1 + k] = 255 * (c <= 0.0031308 ? 12.92 * c : 1.055 * Math.Pow(c, 1 / 2.4) - 0.055);
        }
      }
      return new ZsImage(image.Width, image.Height, d);
    }
  }
}

namespace Zavolokas.GdiExtensions {
  public static class BitmapExtensions {
    public static Bitmap CloneWithScaleTo(this Bitmap source, int width, int height, System.Drawing.Drawing2D.InterpolationMode mode) {
      var result = new Bitmap(width, height);
      using (var g = Graphics.FromImage(result)) {
        g.InterpolationMode = mode;
        g.DrawImage(source, 0, 0, width, height);
      }
      return result;
    }
  }
}

namespace Zavolokas.ImageProcessing.Inpainting {
  using Zavolokas.Structures;

  public static class ImagePatchDistance {
    // CIE76: Lab distance of the pixels at offsets i and j
    public static double Cie76(double[] lab, int i, int j) {
      double l = lab[i + 1] - lab[j + 1], a = lab[i + 2] - lab[j + 2], b = lab[i + 3] - lab[j + 3];
      return Math.Sqrt(l * l + a * a + b * b);
    }
  }

  public class InpaintSettings {
    public int MaxInpaintIterations;
    public Func<double[], int, int, double> PatchDistanceCalculator;
  }

  public class InpaintIterationFinishedEventArgs : EventArgs {
    public byte LevelIndex;
    public int IteratorCount;
    public ZsImage InpaintedLabImage;
  }

  public class Inpainter {
    const int Patch = 2, Window = 8; // 5x5 patches, searched within 8 pixels
    public event EventHandler<InpaintIterationFinishedEventArgs> IterationFinished;

    public void Inpaint(ZsImage image, ZsImage mask, InpaintSettings settings) {
      var lab = image.FromRgbToLab();
      int w = image.Width, h = image.Height, levels = 1;
      while ((Math.Min(w, h) >> levels) > 4 * (2 * Patch + 1)) levels++;
      ZsImage prev = null;
      for (int level = 0; level < levels; level++) {
        int s = 1 << (levels - 1 - level), lw = (w + s - 1) / s, lh = (h + s - 1) / s;
        var cur = new ZsImage(lw, lh);
        var marked = new bool[lw * lh];
        bool In(int x, int y) => x >= 0 && y >= 0 && x < lw && y < lh;
        for (int y = 0; y < h; y++)
          for (int x = 0; x < w; x++) {
            int p = y / s * lw + x / s;
            marked[p] |= mask.Data[(y * w + x) * 4] > 0;
            if (x % s + y % s == 0) Array.Copy(lab.Data, (y * w + x) * 4, cur.Data, p * 4, 4);
          }
        for (int p = 0; p < lw * lh; p++)
          for (int k = 1; marked[p] && k < 4; k++)
            cur.Data[p * 4 + k] = prev == null ? (k == 1 ? 50 : 0) : prev.Data[(p / lw / 2 * prev.Width + p % lw / 2) * 4 + k];
        for (int it = 0; it < settings.MaxInpaintIterations; it++) {
          bool changed = false;
          for (int p = 0; p < lw * lh; p++) {
            if (!marked[p]) continue;
            int px = p % lw, py = p / lw, best = -1;
            double bestDistance = double.MaxValue;
            for (int qy = py - Window; qy <= py + Window; qy++)
              for (int qx = px - Window; qx <= px + Window; qx++) {
                int q = qy * lw + qx, n = 0;
                if (!In(qx, qy) || marked[q]) continue;
                double d = 0;
                for (int dy = -Patch; dy <= Patch; dy++)
                  for (int dx = -Patch; dx <= Patch; dx++)
                    if (In(px + dx, py + dy) && In(qx + dx, qy + dy)) {
                      d += settings.PatchDistanceCalculator(cur.Data, (p + dy * lw + dx) * 4, (q + dy * lw + dx) * 4);
                      n++;
                    }
                if (d / n < bestDistance) { bestDistance = d / n; best = q; }
              }
            for (int k = 1; best >= 0 && k < 4; k++) {
              changed |= cur.Data[p * 4 + k] != cur.Data[best * 4 + k];
              cur.Data[p * 4 + k] = cur.Data[best * 4 + k];
            }
          }
          IterationFinished?.Invoke(this, new InpaintIterationFinishedEventArgs { LevelIndex = (byte)level, IteratorCount = levels, InpaintedLabImage = new ZsImage(lw, lh, (double[])cur.Data.Clone()) });
          if (!changed) break;
        }
        prev = cur;
      }
    }
  }
}
