using System.Windows.Media;
using Jalralia.Core;

namespace Jalralia;

/// <summary>Which colour of a mark a control or the eyedropper sets: the stroke Colour or the Fill.</summary>
public enum ColourTarget { Stroke, Fill }

public static class AnnotationColours
{
    /// <summary>
    /// Fill keeps the colour string as given, while any other target parses it into a Color, which
    /// throws on text the converter cannot read.
    /// </summary>
    public static Mark Apply(Mark mark, string value, ColourTarget target)
    {
        if (target == ColourTarget.Fill) return mark with { Fill = value };
        return mark with { Colour = (Color)ColorConverter.ConvertFromString(value) };
    }
}
