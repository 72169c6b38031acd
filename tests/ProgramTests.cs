/*
 * Runs the Inpaint program end to end through reflection and checks its console output and saved
 * files. Each test draws its input images into its own random temp folder and passes the paths as
 * arguments. A transparent background gives a mask whose only opaque part is the white spot, so
 * the program should fill the spot from the colour around it.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using Xunit;

namespace Inpaint.Tests {
  public class ProgramTests {
    /// <summary>
    /// xUnit builds a new instance for each test, so every test writes to its own random folder.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    string Out => Path.Combine(dir, "out");

    // Main and AESEncrypt are private
    static string Run(params string[] args) {
      var program = Assembly.Load("Inpaint").GetType("Inpaint.Program");
      Func<string, object[], object> call = (name, a) => program.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, a);
      var output = new StringWriter();
      Console.SetOut(output);
      // Each argument is encrypted with the program's AESEncrypt before Main gets it. With no
      // arguments, ConvertAll returns an empty array.
      call("Main", new object[] { Array.ConvertAll(args, a => (string)call("AESEncrypt", new object[] { a, "<AES-KEY>", "" })) });
      return output.ToString();
    }

    // An image with a white spot in its middle; a mask when transparent
    string Save(string name, int width, int height, Color back, ImageFormat format) {
      Directory.CreateDirectory(Out);
      using (var bitmap = new Bitmap(width, height))
      using (var g = Graphics.FromImage(bitmap)) {
        g.Clear(back);
        // On a 64x64 image the 16-pixel circle spans 24 to 40, so pixel (32, 32) lies inside it.
        g.FillEllipse(Brushes.White, width / 2 - 8, height / 2 - 8, 16, 16);
        bitmap.Save(Path.Combine(dir, name), format);
      }
      return Path.Combine(dir, name);
    }

    [Fact]
    public void FillsTheMaskedSpotAndNumbersATakenName() {
      var photo = Save("photo.bmp", 64, 64, Color.Blue, ImageFormat.Bmp);
      var mask = Save("mask.png", 64, 64, Color.Transparent, ImageFormat.Png);
      var result = Path.Combine(Out, "photo.bmp");
      var output = Run(photo, mask, Out);
      Assert.Contains("100" + Environment.NewLine + result + Environment.NewLine + "Done in", output);
      // a mask of another size
      Assert.Contains(Path.Combine(Out, "photo(1).bmp"), Run(photo, Save("mask48.png", 48, 48, Color.Transparent, ImageFormat.Png), Out));
      foreach (var name in Directory.GetFiles(Out))
        using (var bitmap = new Bitmap(name))
          Assert.Equal(Color.Blue.ToArgb(), bitmap.GetPixel(32, 32).ToArgb());
    }

    [Theory]
    [InlineData("large.png", 9000, 8000)]
    [InlineData("small.jpg", 40, 40)]
    public void SavesByExtensionScalesLargeImagesAndReadsAMaskOfAnotherSize(string name, int width, int savedWidth) {
      var format = name.EndsWith(".png") ? ImageFormat.Png : ImageFormat.Jpeg;
      Run(Save(name, width, 20, Color.Green, format), Save("mask.png", 10, 10, Color.Transparent, ImageFormat.Png), Out);
      using (var result = Image.FromFile(Path.Combine(Out, name))) {
        Assert.Equal(format.Guid, result.RawFormat.Guid);
        Assert.Equal(savedWidth, result.Width);
      }
    }

    [Fact]
    public void NoArgumentsPrintsNothing() {
      Assert.Equal("", Run());
    }
  }
}
