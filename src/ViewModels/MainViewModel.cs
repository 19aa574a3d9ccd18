/*
 * Loads electricity and gas prices over HTTP into observable collections and turns them into the
 * two page entries a MAUI view binds to. Element 0 of PageData is electricity and element 1 is
 * gas. Each fetch sets a price, a colour band, a unit and a status line, and the electricity fetch
 * also rebuilds a bar chart. The constructor starts one fetch and then a schedule that fetches
 * again at every full hour in Amsterdam time. ElectricityData holds either today's or tomorrow's
 * prices, and CurrentDay on element 0 records which one, so the tomorrow and refresh commands know
 * which way to switch.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using Microsoft.Maui.Graphics;
using EnergyPrices.Models;
using System.ComponentModel;
using LiveChartsCore;
using SkiaSharp;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using System.Windows.Input;

namespace EnergyPrices.ViewModels;

/// <summary>
/// View model shared by the price pages; it raises PropertyChanged for its own properties and owns
/// the refresh timer it releases in Dispose.
/// </summary>
public class MainViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Holds whichever day is on screen, today or tomorrow; the chart, the cheap-block search and
    /// the min/max properties all read it through ElectricityData.
    /// </summary>
    private ObservableCollection<EnergyPrice> _elektricityData;
    private ObservableCollection<EnergyPrice> _gasData;
    private ObservableCollection<PageData> _pageData;
    /// <summary>
    /// Created only after the first full-hour wait has finished, so it stays null until then.
    /// </summary>
    private Timer _refreshTimer;
    /// <summary>
    /// Cancels the pending full-hour wait; it is replaced on each call to ScheduleHourlyRefresh.
    /// </summary>
    private CancellationTokenSource _scheduleCancellation;
    private bool _isRefreshing;
    
    private string _ButtonTomorrowTitle;
    // Scheme and host of the price server; ENERGYPRICES_URL points the app at another one.
    private readonly string _serverUrl = Environment.GetEnvironmentVariable("ENERGYPRICES_URL") ?? "https://energyprices.evvira.nl";
    
    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// PageData must exist before the fetch starts, because the fetch methods write PageData[0] and
    /// PageData[1] by index. The fetch and the schedule are not awaited, so the constructor returns
    /// before any prices arrive, and the commands are assigned after both have started.
    /// </summary>
    public MainViewModel()
    {
        _pageData = new ObservableCollection<PageData>
        {
            new PageData { ActualPrice = 0, Title = "💡 Elektriciteit vandaag💡" },
            new PageData { ActualPrice = 0, Title = "🔥 Gas vandaag 🔥" }
        };
        getEnergyDataAsync();
        ScheduleHourlyRefresh();
        // Initialize commands
        RefreshCommand = new Command(OnRefresh);
        TomorrowCommand = new Command(OnTommorow);

    }
    /// <summary>
    /// Waits until the next full hour, fetches once, and then starts a timer with a due time of
    /// zero and a one-hour period, so its first tick runs at once and later ticks run hourly. If
    /// the token is cancelled during the wait, Task.Delay throws and the method ends without a
    /// timer.
    /// </summary>
    public async Task ScheduleHourlyRefresh()
    {
        // A new schedule replaces a pending one, and Dispose cancels it.
        _scheduleCancellation?.Cancel();
        _scheduleCancellation = new CancellationTokenSource();
        var cancellation = _scheduleCancellation.Token;
        // The hourly ticks come on a thread-pool thread and are handed to the UI thread that
        // scheduled them.
        var dispatcher = Dispatcher.GetForCurrentThread();
        // Calculate time until next full hour
        var timeZone = TimeZoneInfo.FindSystemTimeZoneById("Europe/Amsterdam");
        var localTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, timeZone);
        // Rounds up to the next full hour: at 14:37:20.500, adding 23 minutes gives 15:00:20.500,
        // and removing the seconds and milliseconds gives 15:00:00.000, a delay of 22:39.5. At
        // exactly 14:00:00.000 the delay is a full hour.
        var nextHour = localTime.AddMinutes(60 - localTime.Minute).AddSeconds(-localTime.Second).AddMilliseconds(-localTime.Millisecond);

        var delay = nextHour - localTime; // Wait until full hour

        await Task.Delay(delay, cancellation); // Wait until next full hour

        // First update at the full hour
        await getEnergyDataAsync();
        // This is checked after the fetch, so a cancel that arrives while the fetch is running
        // still stops the timer from being installed.
        if (cancellation.IsCancellationRequested) return;

        // Set up recurring timer to run every hour
        _refreshTimer?.Dispose();
        // The timer callback runs on a thread-pool thread, so each tick sends the fetch to the
        // dispatcher captured before the first await.
        _refreshTimer = new Timer(_ => dispatcher.Dispatch(() => getEnergyDataAsync()), null, TimeSpan.Zero, TimeSpan.FromHours(1));
    }
    /// <summary>
    /// Fetches electricity first and then gas. Each method catches its own HTTP and parsing
    /// failures, so a failed gas request leaves the electricity page as it was.
    /// </summary>
    public async Task getEnergyDataAsync()
    {
        await getElectricity();
        await getGas();
    }
    /// <summary>
    /// Replaces ElectricityData with today's list, then takes the price whose Datetime hour equals
    /// the current Amsterdam hour. It resets element 0 to the today state and rebuilds the chart.
    /// On failure the earlier data stays, and only the status line and background change.
    /// </summary>
    private async Task getElectricity()
    {
        using var httpClient = new HttpClient();
        httpClient.DefaultRequestHeaders.Add("Origin", "https://energy.evvira.nl");

        string url = $"{_serverUrl}/endpoint/energy/ne";
        try
        {
            string response = await httpClient.GetStringAsync(url);
            var data = JsonSerializer.Deserialize<List<EnergyPrice>>(response);
            ElectricityData = new ObservableCollection<EnergyPrice>(data ?? new List<EnergyPrice>());

            // Get the current time in Dutch timezone
            var timeZone = TimeZoneInfo.FindSystemTimeZoneById("Europe/Amsterdam");
            var localTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, timeZone);
            int currentHour = localTime.Hour;

            // At 14:37 local time this takes the first entry whose Datetime.Hour is 14, with no
            // time-zone conversion of the entry. If no entry matches, or the list is empty, the
            // price is 0.
            double electricity = ElectricityData.FirstOrDefault(e => e.Datetime.Hour == currentHour)?.Price ?? 0;
            PageData[0].ActualPrice = electricity;
            PageData[0].Title = "💡 Elektriciteit vandaag💡";
            PageData[0].Unit = "ct/kWh";
            // The bands are: below 0.2 green with white text, below 0.25 yellow, below 0.30
            // orange, and red otherwise, with black text in every band except green. For example,
            // 0.27 gives orange with black text.
            PageData[0].BackgroundColor = electricity < 0.2 ? Colors.Green :
                electricity < 0.25 ? Colors.Yellow :
                electricity < 0.30 ? Colors.Orange : Colors.Red;
            PageData[0].ForegroundColor = electricity < 0.2 ? Colors.White :
                electricity < 0.25 ? Colors.Black :
                electricity < 0.30 ? Colors.Black : Colors.Black;
            PageData[0].StatusMessage = $"Laatste update: {localTime:HH:mm}";
            OnPropertyChanged(nameof(PageData));
            // OnTommorow and OnRefresh read this value to decide which day to switch to.
            PageData[0].CurrentDay=Models.PageData.e_current.today;

            // The button title and the day state are set together, so the button always offers the
            // opposite of the current view.
            ButtonTomorrowTitle = "⚡ toon elektrictiteit morgen ⚡";
            Update_E_Chart(PageData[0]);
        }
        catch (Exception)
        {
            PageData[0].StatusMessage = "⚠️ Elektraprijs niet beschikbaar";
            PageData[0].BackgroundColor = Colors.DarkRed;
        }
    }
    /// <summary>
    /// Swaps ElectricityData for tomorrow's list and marks element 0 as tomorrow with a gray
    /// background. ActualPrice and StatusMessage are left unchanged, so they still show today's
    /// current-hour values.
    /// </summary>
    private async Task getElectricityTomorrow()
    {
        using var httpClient = new HttpClient();
        httpClient.DefaultRequestHeaders.Add("Origin", "https://energy.evvira.nl");

        string url = $"{_serverUrl}/endpoint/tomorrow";
        try
        {
            string response = await httpClient.GetStringAsync(url);
            var data = JsonSerializer.Deserialize<List<EnergyPrice>>(response);
            // Until tomorrow's prices are published the list is empty: today's view stays and says
            // they are not available.
            if (data == null || data.Count == 0) throw new InvalidOperationException("No prices for tomorrow");
            ElectricityData = new ObservableCollection<EnergyPrice>(data ?? new List<EnergyPrice>());

            PageData[0].Title = "💡 Elektriciteit morgen💡";
            OnPropertyChanged(nameof(PageData));

            PageData[0].CurrentDay = Models.PageData.e_current.tomorrow;
            PageData[0].BackgroundColor = Colors.Gray;
            ButtonTomorrowTitle = "⚡ terug naar vandaag ⚡";
            Update_E_Chart(PageData[0]);
        }
        catch (Exception)
        {
            PageData[0].StatusMessage = "⚠️ Elektraprijs niet beschikbaar";
            PageData[0].BackgroundColor = Colors.DarkRed;
        }
    }
    
    /// <summary>
    /// Fills element 1 from the gas list. It takes the first entry's price instead of matching the
    /// hour, and it never changes the title set in the constructor. The gas list is not charted.
    /// </summary>
    private async Task getGas()
    {
        using var httpClient = new HttpClient();
        httpClient.DefaultRequestHeaders.Add("Origin", "https://energy.evvira.nl");

        string url = $"{_serverUrl}/endpoint/energy/gas/ne";
        try
        {
            string response = await httpClient.GetStringAsync(url);
            var data = JsonSerializer.Deserialize<List<EnergyPrice>>(response);
            GasData = new ObservableCollection<EnergyPrice>(data ?? new List<EnergyPrice>());

            double gas = GasData.FirstOrDefault()?.Price ?? 0;
            PageData[1].ActualPrice = gas;
            PageData[1].Unit = "ct/m3";
            // The bands are: below 1 green with white text, below 1.2 yellow, below 1.5 orange,
            // and red otherwise. For example, 1.3 gives orange with black text.
            PageData[1].BackgroundColor = gas < 1 ? Colors.Green : gas < 1.2 ? Colors.Yellow : gas < 1.5 ? Colors.Orange : Colors.Red;
            PageData[1].ForegroundColor = gas < 1 ? Colors.White : gas < 1.2 ? Colors.Black : gas < 1.5 ? Colors.Black : Colors.Black;
            
            // Get the current time in Dutch timezone
            var timeZone = TimeZoneInfo.FindSystemTimeZoneById("Europe/Amsterdam");
            var localTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, timeZone);
            PageData[1].StatusMessage = $"Laatste update: {localTime:HH:mm}";

            OnPropertyChanged(nameof(PageData));
        }
        catch (Exception)
        {
            PageData[1].StatusMessage = "⚠️ Gasprijs niet beschikbaar";
            PageData[1].BackgroundColor = Colors.DarkRed;
        }
    }
    
    
    public ObservableCollection<EnergyPrice> ElectricityData
    {
        get => _elektricityData;
        // The setter raises a change even when the same instance is assigned again; the fetch
        // methods always assign a new collection.
        set
        {
            _elektricityData = value;
            OnPropertyChanged(nameof(ElectricityData));
        }
    }

    public ObservableCollection<EnergyPrice> GasData
    {
        get => _gasData;
        set
        {
            _gasData = value;
            OnPropertyChanged(nameof(GasData));
        }
    }
    public ObservableCollection<PageData> PageData
    {
        get => _pageData;
        set
        {
            _pageData = value;
            OnPropertyChanged(nameof(PageData));
        }
    }

    /// <summary>
    /// These need a loaded, non-empty ElectricityData, because LINQ Min and Max on an empty double
    /// sequence throw InvalidOperationException.
    /// </summary>
    public double LowestElektraPrice => ElectricityData.Min(x => x.Price);
    public double MaxElektraPrice => ElectricityData.Max(x => x.Price);
    public string ButtonTomorrowTitle {
        get => _ButtonTomorrowTitle;
        set
        {
            _ButtonTomorrowTitle = value;
            OnPropertyChanged(nameof(ButtonTomorrowTitle));
        }
    }

    /// <summary>
    /// Finds the index of the current hour (or -1), computes the cheap threshold, finds the best
    /// cheap block, rebuilds the bar chart and writes the block label. With non-empty data the
    /// threshold is one of the prices, so at least one block is found.
    /// </summary>
    public void Update_E_Chart(PageData p)
    {
        // Get the current time in Dutch timezone
        var timeZone = TimeZoneInfo.FindSystemTimeZoneById("Europe/Amsterdam");
        var localTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, timeZone);
        int currentHour = localTime.Hour;
        int currentTimeIndex = ElectricityData
            .Select((value, idx) => new { value, idx }) // Attach index
            .FirstOrDefault(x => x.value.Datetime.Hour == currentHour)?.idx ?? -1; // Get index

        double priceThreshold = CalculateDynamicThreshold(ElectricityData); // 25th percentile
        (int bestStartIndex, int bestLength) = FindBestCheapBlock(ElectricityData, priceThreshold);
        
        create_bar_chart(p, currentTimeIndex, bestStartIndex, bestLength);

        if (bestStartIndex != -1)
        {
            string start = ElectricityData[bestStartIndex].Datetime.ToString("HH:mm");
            // The end of the block is the time of the entry just after it. With 24 hourly entries
            // from 00:00 and a block at indexes 2 to 5, the end is entry 6, so 06:00. A block at
            // indexes 20 to 23 runs to the end of the list, so its end is 23:00 plus one hour,
            // shown as 00:00.
            string end = bestStartIndex + bestLength < ElectricityData.Count
                ? ElectricityData[bestStartIndex + bestLength].Datetime.ToString("HH:mm")
                : ElectricityData[bestStartIndex + bestLength - 1].Datetime.AddHours(1).ToString("HH:mm");

            p.GoedkoopsteBlokLabel = $"Goedkoopst tussen: {start} - {end}";
        }
        else
        {
            p.GoedkoopsteBlokLabel = string.Empty;
        }
        p.ShowGraph = true;
        OnPropertyChanged(nameof(Models.PageData.Series));
        OnPropertyChanged(nameof(Models.PageData.XAxes));
        OnPropertyChanged(nameof(Models.PageData.YAxes));
    }
    /// <summary>
    /// Builds a single blue line of prices with a Y axis starting at 0. When the current hour is
    /// known, it adds a vertical marker at that index (transparent in the tomorrow view) and a pale
    /// green band with green edges over the cheap block. The edges sit half a unit outside the
    /// block, so a block from index 2 with length 4 is shaded from 1.5 to 5.5.
    /// </summary>
    private void create_line_chart(PageData p, int currentTimeIndex, int bestStartIndex, int bestLength)
    {
        p.Series = new ISeries[]
        {
            new LineSeries<double>
            {
                Values = ElectricityData.Select(x => x.Price).ToArray(),
                Fill = null,
                GeometrySize = 6,
                GeometryStroke = null,
                GeometryFill = null,
                Stroke = new SolidColorPaint { Color = SKColors.Blue, StrokeThickness = 2 }
            }
        };
        p.XAxes = new Axis[]
        {
            new Axis {
                Labels = ElectricityData.Select(x => x.Datetime.ToString("HH:mm")).ToArray(),
                LabelsRotation = 90,
                TextSize = 10,
                LabelsPaint =getLabelColor()
            }
        };
        p.YAxes = new Axis[]
        {
            new Axis
            {
                MinLimit = 0,
                MaxLimit = ElectricityData.Max(x => x.Price) + 0.1,
                TextSize = 10,
                LabelsPaint = getLabelColor()
            }
        };
        if (currentTimeIndex!=-1)
        {
            p.Sections = new List<RectangularSection>
            {
                new RectangularSection {
                    Xi = currentTimeIndex,
                    Xj = currentTimeIndex,
                    Stroke = (PageData[0].CurrentDay==Models.PageData.e_current.tomorrow)?(new SolidColorPaint { Color = SKColors.Transparent, StrokeThickness = 0 }):(getStrokeColorForCurrentTime())
                },
                new RectangularSection {
                    Xi = bestStartIndex - 0.5,
                    Xj = bestStartIndex + bestLength - 0.5, 
                    Fill = new SolidColorPaint { Color = SKColors.LightGreen.WithAlpha(50), StrokeThickness = 0 }
                },
                new RectangularSection {
                    Xi = bestStartIndex - 0.5,
                    Xj = bestStartIndex - 0.5, 
                    Stroke = new SolidColorPaint { Color = SKColors.Green, StrokeThickness = 3 }
                },
                new RectangularSection {
                    Xi = bestStartIndex + bestLength - 0.5,
                    Xj = bestStartIndex + bestLength - 0.5, 
                    Stroke = new SolidColorPaint { Color = SKColors.Green, StrokeThickness = 3 }
                }
                
            };
        }
        else
        {
            p.Sections = null;
        }
        
    }
    /// <summary>
    /// Splits the prices into three arrays of equal length, one slot per hour, where each hour
    /// holds its price in exactly one array and NaN in the other two. IgnoresBarPosition lets the
    /// three series draw in the same slot rather than side by side. A selected hour takes priority
    /// over the cheap block. When bestStartIndex is -1 and the length is 0, the cheap range is
    /// empty, so no bar is green.
    /// </summary>
    private void create_bar_chart(PageData p, int currentTimeIndex, int bestStartIndex, int bestLength)
    {
        var normalPrices = new List<double>();
        var cheapPrices = new List<double>();
        var selectedPrices = new List<double>();

        for (int i = 0; i < ElectricityData.Count; i++)
        {
            var price = ElectricityData[i];

            if (price.IsSelected)
            {
                // User-selected hours (Yellow)
                selectedPrices.Add(price.Price);
                normalPrices.Add(double.NaN);
                cheapPrices.Add(double.NaN);
            }
            else if (i >= bestStartIndex && i < bestStartIndex + bestLength)
            {
                // Cheapest block (Light Green)
                cheapPrices.Add(price.Price);
                normalPrices.Add(double.NaN);
                selectedPrices.Add(double.NaN);
            }
            else
            {
                // Normal hours (Blue)
                normalPrices.Add(price.Price);
                cheapPrices.Add(double.NaN);
                selectedPrices.Add(double.NaN);
            }
        }

        // Define the series
        p.Series = new ISeries[]
        {
            new ColumnSeries<double>
            {
                Values = normalPrices.ToArray(),
                Fill = new SolidColorPaint(SKColors.Blue),
                MaxBarWidth = 10,
                Stroke = null,
                IgnoresBarPosition = true
            },
            new ColumnSeries<double>
            {
                Values = cheapPrices.ToArray(),
                Fill = new SolidColorPaint(SKColors.LightGreen.WithAlpha(150)),
                MaxBarWidth = 10,
                Stroke = null,
                IgnoresBarPosition = true
            },
            new ColumnSeries<double>
            {
                Values = selectedPrices.ToArray(),
                Fill = new SolidColorPaint(SKColors.Yellow),
                MaxBarWidth = 10,
                Stroke = null,
                IgnoresBarPosition = true
            }
        };

        // Define the X-Axis (Time Labels)
        p.XAxes = new Axis[]
        {
            new Axis
            {
                Labels = ElectricityData.Select(x => x.Datetime.ToString("HH:mm")).ToArray(),
                LabelsRotation = 90,
                TextSize = 10,
                UnitWidth = 1,
                LabelsPaint = getLabelColor()
            }
        };
        // Define the Y-Axis (Prices)
        p.YAxes = new Axis[]
        {
            new Axis
            {
                // The axis pads 0.1 below the lowest price and 0.1 above the highest price, so
                // negative prices stay visible.
                MinLimit = ElectricityData.Min(x => x.Price) - 0.1,
                MaxLimit = ElectricityData.Max(x => x.Price) + 0.1,
                TextSize = 10,
                LabelsPaint = getLabelColor(),
                Labeler = (value) => $"€{value:0.00}"
            }
        };
    }
    /// <summary>
    /// Colours the current-hour marker WhiteSmoke when today's current price is 0.3 or more, which
    /// is the red page band, and red below that.
    /// </summary>
    private SolidColorPaint getStrokeColorForCurrentTime()
    {
        var p = new SolidColorPaint
        {
            StrokeThickness = 2
        };

        if (PageData[0].ActualPrice >= 0.3)
        {
            p.Color = SKColors.WhiteSmoke;
        }
        else
        {
            p.Color = SKColors.Red;
        }

        return p;
    }
    /// <summary>
    /// Uses WhiteSmoke labels below 0.2, matching the white text of the green band, and black
    /// otherwise. It reads today's ActualPrice even in the tomorrow view, because that price is not
    /// replaced there.
    /// </summary>
    private SolidColorPaint getLabelColor()
    {
        var p = new SolidColorPaint
        {
        };
        if (PageData[0].ActualPrice < .2)
        {
            p.Color = SKColors.WhiteSmoke;
        }
        else
        {
            p.Color = SKColors.Black;
        }

        return p;
    }
  
    /// <summary>
    /// Returns the price at the index floor(percentile × count) in ascending order. With 24 prices
    /// the index is 6, which is the seventh cheapest price. With 3 prices the index is 0, which is
    /// the minimum. The clamp only matters for a percentile of 1 or more. An empty or null list
    /// gives 0.
    /// </summary>
    private double CalculateDynamicThreshold(IList<EnergyPrice> data, double percentile = 0.25)
    {
        if (data == null || data.Count == 0) return 0;

        // Extract prices and sort them
        var sortedPrices = data.Select(x => x.Price).OrderBy(x => x).ToList();
        int index = (int)(percentile * sortedPrices.Count);

        // Ensure index is within valid bounds
        if (index >= sortedPrices.Count) index = sortedPrices.Count - 1;

        return sortedPrices[index]; // Dynamic cheap threshold
    }

    /// <summary>
    /// Scans for runs of consecutive prices at or below the threshold and keeps the longest one. A
    /// tie in length goes to the lower average, and an exact tie keeps the earlier run. For
    /// example, prices [5,2,3,9,1,1,8] with threshold 3 give the runs (1,2) with average 2.5 and
    /// (4,2) with average 1, so the result is (4,2). A longer run always beats a shorter run with a
    /// lower average. The result is (-1,0) when no price qualifies.
    /// </summary>
    private (int bestStartIndex, int bestLength) FindBestCheapBlock(IList<EnergyPrice> data, double priceThreshold)
    {
        int bestStartIndex = -1;
        int bestLength = 0;
        double bestAverage = double.MaxValue;

        int currentStartIndex = -1;
        int currentLength = 0;
        double currentSum = 0;

        for (int i = 0; i < data.Count; i++)
        {
            if (data[i].Price <= priceThreshold)
            {
                if (currentStartIndex == -1)
                {
                    currentStartIndex = i;
                    currentLength = 1;
                    currentSum = data[i].Price;
                }
                else
                {
                    currentLength++;
                    currentSum += data[i].Price;
                }
            }
            else
            {
                if (currentStartIndex != -1)
                {
                    double currentAverage = currentSum / currentLength;
                    if (currentLength > bestLength || (currentLength == bestLength && currentAverage < bestAverage))
                    {
                        bestStartIndex = currentStartIndex;
                        bestLength = currentLength;
                        bestAverage = currentAverage;
                    }
                    currentStartIndex = -1;
                    currentLength = 0;
                    currentSum = 0;
                }
            }
        }

        // Check last block if it extends to the end
        if (currentStartIndex != -1)
        {
            // A run that reaches the last element is never closed by a higher price, so it is
            // scored here with the same rules.
            double currentAverage = currentSum / currentLength;
            if (currentLength > bestLength || (currentLength == bestLength && currentAverage < bestAverage))
            {
                bestStartIndex = currentStartIndex;
                bestLength = currentLength;
                bestAverage = currentAverage;
            }
        }

        return (bestStartIndex, bestLength);
    }

    #region commands

    /// <summary>
    /// Gets whether or not the view is refreshing
    /// </summary>
    public bool IsRefreshing
    {
        get => _isRefreshing;
        set
        {
            // The change is only raised when the value actually changes, so setting false again
            // has no effect.
            if (_isRefreshing != value)
            {
                _isRefreshing = value;
                OnPropertyChanged(nameof(IsRefreshing));
            }
        }
    }

    /// <summary>
    /// Gets the bound command for the Refresh action
    /// </summary>
    public ICommand RefreshCommand { get; }

    /// <summary>
    /// Handles the command to refresh the data
    /// </summary>
    private void OnRefresh(object obj)
    {
        getEnergyDataAsync();
        // The fetch above shows today again. Only tomorrow's view is toggled, back to today; the
        // fetch above is not awaited.
        if (PageData[0].CurrentDay == Models.PageData.e_current.tomorrow)
        {
            TomorrowCommand.Execute(null);
        }
        // The fetches above are not awaited, so IsRefreshing becomes false while the requests are
        // still running.
        IsRefreshing = false;
    }

    /// <summary>
    /// Gets the bound command for the tomorrow action
    /// </summary>
    public ICommand TomorrowCommand { get; }

    /// <summary>
    /// Handles the command to show the next days energyprices
    /// </summary>
    private void OnTommorow(object obj)
    {
        // Currently displaying today's data — fetch tomorrow and display
        if (PageData[0].CurrentDay == Models.PageData.e_current.today)
        {
            // Not awaited; a missing or empty answer leaves today's view in place with a failure
            // status, because the method catches its own errors.
            getElectricityTomorrow();
        }
        // Currently displaying tomorrow's data — switch back to today
        else
        {
            // Switches back by fetching today's prices again, which resets CurrentDay, the title
            // and the button.
            getElectricity();
        }
        IsRefreshing = false;
    }

    #endregion


    /// <summary>
    /// Raises the event on the calling thread; when called from the timer path, that is the
    /// dispatcher thread.
    /// </summary>
    public void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    /// <summary>
    /// Cancels a pending full-hour wait so no timer is created later, and stops a timer that
    /// already exists.
    /// </summary>
    public void Dispose()
    {
        _scheduleCancellation?.Cancel();
        _refreshTimer?.Dispose();
    }
}
