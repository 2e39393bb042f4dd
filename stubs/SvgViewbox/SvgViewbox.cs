// Stand-in for the SharpVectors SvgViewbox control (not served by any registry here). It maps the same
// XML namespace to a SvgViewbox with a Source property, so the title bar's markup loads; it draws
// nothing, since an SVG renderer is not rebuilt here.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://sharpvectors.codeplex.com/svgc/", "SharpVectors.Converters")]

namespace SharpVectors.Converters;

public class SvgViewbox : Viewbox
{
    public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(
        nameof(Source), typeof(Uri), typeof(SvgViewbox), new PropertyMetadata(null));

    /// <summary>The SVG file to show; kept, never drawn.</summary>
    public Uri? Source
    {
        get => (Uri?)GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }
}
