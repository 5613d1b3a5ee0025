#:project ../../DormeVelCore.csproj
#:property TargetFramework=net10.0-windows10.0.19041.0
#:property EnableWindowsTargeting=true

// Makes digits.bin, the templates VendorDigits.Default embeds: '+', the digits and '%', drawn white
// on black in a plain font by ImageMagick, then cut and resampled by VendorDigits.Cut itself, so each
// template is exactly what a glyph of that font reads as. The '.' and ',' need none: the reader
// passes over pieces under half the band's height.
// Each char is drawn large, for its clean shape, and at two screen sizes, whose blur a small
// number on screen shares; in a regular and a bold weight. A char keeps its best template's score.
// Needs ImageMagick and the DejaVu fonts (apt-get install -y imagemagick fonts-dejavu-core). It builds
// Core, which embeds digits.bin, so a first run needs one there: any, even four zero bytes.
// Run from this folder: dotnet run digits.cs [-- convert [font.ttf ...]]
using System.Diagnostics;
using DormeVel.Core.Imaging;
using DormeVel.Core.Vendors;

var convert = args.Length > 0 ? args[0] : "convert";
string[] fonts = args.Length > 1 ? args[1..]
    : ["/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", "/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf"];

var glyphs = (
    from font in fonts
    from points in new[] { 100, 22, 16 }
    from c in "+0123456789%"
    let image = Render(c, font, points)
    // One glyph per picture, so the cut gives one piece.
    select new VendorGlyph(c, VendorDigits.Cut(image, new PixelRect(0, 0, image.Width, image.Height)).Single().Pixels)).ToList();
using (var file = File.Create("digits.bin")) VendorDigits.Save(glyphs, file);
Console.WriteLine($"digits.bin: {glyphs.Count} templates");

// The glyph with a black border, so it touches no edge, as an 8-bit PGM.
BgraImage Render(char c, string font, int points)
{
    var start = new ProcessStartInfo(convert,
        ["-background", "black", "-fill", "white", "-font", font, "-pointsize", points.ToString(), "label:" + (c == '%' ? "%%" : c.ToString()),
         "-bordercolor", "black", "-border", "10", "-depth", "8", "pgm:-"]) { RedirectStandardOutput = true };
    using var process = Process.Start(start)!;
    using var output = new MemoryStream();
    process.StandardOutput.BaseStream.CopyTo(output);
    process.WaitForExit();

    // "P5 width height 255" and one whitespace byte, then a byte a pixel.
    var bytes = output.ToArray();
    var at = 0;
    var header = new int[3];
    for (var field = -1; field < 3; field++)
    {
        while (char.IsWhiteSpace((char)bytes[at])) at++;
        var word = at;
        while (!char.IsWhiteSpace((char)bytes[at])) at++;
        if (field >= 0) header[field] = int.Parse(System.Text.Encoding.ASCII.GetString(bytes, word, at - word));
    }
    var (width, height) = (header[0], header[1]);
    var image = BgraImage.Create(width, height);
    for (var i = 0; i < width * height; i++)
        image.Pixels[i * 4] = image.Pixels[i * 4 + 1] = image.Pixels[i * 4 + 2] = bytes[at + 1 + i];
    return image;
}
