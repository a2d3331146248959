using System.Xml.Serialization;
using OBVERA.Core.SongTagging;
using SkiaSharp;

namespace OBVERA.LocalTools.DlcImageOperations;

/// <summary>
/// A .tagtheme file as the theme designer writes it: an &lt;OBVERATaggerTheme&gt; with a badge for
/// songs with dynamic difficulty (DD) and one for songs without (NDD).
/// </summary>
[XmlRoot("OBVERATaggerTheme")]
public class TagTheme
{
    private static XmlSerializer? serializer;

    [XmlElement("DD")]
    public TagThemeBadge? DD { get; set; }

    [XmlElement("NDD")]
    public TagThemeBadge? NDD { get; set; }

    /// <summary>
    /// The &lt;Draw xsi:type="..."&gt; steps resolve to the DrawInstruction classes TagThemeRegistar
    /// collects.
    /// </summary>
    public static TagTheme Load(string path)
    {
        if (serializer is null)
        {
            TagThemeRegistar.OBVERA_INIT();
            serializer = new XmlSerializer(typeof(TagTheme), TagThemeRegistar.DRAW_TYPES);
        }

        using var stream = File.OpenRead(path);
        return (TagTheme)serializer.Deserialize(stream)!;
    }
}

/// <summary>
/// A drawing placed at pos ("x,y") on the album art.
/// </summary>
public class TagThemeBadge
{
    [XmlAttribute("pos")]
    public string Pos { get; set; } = "0,0";

    public TagThemeDrawing Drawing { get; set; } = new();

    /// <summary>
    /// Draws the steps in order on a layer of the drawing's size, clipped to it, then lays that
    /// layer over <paramref name="image"/> at Pos.
    /// </summary>
    public void DrawOn(SKBitmap image)
    {
        var pos = DrawInstruction.GetRect(Pos);
        var size = DrawInstruction.GetRect(Drawing.Size);
        // A size of -1 (or 0) reaches to the image's right or bottom edge.
        int width = size.X > 0 ? size.X : image.Width - pos.X;
        int height = size.Y > 0 ? size.Y : image.Height - pos.Y;
        if (width <= 0 || height <= 0)
            return;

        using var layer = ImageExtensions.CreateImage(width, height);
        foreach (var instruction in Drawing.Instructions)
            instruction.Draw(layer, image, 0, 0, width, height);

        using var canvas = new SKCanvas(image);
        canvas.DrawBitmap(layer, pos.X, pos.Y);
    }
}

/// <summary>
/// The badge's steps and its size ("width,height"; -1 for as far as the image goes).
/// </summary>
public class TagThemeDrawing : DrawInstructions
{
    [XmlAttribute("size")]
    public string Size { get; set; } = "-1,-1";
}
