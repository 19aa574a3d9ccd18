// Stand-in for the LiveChartsCore.SkiaSharpView.Maui package, which no registry here serves. It is a
// MAUI view that renders nothing itself: it hands what the page sets on to the served package's
// in-memory SKCartesianChart, sized from WidthRequest and HeightRequest. A host presses it at a pixel
// point (Press) and writes it to a PNG file (SaveImage) in place of a screen.
using LiveChartsCore.Drawing;
using LiveChartsCore.Kernel.Events;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView.SKCharts;
using Microsoft.Maui.Controls;

namespace LiveChartsCore.SkiaSharpView.Maui;

public class CartesianChart : View
{
    public static readonly BindableProperty SeriesProperty = BindableProperty.Create(nameof(Series), typeof(IEnumerable<ISeries>), typeof(CartesianChart),
        propertyChanged: (chart, _, value) => ((CartesianChart)chart).Chart.Series = (IEnumerable<ISeries>)value ?? []);
    public static readonly BindableProperty XAxesProperty = BindableProperty.Create(nameof(XAxes), typeof(IEnumerable<ICartesianAxis>), typeof(CartesianChart),
        propertyChanged: (chart, _, value) => ((CartesianChart)chart).Chart.XAxes = (IEnumerable<ICartesianAxis>)value ?? []);
    public static readonly BindableProperty YAxesProperty = BindableProperty.Create(nameof(YAxes), typeof(IEnumerable<ICartesianAxis>), typeof(CartesianChart),
        propertyChanged: (chart, _, value) => ((CartesianChart)chart).Chart.YAxes = (IEnumerable<ICartesianAxis>)value ?? []);
    public static readonly BindableProperty SectionsProperty = BindableProperty.Create(nameof(Sections), typeof(IEnumerable<CoreSection>), typeof(CartesianChart),
        propertyChanged: (chart, _, value) => ((CartesianChart)chart).Chart.Sections = (IEnumerable<CoreSection>)value ?? []);

    public IEnumerable<ISeries> Series { get => (IEnumerable<ISeries>)GetValue(SeriesProperty); set => SetValue(SeriesProperty, value); }
    public IEnumerable<ICartesianAxis> XAxes { get => (IEnumerable<ICartesianAxis>)GetValue(XAxesProperty); set => SetValue(XAxesProperty, value); }
    public IEnumerable<ICartesianAxis> YAxes { get => (IEnumerable<ICartesianAxis>)GetValue(YAxesProperty); set => SetValue(YAxesProperty, value); }
    public IEnumerable<CoreSection> Sections { get => (IEnumerable<CoreSection>)GetValue(SectionsProperty); set => SetValue(SectionsProperty, value); }
    public TooltipPosition TooltipPosition { get => Chart.TooltipPosition; set => Chart.TooltipPosition = value; }

    /// <summary>
    /// The in-memory chart that stands where the screen would be.
    /// </summary>
    public SKCartesianChart Chart { get; } = new();

    public event ChartPointsHandler DataPointerDown;

    /// <summary>
    /// A press at pixel x, y: raises DataPointerDown with the points drawn there.
    /// </summary>
    public void Press(double x, double y)
    {
        Draw();
        DataPointerDown?.Invoke(Chart, Chart.GetPointsAt(new LvcPointD(x, y), FindingStrategy.Automatic, FindPointFor.PointerDownEvent));
    }

    public void SaveImage(string path)
    {
        Draw();
        Chart.SaveImage(path);
    }

    private void Draw()
    {
        Chart.Width = (int)WidthRequest;
        Chart.Height = (int)HeightRequest;
        using var image = Chart.GetImage();
    }
}
