/*
 * Decrypts three Base64 command-line arguments into a source image path, a mask path and a
 * destination folder, then picks an unused output file name there. It loads both images, shrinking
 * any side above 8000 pixels, and rescales the mask to the image size. It then runs inpainting,
 * printing progress percentages from the inpainter's iteration events, and saves the result when
 * the event for the last level arrives. AESEncrypt and AESDecrypt build the key the same way, from
 * UTF-8 key bytes cut or zero-filled to 16 bytes, and both use AES-128 in ECB mode with PKCS7
 * padding.
 */
using System;
using System.Security.Cryptography;
using Zavolokas.Structures;

namespace Inpaint {
  class Program {
    static void Main(string[] args) {
      // With no arguments the program exits silently. Arguments 0, 1 and 2 are read without a
      // count check.
      if (args.Length == 0) return;
      String sourcePath, maskPath, destPath;
      string key = "<AES-KEY>";
      //0:RES PATH 1:MASK PATH 2:DST PATH
      sourcePath = AESDecrypt(args[0],key,"");
      maskPath = AESDecrypt(args[1], key, "");
      destPath = AESDecrypt(args[2], key, "");

      string filename = System.IO.Path.GetFileNameWithoutExtension(sourcePath);
      string extension = System.IO.Path.GetExtension(sourcePath);

      string resultName = filename;
      string resultFile;
      int i = 0;

      // The first pass tries the bare name, and later passes append a counter. For example, if
      // photo.jpg and photo(1).jpg both exist, the loop settles on photo(2).jpg.
      do
      {
        if (i != 0)
          resultName = filename + String.Format("({0})", i);
        resultFile = System.IO.Path.Combine(destPath, resultName + extension);
        ++i;
      } while (System.IO.File.Exists(resultFile));

      var img = OpenArgbImage(sourcePath);
      var mask = OpenArgbImage(maskPath);

      // The image may already have been shrunk by OpenArgbImage, so the mask is reloaded from its
      // file and scaled to exactly the loaded image's size.
      if (img.Width != mask.Width || img.Height != mask.Height)
      {
        var oldBitmap = new System.Drawing.Bitmap(maskPath);
        var maskBitmap = Zavolokas.GdiExtensions.BitmapExtensions.CloneWithScaleTo(oldBitmap, img.Width, img.Height, System.Drawing.Drawing2D.InterpolationMode.Default);
        oldBitmap.Dispose();
        mask = maskBitmap.ToArgbImage();
        maskBitmap.Dispose();
      }

      InpaintAndSave(img, mask, resultFile);
    }

     

    private static Zavolokas.Structures.ZsImage OpenArgbImage(string path) {
      var originImage = new System.Drawing.Bitmap(path);
      // The longer side is scaled to 8000. For example, 10000x6000 gives a scale of 0.8 and a size
      // of 8000x4800.
      if (originImage.Width > 8000 || originImage.Height > 8000) {
        double scale = originImage.Width > originImage.Height ? (8000d / originImage.Width) : (8000d / originImage.Height);
        // The original bitmap reference is kept so it can be disposed after the scaled clone
        // replaces it.
        System.Drawing.Bitmap oldBitmap = originImage;
        originImage = Zavolokas.GdiExtensions.BitmapExtensions.CloneWithScaleTo(originImage, (int)(originImage.Width * scale), (int)(originImage.Height * scale), System.Drawing.Drawing2D.InterpolationMode.Default);
        oldBitmap.Dispose();
      }
      var image = originImage.ToArgbImage();
      originImage.Dispose();
      return image;
    }

    private static void InpaintAndSave(Zavolokas.Structures.ZsImage img, Zavolokas.Structures.ZsImage mask, string resultPath) {
      var sw = System.Diagnostics.Stopwatch.StartNew();
      var inpainter = new Zavolokas.ImageProcessing.Inpainting.Inpainter();
      var settings = new Zavolokas.ImageProcessing.Inpainting.InpaintSettings
      {
        MaxInpaintIterations = 12,
        PatchDistanceCalculator = Zavolokas.ImageProcessing.Inpainting.ImagePatchDistance.Cie76
      };
      int progress = 0;
      inpainter.IterationFinished += (sender, eventArgs) => {
        byte levelIndex = eventArgs.LevelIndex;
        int totalCount = eventArgs.IteratorCount;
        int newprogress = 0;
        // For earlier levels, progress is 100*(levelIndex+1)/total, so level 1 of 4 gives 50. If
        // that value does not exceed the last one printed, progress rises by one instead, so each
        // printed value is higher than the one before.
        if (levelIndex != totalCount - 1) {
          newprogress = 100 * (levelIndex + 1) / totalCount;
          if (newprogress > progress)
            progress = newprogress;
          else {
            ++progress;
          }
          Console.WriteLine(progress);
        }
        else {
          // At the last level the Lab result is converted to RGB and then to a bitmap before
          // saving.
          var bitmapResult = eventArgs.InpaintedLabImage.FromLabToRgb().FromRgbToBitmap();
          string extension = System.IO.Path.GetExtension(resultPath);
          // The extension match is case-sensitive, so ".PNG" and any other extension are saved as
          // JPEG.
          if (extension == ".bmp")
            bitmapResult.Save(resultPath, System.Drawing.Imaging.ImageFormat.Bmp);
          else if(extension == ".png")
            bitmapResult.Save(resultPath, System.Drawing.Imaging.ImageFormat.Png);
          else
          {
            bitmapResult.Save(resultPath, System.Drawing.Imaging.ImageFormat.Jpeg);
          }
          bitmapResult.Dispose();
          // Reports completion, and then the output path, on separate lines.
          Console.WriteLine("100");
          Console.WriteLine(resultPath);
        }
      };
      // The handler is attached before this call, so every iteration's event reaches it.
      inpainter.Inpaint(img, mask, settings);
      sw.Stop();
      Console.WriteLine(String.Format("Done in {0}ms", sw.ElapsedMilliseconds));
    }

    /// <summary>
    /// Encrypts a sample path and decrypts a fixed ciphertext, printing both. Main does not call
    /// it.
    /// </summary>
    static void Test() {
      string Text = @"C:\Users\admin\Desktop\123.jpg";
      string Key = "<AES-KEY>";
      string IV = "";
      string Result = AESEncrypt(Text, Key, IV);
      Console.WriteLine(Result);
      string decryptedText = AESDecrypt(@"1UVethbd3ti4s5G217AZbYFavJFECJpooy7afWtAOak=", Key, IV);
      Console.WriteLine(decryptedText);
    }

    private static string AESEncrypt(string text, string password, string iv) {
      RijndaelManaged rm = new RijndaelManaged {
        Mode = CipherMode.ECB,
        Padding = PaddingMode.PKCS7,
        KeySize = 128,
        BlockSize = 128
      };

      // Key bytes longer than 16 are truncated, and shorter ones leave the remaining bytes zero.
      // For example, a 5-byte key yields 5 key bytes plus 11 zeros.
      byte[] keyArray = System.Text.Encoding.UTF8.GetBytes(password);
      byte[] bKey = new byte[128 / 8];
      int len = keyArray.Length;
      if (len > bKey.Length) len = bKey.Length;
      Array.Copy(keyArray, bKey, len);
      rm.Key = bKey;

      rm.IV = new byte[128 / 8];

      ICryptoTransform cTransform = rm.CreateEncryptor();
      byte[] toEncryptArray = System.Text.Encoding.UTF8.GetBytes(text);
      return Convert.ToBase64String(cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length));
    }

    private static string AESDecrypt(string text, string password, string iv) {
      RijndaelManaged rm = new RijndaelManaged {
        Mode = System.Security.Cryptography.CipherMode.ECB,
        Padding = System.Security.Cryptography.PaddingMode.PKCS7,
        KeySize = 128,
        BlockSize = 128
      };
      // Throws FormatException if the text is not valid Base64.
      byte[] toDecryptArray = Convert.FromBase64String(text);
      byte[] keyArray = System.Text.Encoding.UTF8.GetBytes(password);
      byte[] bKey = new byte[128 / 8];
      int len = keyArray.Length;
      if (len > bKey.Length) len = bKey.Length;
      Array.Copy(keyArray, bKey, len);
      rm.Key = bKey;

      rm.IV = new byte[128 / 8];

      ICryptoTransform cTransform = rm.CreateDecryptor();
      byte[] resultArray = cTransform.TransformFinalBlock(toDecryptArray, 0, toDecryptArray.Length);
      // The decrypted bytes are read as UTF-8, which matches the encoding AESEncrypt uses on its
      // input.
      return System.Text.Encoding.UTF8.GetString(resultArray);
    }
  }
}
