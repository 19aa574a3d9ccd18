/*
 * Holds the bindable state of one card: its texts, colours, the day shown, the chart's series,
 * axes and sections, and the tooltip. Every setter stores its value and then raises
 * PropertyChanged with the property's name. It never compares old and new values, so assigning an
 * equal value still makes bindings re-read it. Nothing is computed here; whatever assigns these
 * properties decides their content.
 */
using System.ComponentModel;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;

namespace EnergyPrices.Models;

/// <summary>
/// One card of the page: index 0 is electricity and index 1 is gas.
/// </summary>
public class PageData : INotifyPropertyChanged
{
    /// <summary>
    /// CurrentDay's values. CurrentDayToBooleanConverter maps tomorrow to false and every other
    /// value, today included, to true.
    /// </summary>
    public enum e_current { today, tomorrow }

    private string _title;
    private double _actualPrice;
    private string _unit;
    private string _statusMessage;
    /// <summary>
    /// Null until first set. The host prints colours through a null-conditional, so an unset colour
    /// prints as empty text.
    /// </summary>
    private Color _backgroundColor;
    private Color _foregroundColor;
    /// <summary>
    /// Defaults to today, the enum's first value, before anything assigns CurrentDay.
    /// </summary>
    private e_current _currentDay;
    private string _goedkoopsteBlokLabel;
    private bool _showGraph;
    private ISeries[] _series;
    private Axis[] _xAxes;
    private Axis[] _yAxes;
    private List<RectangularSection> _sections;
    private string _tooltipText;
    private bool _isTooltipVisible;

    public event PropertyChangedEventHandler PropertyChanged;

    public string Title
    {
        get => _title;
        set
        {
            _title = value;
            OnPropertyChanged(nameof(Title));
        }
    }
    public double ActualPrice
    {
        get => _actualPrice;
        set
        {
            _actualPrice = value;
            OnPropertyChanged(nameof(ActualPrice));
        }
    }
    public string Unit
    {
        get => _unit;
        set
        {
            _unit = value;
            OnPropertyChanged(nameof(Unit));
        }
    }
    public string StatusMessage
    {
        get => _statusMessage;
        set
        {
            _statusMessage = value;
            OnPropertyChanged(nameof(StatusMessage));
        }
    }
    public Color BackgroundColor
    {
        get => _backgroundColor;
        set
        {
            _backgroundColor = value;
            OnPropertyChanged(nameof(BackgroundColor));
        }
    }
    public Color ForegroundColor
    {
        get => _foregroundColor;
        set
        {
            _foregroundColor = value;
            OnPropertyChanged(nameof(ForegroundColor));
        }
    }
    public e_current CurrentDay
    {
        get => _currentDay;
        set
        {
            _currentDay = value;
            OnPropertyChanged(nameof(CurrentDay));
        }
    }
    public string GoedkoopsteBlokLabel
    {
        get => _goedkoopsteBlokLabel;
        set
        {
            _goedkoopsteBlokLabel = value;
            OnPropertyChanged(nameof(GoedkoopsteBlokLabel));
        }
    }
    public bool ShowGraph
    {
        get => _showGraph;
        set
        {
            _showGraph = value;
            OnPropertyChanged(nameof(ShowGraph));
        }
    }
    /// <summary>
    /// Only replacing the whole array raises a notification. Changing an element of the array in
    /// place raises nothing from here, so bound charts are not told.
    /// </summary>
    public ISeries[] Series
    {
        get => _series;
        set
        {
            _series = value;
            OnPropertyChanged(nameof(Series));
        }
    }
    public Axis[] XAxes
    {
        get => _xAxes;
        set
        {
            _xAxes = value;
            OnPropertyChanged(nameof(XAxes));
        }
    }
    public Axis[] YAxes
    {
        get => _yAxes;
        set
        {
            _yAxes = value;
            OnPropertyChanged(nameof(YAxes));
        }
    }
    public List<RectangularSection> Sections
    {
        get => _sections;
        set
        {
            _sections = value;
            OnPropertyChanged(nameof(Sections));
        }
    }
    public string TooltipText
    {
        get => _tooltipText;
        set
        {
            _tooltipText = value;
            OnPropertyChanged(nameof(TooltipText));
        }
    }
    public bool IsTooltipVisible
    {
        get => _isTooltipVisible;
        set
        {
            _isTooltipVisible = value;
            OnPropertyChanged(nameof(IsTooltipVisible));
        }
    }

    /// <summary>
    /// Public, so code outside the class can raise a notification for any property name. With no
    /// subscribers PropertyChanged is null and the call does nothing.
    /// </summary>
    public void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
