/*
 * Draws bold text as geometry: first an outline with a round-joined ink pen, then the Fill brush
 * over the same shape. Every property carries both the measure and render flags, so any change
 * measures the element again and redraws it. Format builds the text afresh from the current values
 * each time, so measuring and drawing always agree on its size.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Dralevex.Launcher.Controls;

/// <summary>Bold text filled with Fill and outlined in ink, StrokeThickness wide.</summary>
public sealed class OutlinedText : FrameworkElement
{
    private const FrameworkPropertyMetadataOptions Looks =
        FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender;

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(OutlinedText), new FrameworkPropertyMetadata("", Looks));

    public static readonly DependencyProperty FontFamilyProperty =
        TextElement.FontFamilyProperty.AddOwner(typeof(OutlinedText), new FrameworkPropertyMetadata(Assets.Display, Looks));

    public static readonly DependencyProperty FontSizeProperty =
        TextElement.FontSizeProperty.AddOwner(typeof(OutlinedText), new FrameworkPropertyMetadata(22.0, Looks));

    public static readonly DependencyProperty StrokeThicknessProperty =
        DependencyProperty.Register(nameof(StrokeThickness), typeof(double), typeof(OutlinedText), new FrameworkPropertyMetadata(4.0, Looks));

    public static readonly DependencyProperty FillProperty =
        DependencyProperty.Register(nameof(Fill), typeof(Brush), typeof(OutlinedText), new FrameworkPropertyMetadata(Brushes.White, Looks));

    public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }

    public FontFamily FontFamily { get => (FontFamily)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }

    public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }

    public double StrokeThickness { get => (double)GetValue(StrokeThicknessProperty); set => SetValue(StrokeThicknessProperty, value); }

    public Brush Fill { get => (Brush)GetValue(FillProperty); set => SetValue(FillProperty, value); }

    /// <summary>
    /// A null Text draws as empty. The weight is always bold, and PixelsPerDip comes from this
    /// element's current DPI so that the glyphs match the screen scale.
    /// </summary>
    private FormattedText Format() => new(Text ?? "", CultureInfo.CurrentUICulture, FlowDirection,
        new Typeface(FontFamily, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal), FontSize, Fill,
        VisualTreeHelper.GetDpi(this).PixelsPerDip);

    protected override Size MeasureOverride(Size availableSize)
    {
        FormattedText t = Format();
        // Adds the stroke once to each dimension, because half of the pen lies outside the glyph
        // edge on each side: 100 by 30 text with a stroke of 4 measures 104 by 34.
        return new Size(t.WidthIncludingTrailingWhitespace + StrokeThickness, t.Height + StrokeThickness);
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Shifting the origin by half the stroke keeps the outer half of the pen inside the
        // measured box; a stroke of 4 gives the origin (2, 2).
        Geometry g = Format().BuildGeometry(new Point(StrokeThickness / 2, StrokeThickness / 2));
        // The outline is drawn first and the fill over it, so the stroke only shows outside the letters.
        dc.DrawGeometry(null, new Pen(new SolidColorBrush(Assets.Ink), StrokeThickness) { LineJoin = PenLineJoin.Round }, g);
        dc.DrawGeometry(Fill, null, g);
    }
}
