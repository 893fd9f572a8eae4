/*
 * One-way WPF value converters: one turns a byte count into size text, the other turns an icon or
 * SVG markup into an image source. Converters exposes one lazily created shared instance of each.
 * SVG strings go to SvgPathToDrawingParser, which builds a DrawingGroup from the <path> elements
 * it finds.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Drawing;
using System.Windows.Media.Effects;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Extensions;
using Brush = System.Windows.Media.Brush;

namespace GalreRo.RemoteCoreSDK.Viewer.WPF.Converters;

internal static class Converters
{
    private static readonly Lazy<SizeToFileSizeStringConverter> SizeToFileSizeStringLazy = new(() => new SizeToFileSizeStringConverter());
    public static SizeToFileSizeStringConverter SizeToFileSizeString => SizeToFileSizeStringLazy.Value;

    private static readonly Lazy<IconToImageSourceConverter> IconToImageSourceLazy = new(() => new IconToImageSourceConverter());
    public static IconToImageSourceConverter IconToImageSource => IconToImageSourceLazy.Value;
}

internal class IconToImageSourceConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Checking for Drawing.Icon properties
        if (value is Icon icon)
        {
            BitmapSource result = Imaging.CreateBitmapSourceFromHIcon(
                icon.Handle,
                new Int32Rect(0, 0, icon.Width, icon.Height),
                BitmapSizeOptions.FromEmptyOptions());
            // Freezing makes the bitmap read-only, so it can be handed to bindings on other
            // threads.
            result.Freeze();
            return result;
        }
        if (value is string svgPath)
        {
            // Converting simple SVG content to a drawing (only <path> 'd' and 'fill' attributes are supported)
            return new DrawingImage(SvgPathToDrawingParser.Parse(svgPath));
        }

        return null;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

public static class SvgPathToDrawingParser
{
    /// <summary>
    /// Markup is matched with regular expressions rather than an XML parser. Group 1 captures
    /// everything between '&lt;path' and '&gt;', which may include the trailing '/' of a
    /// self-closing tag.
    /// </summary>
    private static readonly Regex PathTagRegex = new("<path\\s+([^>]*)>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// The \b stops attributes such as 'id' from matching. The quoted value cannot contain either
    /// quote character, so the value ends at the first quote.
    /// </summary>
    private static readonly Regex DAttrRegex = new("\\bd\\s*=\\s*[\"']([^\"']*)[\"']", RegexOptions.Compiled);
    private static readonly Regex FillAttrRegex = new("\\bfill\\s*=\\s*[\"']([^\"']*)[\"']", RegexOptions.Compiled);

    public static DrawingGroup Parse(string svgContent)
    {
        var drawingGroup = new DrawingGroup();
        if (string.IsNullOrWhiteSpace(svgContent)) return drawingGroup;

        foreach (Match match in PathTagRegex.Matches(svgContent))
        {
            string attrs = match.Groups[1].Value;

            Match dMatch = DAttrRegex.Match(attrs);
            if (!dMatch.Success) continue;

            string pathData = dMatch.Groups[1].Value;

            Match fillMatch = FillAttrRegex.Match(attrs);
            // A missing fill becomes null, which ParseBrush turns into no brush, so the shape is
            // drawn unfilled.
            string fillColor = fillMatch.Success ? fillMatch.Groups[1].Value : null;

            Geometry geometry = ParseGeometry(pathData);
            Brush brush = ParseBrush(fillColor);

            var geometryDrawing = new GeometryDrawing
            {
                Geometry = geometry,
                Brush = brush
            };

            drawingGroup.Children.Add(geometryDrawing);
        }

        return drawingGroup;
    }

    private static Geometry ParseGeometry(string d)
    {
        // Uses WPF path-markup syntax; malformed data makes Geometry.Parse throw, and the
        // exception passes up through Parse and the converter.
        return Geometry.Parse(d);
    }

    private static Brush ParseBrush(string color)
    {
        if (string.IsNullOrWhiteSpace(color) || color.Equals("none", StringComparison.OrdinalIgnoreCase))
            return null;

        // BrushConverter accepts named colours and hex forms such as #FF0000; text it cannot read
        // throws rather than falling back.
        return (Brush)new BrushConverter().ConvertFromString(color);
    }
}

internal class SizeToFileSizeStringConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only long values convert: an int size of 1024 falls through and shows an empty string.
        if (value is long size)
        {
            return size.ToFileSizeString();
        }

        return string.Empty;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
