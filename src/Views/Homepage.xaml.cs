/*
 * Hosts a chart page whose MainViewModel is created once and disposed whenever the page
 * disappears. When the chart is pressed, it shows the time and price of the pressed point as a
 * tooltip, marks only that hourly entry as selected and redraws the chart. After two seconds it
 * clears all of this, unless a newer press has taken over.
 */
namespace EnergyPrices.Views;

using EnergyPrices.Models;
using EnergyPrices.ViewModels;
using LiveChartsCore.Kernel;
using LiveChartsCore.Kernel.Events;
using LiveChartsCore.Kernel.Sketches;

public partial class Homepage : ContentPage
{
    /// <summary>
    /// The latest pressed point; each handler checks it after its delay.
    /// </summary>
    private ChartPoint? _highlightedPoint;

    public Homepage()
    {
        this.InitializeComponent();
        this.BindingContext = new MainViewModel();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        // The view model is disposed when the page disappears, so its hourly refresh starts
        // again here.
        if (BindingContext is MainViewModel viewModel)
        {
            viewModel.ScheduleHourlyRefresh();
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        if (BindingContext is IDisposable viewModel)
        {
            viewModel.Dispose();
        }
    }

    private async void CartesianChart_DataPointerDown(IChartView chart, IEnumerable<ChartPoint> points)
    {
        var point = points?.FirstOrDefault();
        if (point == null) return;
        if (this.BindingContext is not MainViewModel viewModel) return;
        PageData pageData = viewModel.PageData[0];
        int index = point.Index;
        // The point's index doubles as the ElectricityData index, so presses outside that list are
        // ignored.
        if (index < 0 || index >= viewModel.ElectricityData.Count) return;
        _highlightedPoint = point;
        var time = viewModel.ElectricityData[index].Datetime.ToString("HH:mm");
        double sel_price = viewModel.ElectricityData[index].Price;
        // A price of 0.12345 shows as €0.123.
        pageData.TooltipText = $"⏰ {time} - 💰 €{sel_price:0.000}";
        pageData.IsTooltipVisible = true;
        //Set IsSelected property for menu item hilighting
        foreach (EnergyPrice e in viewModel.ElectricityData)
        {
            e.IsSelected = false;
        }
        viewModel.ElectricityData[index].IsSelected = true;
        viewModel.Update_E_Chart(pageData);
        //refresh binding context
        viewModel.OnPropertyChanged(nameof(viewModel.ElectricityData));
        viewModel.OnPropertyChanged(nameof(viewModel.PageData));
        await Task.Delay(2000); // display for 2s
        // A later press keeps its own tooltip for its own 2s.
        if (_highlightedPoint != point) return;
        pageData.IsTooltipVisible = false;
        viewModel.ElectricityData[index].IsSelected = false;
        viewModel.Update_E_Chart(pageData);
        viewModel.OnPropertyChanged(nameof(viewModel.ElectricityData));
        viewModel.OnPropertyChanged(nameof(viewModel.PageData));
    }
}
