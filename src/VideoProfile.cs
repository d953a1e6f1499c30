/// <summary>
/// Rewrites chosen settings in an INI-style configuration file for either a maximum or a reduced
/// quality profile. Apply builds a table of section to key to value, then walks the file's lines
/// and replaces only keys that already exist inside matching sections. Missing keys are not added,
/// and all other lines are kept as they are. The result goes to a temporary file, which
/// File.Replace then swaps in for the original.
/// </summary>
internal static class VideoProfile
{
    internal static void Apply(string path, bool maximum)
    {
        var area = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
        var baseSizes = new[] { 1440, 1200, 1080, 960, 864, 768, 600 };
        int baseSize = 600;
        // Maximum picks the largest 4:3 height that fits the primary screen's working area. For
        // example, a 1920x1040 area skips 1440, 1200 and 1080 as too tall and takes 960, giving
        // 1280x960. Without maximum, or if nothing fits, the size stays 800x600.
        if (maximum)
            foreach (var option in baseSizes)
                if (option <= area.Height && option * 4 / 3 <= area.Width)
                {
                    baseSize = option;
                    break;
                }
        int width = baseSize * 4 / 3;
        string wide = width.ToString(), high = baseSize.ToString();
        string quality = maximum ? "UltraHigh" : "High", enabled = maximum ? "True" : "False";
        var sections = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>>(System.StringComparer.OrdinalIgnoreCase);
        sections["WinDrv.WindowsClient"] = Values("WindowedViewportX", wide, "WindowedViewportY", high,
            "FullscreenViewportX", wide, "FullscreenViewportY", high, "MenuViewportX", "800", "MenuViewportY", "600",
            "StartupFullscreen", "False", "Decals", enabled, "DecoLayers", enabled, "Projectors", enabled,
            "Coronas", enabled, "NoDynamicLights", maximum ? "False" : "True", "WeatherEffects", enabled,
            "DrawDistanceLOD", maximum ? "1.000000" : "0.500000", "TextureDetailInterface", quality,
            "TextureDetailTerrain", quality, "TextureDetailWeaponSkin", quality, "TextureDetailPlayerSkin", quality,
            "TextureDetailWorld", quality, "TextureDetailRenderMap", quality,
            "TextureDetailLightmap", maximum ? "UltraHigh" : "Normal");
        foreach (var device in new[] { "D3DDrv.D3DRenderDevice", "D3D9Drv.D3D9RenderDevice" })
            sections[device] = Values("DetailTextures", enabled, "HighDetailActors", enabled,
                "SuperHighDetailActors", enabled, "UseTrilinear", "True", "Use16bit", "False",
                "Use16bitTextures", "False", "LevelOfAnisotropy", maximum ? "16" : "4", "Antialiasing", "0");
        sections["Engine.LevelInfo"] = Values("MeshLODDetailLevel", maximum ? "MDL_Ultra" : "MDL_Medium",
            "DecalStayScale", maximum ? "1.000000" : "0.000000");
        // The same code page 1252 is used to read and write the file, so its bytes are not
        // re-encoded differently.
        var encoding = System.Text.Encoding.GetEncoding(1252);
        var lines = System.IO.File.ReadAllLines(path, encoding);
        System.Collections.Generic.Dictionary<string, string> current = null;
        for (int index = 0; index < lines.Length; index++)
        {
            var line = lines[index].Trim();
            // Every header resets current. An unlisted section sets it to null through
            // TryGetValue, so the keys under that section are left untouched.
            if (line.StartsWith("[") && line.EndsWith("]"))
                sections.TryGetValue(line.Substring(1, line.Length - 2), out current);
            else if (current != null)
            {
                int separator = line.IndexOf('=');
                // Blank lines, lines without '=', and lines that start with '=' are skipped.
                if (separator < 1) continue;
                string key = line.Substring(0, separator).Trim();
                if (current.TryGetValue(key, out string value))
                    lines[index] = key + "=" + value;
            }
        }
        string temporary = path + ".tmp";
        System.IO.File.WriteAllLines(temporary, lines, encoding);
        // Because the new text is written fully before the swap, a failed write leaves the
        // original file intact.
        System.IO.File.Replace(temporary, path, null);
    }

    private static System.Collections.Generic.Dictionary<string, string> Values(params string[] items)
    {
        var result = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        // Items must alternate key and value. Add throws on a duplicate key.
        for (int index = 0; index < items.Length; index += 2)
            result.Add(items[index], items[index + 1]);
        return result;
    }
}
