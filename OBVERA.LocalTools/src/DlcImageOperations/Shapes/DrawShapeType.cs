using System.Xml.Serialization;

namespace OBVERA.LocalTools.DlcImageOperations.Shapes;

/// <summary>
/// How a shape is drawn, written as the theme's type="fill" or type="outline".
/// </summary>
public enum DrawShapeType
{
    [XmlEnum("fill")]
    Fill,

    [XmlEnum("outline")]
    Outline
}
