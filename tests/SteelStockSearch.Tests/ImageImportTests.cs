/*
 * Checks that SteelSpecImporter.Read returns the three sizes, in order, from a PNG that has three
 * lines of drawn text. A temporary folder holding the powershell.exe link becomes the process's
 * current directory only while reading.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

public class ImageImportTests {
    // The OCR host stand-in sits where the program looks for Windows PowerShell under Mono, as stubs/run puts it.
    [Fact]
    public void SizesAreReadFromAPictureThroughTheOcrHost() {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), before = Environment.CurrentDirectory; Directory.CreateDirectory(folder);
        // The host path is resolved five directories above the test assembly's base directory.
        string host = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/powershell"));
        Directory.CreateDirectory(Path.Combine(folder, "WindowsPowerShell/v1.0"));
        // A link is made under both names because on Unix a backslash is an ordinary character, so
        // the backslash form is one file name rather than nested folders. Creating the links
        // relies on an ln command being available.
        foreach (string name in new[] { @"WindowsPowerShell\v1.0\powershell.exe", "WindowsPowerShell/v1.0/powershell.exe" }) System.Diagnostics.Process.Start("ln", "-s \"" + host + "\" \"" + Path.Combine(folder, name) + "\"").WaitForExit();
        string picture = Path.Combine(folder, "sizes.png");
        // The picture is a 700×360 white bitmap with one size per line, drawn in 40-point black
        // text.
        using (var bitmap = new Bitmap(700, 360)) using (var g = Graphics.FromImage(bitmap)) using (var font = new Font(FontFamily.GenericSansSerif, 40)) {
            g.Clear(Color.White); g.DrawString("108x6\n159x8\n100*50*5", font, Brushes.Black, 20, 20); bitmap.Save(picture, ImageFormat.Png);
        }
        try {
            // The current directory is process-wide state, which is why the finally block has to
            // restore it.
            Environment.CurrentDirectory = folder;
            Assert.Equal(new[] { "108x6", "159x8", "100*50*5" }, SteelSpecImporter.Read(picture, CancellationToken.None).Select(x => x.Spec));
        } finally { Environment.CurrentDirectory = before; }
    }
}
