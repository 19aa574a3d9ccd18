// Does the part of a MAUI platform, which no machine here has: a UI dispatcher, the app's window and
// its page, the cards of the page's CollectionView, and a person's touches, read as lines of standard
// input. After each line it prints what the screen would show and writes the chart to chart.png.
using System.Collections.Concurrent;
using EnergyPrices.Models;
using EnergyPrices.ViewModels;
using EnergyPrices.Views;
using LiveChartsCore.SkiaSharpView.Maui;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;

namespace EnergyPrices.Host;

public class Screen
{
    public Homepage Page { get; private set; }
    public RefreshView RefreshView { get; private set; }
    public Button Button { get; private set; }
    public List<View> Cards { get; } = new();

    public MainViewModel ViewModel => (MainViewModel)Page.BindingContext;
    public CartesianChart ElectricityChart => ChartOf(Cards[0]);

    private static CartesianChart ChartOf(View card) => card.GetVisualTreeDescendants().OfType<CartesianChart>().First();

    /// <summary>
    /// Starts the app on the UI thread as a platform does and shows its window's page.
    /// </summary>
    public static Task<Screen> Start()
    {
        var dispatcher = new Dispatcher();
        DispatcherProvider.SetCurrent(dispatcher);
        return dispatcher.DispatchAsync(() =>
        {
            var app = MauiProgram.CreateMauiApp().Services.GetService(typeof(IApplication)) as IApplication;
            var screen = new Screen { Page = (Homepage)((Window)app.CreateWindow(null)).Page };
            screen.RefreshView = screen.Page.FindByName<RefreshView>("refreshView");
            screen.Button = screen.Page.GetVisualTreeDescendants().OfType<Button>().First();
            // The CollectionView has no handler here, so each item gets its template as a platform's list does.
            var collectionView = screen.Page.FindByName<CollectionView>("collectionView");
            foreach (var item in (IEnumerable<PageData>)collectionView.ItemsSource)
            {
                var card = (View)collectionView.ItemTemplate.CreateContent();
                card.BindingContext = item;
                screen.Cards.Add(card);
            }
            return screen;
        });
    }

    public void Print(TextWriter output)
    {
        foreach (var card in Cards)
        {
            var data = (PageData)card.BindingContext;
            output.WriteLine($"[card] background {data.BackgroundColor?.ToArgbHex()} text {data.ForegroundColor?.ToArgbHex()} chart {(ChartOf(card).IsVisible ? "shown" : "hidden")}");
            foreach (var label in card.GetVisualTreeDescendants().OfType<Label>().Where(Shows))
            {
                output.WriteLine($"  {label.Text}");
            }
        }
        output.WriteLine($"[button] {Button.Text}");
        ElectricityChart.SaveImage("chart.png");
    }

    /// <summary>
    /// A label shows when it and every element above it are visible and not transparent.
    /// </summary>
    private static bool Shows(Element element)
    {
        return element is not VisualElement visual || (visual.IsVisible && visual.Opacity > 0 && (visual.Parent == null || Shows(visual.Parent)));
    }

    public static async Task Main()
    {
        var screen = await Start();
        for (string line = ""; line != null; line = Console.ReadLine())
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            await screen.Page.Dispatcher.DispatchAsync(() =>
            {
                switch (words.FirstOrDefault())
                {
                    case "tomorrow": screen.Button.SendClicked(); break;
                    case "refresh": screen.RefreshView.IsRefreshing = true; break;
                    case "tap": screen.ElectricityChart.Press(double.Parse(words[1]), double.Parse(words[2])); break;
                    case "quit": screen.Page.SendDisappearing(); break;
                }
            });
            if (words.FirstOrDefault() == "quit") return;
            await Task.Delay(1000);
            await screen.Page.Dispatcher.DispatchAsync(() => screen.Print(Console.Out));
        }
    }
}

/// <summary>
/// The UI thread: runs the dispatched actions one at a time in order, and is the synchronization
/// context that awaits started on it continue on.
/// </summary>
public class Dispatcher : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    private readonly BlockingCollection<Action> _actions = new();
    private readonly Thread _thread;

    public Dispatcher()
    {
        _thread = new Thread(() =>
        {
            SetSynchronizationContext(this);
            foreach (var action in _actions.GetConsumingEnumerable()) action();
        }) { IsBackground = true };
        _thread.Start();
    }

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    public bool Dispatch(Action action)
    {
        _actions.Add(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }

    public override void Post(SendOrPostCallback callback, object state) => Dispatch(() => callback(state));

    public IDispatcherTimer CreateTimer() => throw new NotSupportedException();

    public IDispatcher GetForCurrentThread() => this;
}
