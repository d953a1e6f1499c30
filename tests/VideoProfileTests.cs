/*
 * Runs VideoProfile.Apply on a temporary copy of the LandMass.ini beside the test assembly and
 * checks the result in Windows-1252. The constructor makes the copy under a new GUID name and
 * keeps its lines as the baseline. Dispose deletes the copy, and xUnit builds a new instance for
 * each test, so no test sees another's edits.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace LandMass.Launcher.Tests;

// Play calls VideoProfile.Apply on system/LandMass.ini; these run it on a copy of the stand-in file.
public class VideoProfileTests : IDisposable
{
    private static readonly Encoding Windows1252 = Encoding.GetEncoding(1252);
    private readonly string copy = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");
    private readonly string[] original;

    public VideoProfileTests()
    {
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LandMass.ini"), copy);
        original = File.ReadAllLines(copy, Windows1252);
    }

    public void Dispose() { File.Delete(copy); }

    [Fact]
    public void StandardRewritesOnlyTheListedKeysThatTheFileHolds()
    {
        var changes = new[]
        {
            "WindowedViewportX=800", "WindowedViewportY=600", "FullscreenViewportX=800", "FullscreenViewportY=600",
            "StartupFullscreen=False", "Decals=False", "DrawDistanceLOD=0.500000", "TextureDetailWorld=High",
            "TextureDetailLightmap=Normal",
            "DetailTextures=False", "UseTrilinear=True", "LevelOfAnisotropy=4", "Antialiasing=0",
            "HighDetailActors=False", "Use16bit=False", "LevelOfAnisotropy=4",
            "MeshLODDetailLevel=MDL_Medium", "DecalStayScale=0.000000"
        };
        // Walks lines and changes in step. A line whose text before its first '=' equals the next
        // change's key is replaced, and the walk moves on. So the changes must follow the file's
        // key order, and LevelOfAnisotropy, listed twice, must be on two lines.
        var expected = (string[])original.Clone();
        int next = 0;
        for (int index = 0; index < expected.Length && next < changes.Length; index++)
            if (expected[index].Split('=')[0] == changes[next].Split('=')[0]) expected[index] = changes[next++];
        // Fails if any listed key was not met in that order.
        Assert.Equal(changes.Length, next);

        VideoProfile.Apply(copy, false);

        // No key is added (Coronas is listed but absent), and every other line, the unlisted key and
        // section with their cp1252 text among them, stays byte for byte.
        Assert.Equal(Windows1252.GetBytes(string.Join(Environment.NewLine, expected) + Environment.NewLine),
            File.ReadAllBytes(copy));
    }

    [Fact]
    public void UltraTakesTheLargestListedSizeThatFitsTheScreen()
    {
        var area = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
        // Heights, largest first. The width is always height*4/3, so 1080 gives 1440.
        var heights = new[] { 1440, 1200, 1080, 960, 864, 768, 600 };

        VideoProfile.Apply(copy, true);
        string[] lines = File.ReadAllLines(copy, Windows1252);
        string Value(string key) => lines.Single(line => line.StartsWith(key + "=")).Substring(key.Length + 1);

        int high = int.Parse(Value("WindowedViewportY"));
        Assert.Equal((high * 4 / 3).ToString(), Value("WindowedViewportX"));
        Assert.Equal(Value("WindowedViewportX"), Value("FullscreenViewportX"));
        Assert.Contains(high, heights);
        // 600 passes without the fit check.
        Assert.True(high == 600 || (high <= area.Height && high * 4 / 3 <= area.Width));
        // No larger listed height may also fit, so a 1920x1040 working area must give 960 by 1280,
        // since 1080 is too tall.
        Assert.DoesNotContain(heights, option => option > high && option <= area.Height && option * 4 / 3 <= area.Width);
        Assert.Equal("UltraHigh", Value("TextureDetailLightmap"));
        Assert.Equal("MDL_Ultra", Value("MeshLODDetailLevel"));
    }
}
