/*
 * Drives the app end to end against a local price server. The constructor writes price data to a
 * temporary JSON file, starts the server on a free loopback port and points the app at it through
 * the ENERGYPRICES_URL environment variable. Each test then starts the page on the host's
 * dispatcher. Clicks, refreshes, presses and reads that must happen on the app's thread go through
 * the UI dispatcher. Loads complete later, so tests poll with Until before asserting. WriteData
 * can rewrite the file in the middle of a test because the server rereads it at every request.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using EnergyPrices.Host;
using LiveChartsCore.Drawing;
using LiveChartsCore.SkiaSharpView;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EnergyPrices.Tests;

/// <summary>
/// Each test starts the app as examples/Host does, against the stand-in price server on the tests' own data.
/// </summary>
public class HomepageTests : IDisposable
{
    /// <summary>
    /// Rising prices: hour h costs 0.21 + h/1000, so hour 0 is 0.210 and hour 23 is 0.233.
    /// </summary>
    private static readonly double[] Today = Enumerable.Range(0, 24).Select(hour => 0.21 + hour / 1000.0).ToArray();
    /// <summary>
    /// Falling prices: 0.300 at hour 0 down to 0.277 at hour 23. No hour matches Today's price, so
    /// an assertion can tell which list was served.
    /// </summary>
    private static readonly double[] Tomorrow = Enumerable.Range(0, 24).Select(hour => 0.30 - hour / 1000.0).ToArray();
    /// <summary>
    /// Path.GetTempFileName creates an empty file. The constructor fills it before the server is
    /// started.
    /// </summary>
    private readonly string _dataFile = Path.GetTempFileName();
    private readonly HttpListener _server;

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own data file, server and
    /// port. The environment variable is set before the app is started.
    /// </summary>
    public HomepageTests()
    {
        WriteData(Today, [1.15]);
        // HttpListener prefixes must end with a slash, so the slash is added only for the server.
        // The environment variable gets the bare address.
        string address = $"http://127.0.0.1:{FreePort()}";
        _server = PriceServer.Server.Start(_dataFile, address + "/");
        Environment.SetEnvironmentVariable("ENERGYPRICES_URL", address);
    }

    /// <summary>
    /// Stops the server before deleting the data file it reads at each request.
    /// </summary>
    public void Dispose()
    {
        _server.Close();
        File.Delete(_dataFile);
    }

    [Fact]
    public async Task Start_ShowsTodaysElectricityAndGasCards()
    {
        var screen = await Start();
        // The card is expected to show Today's price for the current hour in Europe/Amsterdam, the
        // zone the server stamps hours in.
        double electricity = Today[AmsterdamNow().Hour];
        var output = new StringWriter();
        await Ui(screen, () => screen.Print(output));

        Assert.Equal(electricity, screen.ViewModel.PageData[0].ActualPrice);
        Assert.Equal(1.15, screen.ViewModel.PageData[1].ActualPrice);
        // Print writes each card's shown labels in tree order, indented two spaces. The pattern
        // expects the title, the euro price, the unit and a HH:MM update time, in that order.
        Assert.Matches(@"\[card\][^\n]*\n  💡 Elektriciteit vandaag💡\n  " + $"€{electricity:0.000}" + @"\n  ct/kWh\n  Laatste update: \d\d:\d\d\n", output.ToString().ReplaceLineEndings("\n"));
        Assert.Matches(@"\[card\][^\n]*\n  🔥 Gas vandaag 🔥\n  " + $"€{1.15:0.000}" + @"\n  ct/m3\n  Laatste update: \d\d:\d\d\n", output.ToString().ReplaceLineEndings("\n"));
        Assert.Equal("⚡ toon elektrictiteit morgen ⚡", screen.Button.Text);
    }

    [Fact]
    public async Task Cards_TakeTheColoursOfTheirPriceBand()
    {
        var screen = await Start();
        (int card, double price, Color background, Color text)[] cases =
        [
            (0, 0.1999, Colors.Green, Colors.White), (0, 0.20, Colors.Yellow, Colors.Black), (0, 0.25, Colors.Orange, Colors.Black), (0, 0.30, Colors.Red, Colors.Black),
            (1, 0.999, Colors.Green, Colors.White), (1, 1.0, Colors.Yellow, Colors.Black), (1, 1.2, Colors.Orange, Colors.Black), (1, 1.5, Colors.Red, Colors.Black),
        ];
        // Each case serves one price for every hour and for gas, reloads on the UI thread and
        // checks one card. The pairs 0.1999/0.20 and 0.999/1.0 sit on either side of the
        // green-to-yellow edge, and only green uses white text.
        foreach (var (card, price, background, text) in cases)
        {
            WriteData(Enumerable.Repeat(price, 24).ToArray(), [price]);
            await screen.Page.Dispatcher.DispatchAsync(screen.ViewModel.getEnergyDataAsync);
            Assert.Equal((price, background, text), (screen.ViewModel.PageData[card].ActualPrice, screen.ViewModel.PageData[card].BackgroundColor, screen.ViewModel.PageData[card].ForegroundColor));
        }
    }

    [Fact]
    public async Task Chart_MarksTheCheapestBlock()
    {
        var screen = await Start();
        var pageData = screen.ViewModel.PageData[0];
        // The longest run at or below the 25th percentile wins; between runs of one length the lower
        // average wins; a block that ends on the last hour ends at the next hour.
        (int[] cheapHours, double[] cheapPrices, string label)[] cases =
        [
            ([2, 3, 4, 5, 10, 11, 12], [0.10, 0.10, 0.10, 0.10, 0.08, 0.08, 0.08], "Goedkoopst tussen: 02:00 - 06:00"),
            ([2, 3, 4, 10, 11, 12, 20], [0.10, 0.10, 0.10, 0.08, 0.08, 0.08, 0.12], "Goedkoopst tussen: 10:00 - 13:00"),
            ([17, 18, 19, 20, 21, 22, 23], [0.05, 0.05, 0.05, 0.05, 0.05, 0.05, 0.05], "Goedkoopst tussen: 17:00 - 00:00"),
        ];
        foreach (var (cheapHours, cheapPrices, label) in cases)
        {
            // Every hour not listed stays at 0.30, above all the listed prices.
            double[] prices = Enumerable.Repeat(0.30, 24).ToArray();
            for (int i = 0; i < cheapHours.Length; i++) prices[cheapHours[i]] = cheapPrices[i];
            WriteData(prices, [1.15]);
            await screen.Page.Dispatcher.DispatchAsync(screen.ViewModel.getEnergyDataAsync);
            Assert.Equal(label, pageData.GoedkoopsteBlokLabel);
        }

        // The last case stays loaded. The expected split is series 0 for hours outside the
        // cheapest block, series 1 for the block itself and series 2 for a pressed bar, with NaN
        // wherever a series has no column.
        int[] block = [17, 18, 19, 20, 21, 22, 23];
        Assert.Equal(Enumerable.Range(0, 24).Select(hour => block.Contains(hour) ? double.NaN : 0.30), Values(pageData, 0));
        Assert.Equal(Enumerable.Range(0, 24).Select(hour => block.Contains(hour) ? 0.05 : double.NaN), Values(pageData, 1));
        Assert.All(Values(pageData, 2), value => Assert.True(double.IsNaN(value)));
        // Axis labels are expected to start at midnight, like the hour stamps the server gives.
        Assert.Equal("00:00", pageData.XAxes[0].Labels[0]);
    }

    [Fact]
    public async Task Button_SwitchesToTomorrowAndBack()
    {
        var screen = await Start();
        var pageData = screen.ViewModel.PageData[0];

        // SendClicked runs on the UI thread, but the load it starts finishes later, so the title
        // is polled.
        await Ui(screen, screen.Button.SendClicked);
        await Until(() => pageData.Title == "💡 Elektriciteit morgen💡");
        var output = new StringWriter();
        await Ui(screen, () => screen.Print(output));
        Assert.Equal(Tomorrow, screen.ViewModel.ElectricityData.Select(e => e.Price));
        Assert.Equal(Colors.Gray, pageData.BackgroundColor);
        // In tomorrow's view the card is expected to print only its title and the cheapest-block
        // label before the next card. For the falling Tomorrow prices that block is 17:00 to
        // 00:00.
        Assert.Matches(@"\[card\][^\n]*\n  💡 Elektriciteit morgen💡\n  Goedkoopst tussen: 17:00 - 00:00\n\[card\]", output.ToString().ReplaceLineEndings("\n"));
        Assert.Equal("⚡ terug naar vandaag ⚡", screen.Button.Text);

        await Ui(screen, screen.Button.SendClicked);
        await Until(() => pageData.Title == "💡 Elektriciteit vandaag💡");
        Assert.Equal(Today, screen.ViewModel.ElectricityData.Select(e => e.Price));
        Assert.Equal("⚡ toon elektrictiteit morgen ⚡", screen.Button.Text);

        // Before tomorrow's prices are published, today's view stays and says they are not available.
        WriteData(Today, [1.15], []);
        // The data now holds an empty tomorrow list, so this click fetches [] from the server.
        await Ui(screen, screen.Button.SendClicked);
        await Until(() => pageData.StatusMessage == "⚠️ Elektraprijs niet beschikbaar");
        Assert.Equal(("💡 Elektriciteit vandaag💡", Colors.DarkRed, Models.PageData.e_current.today), (pageData.Title, pageData.BackgroundColor, pageData.CurrentDay));
        Assert.Equal(Today, screen.ViewModel.ElectricityData.Select(e => e.Price));
        Assert.Equal("⚡ toon elektrictiteit morgen ⚡", screen.Button.Text);
    }

    [Fact]
    public async Task Refresh_ShowsTodayRefreshed()
    {
        var screen = await Start();
        var pageData = screen.ViewModel.PageData[0];
        var titles = new List<string>();
        // Records the title at every notification from the card, so a switch to tomorrow's title
        // at any moment of the refresh would show up.
        pageData.PropertyChanged += (_, e) => titles.Add(pageData.Title);
        WriteData(Tomorrow, [1.15]);
        // Stands in for a pull gesture. Tomorrow's prices are now served as today's, so the price
        // changes while the title is expected to stay today's.
        await Ui(screen, () => screen.RefreshView.IsRefreshing = true);
        await Until(() => pageData.ActualPrice == Tomorrow[AmsterdamNow().Hour]);
        // Extra half second to catch notifications that arrive after the price has settled.
        await Task.Delay(500);
        Assert.DoesNotContain("💡 Elektriciteit morgen💡", titles);
        Assert.Equal("⚡ toon elektrictiteit morgen ⚡", screen.Button.Text);

        await Ui(screen, screen.Button.SendClicked);
        await Until(() => pageData.Title == "💡 Elektriciteit morgen💡");
        WriteData(Today, [1.15]);
        // A refresh while tomorrow is shown is expected to go back to today and to clear both the
        // view model's and the RefreshView's IsRefreshing.
        await Ui(screen, () => screen.RefreshView.IsRefreshing = true);
        await Until(() => pageData.Title == "💡 Elektriciteit vandaag💡");
        Assert.Equal(Today[AmsterdamNow().Hour], pageData.ActualPrice);
        Assert.False(screen.ViewModel.IsRefreshing);
        Assert.False(screen.RefreshView.IsRefreshing);
    }

    [Fact]
    public async Task PressOnABar_ShowsItsPriceForTwoSeconds()
    {
        var screen = await Start();
        var pageData = screen.ViewModel.PageData[0];
        await Ui(screen, () => screen.Print(TextWriter.Null));
        // Print has drawn the chart at its requested size, so ScaleDataToPixels maps to the pixels
        // Press uses. The point is hour 12, 0.05 below the top of its bar, inside the column.
        var pixel = screen.ElectricityChart.Chart.ScaleDataToPixels(new LvcPointD(12, Today[12] - 0.05));

        await Ui(screen, () => screen.ElectricityChart.Press(pixel.X, pixel.Y));
        // A press is expected to move the bar's value from series 0 to series 2 and show its hour
        // and euro price. Later the tooltip hides and the value moves back.
        Assert.Equal($"⏰ 12:00 - 💰 €{Today[12]:0.000}", pageData.TooltipText);
        Assert.True(pageData.IsTooltipVisible);
        Assert.Equal(Today[12], Values(pageData, 2)[12]);
        Assert.True(double.IsNaN(Values(pageData, 0)[12]));

        await Until(() => !pageData.IsTooltipVisible);
        Assert.All(Values(pageData, 2), value => Assert.True(double.IsNaN(value)));
        Assert.Equal(Today[12], Values(pageData, 0)[12]);
    }

    [Fact]
    public async Task LeavingThePage_DisposesTheViewModel()
    {
        var screen = await Start();
        // The timer has no due time and its callback does nothing. A false return from Change is
        // taken as proof that the view model disposed it.
        var timer = new Timer(_ => { });
        // Reflection replaces the private _refreshTimer field with this timer. Renaming that field
        // breaks this test.
        typeof(ViewModels.MainViewModel).GetField("_refreshTimer", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(screen.ViewModel, timer);

        await Ui(screen, screen.Page.SendDisappearing);
        Assert.False(timer.Change(Timeout.Infinite, Timeout.Infinite));
    }

    [Fact]
    public async Task NoServer_BothCardsSaySo()
    {
        // Points the app at a port with no listener, so its requests cannot connect. The server
        // from the constructor keeps running on its own port.
        Environment.SetEnvironmentVariable("ENERGYPRICES_URL", $"http://127.0.0.1:{FreePort()}");
        var screen = await Screen.Start();
        // The gas card's status is polled as the sign that the app has reacted to the failed
        // requests.
        await Until(() => screen.ViewModel.PageData[1].StatusMessage != null);

        Assert.Equal(("⚠️ Elektraprijs niet beschikbaar", Colors.DarkRed), (screen.ViewModel.PageData[0].StatusMessage, screen.ViewModel.PageData[0].BackgroundColor));
        Assert.Equal(("⚠️ Gasprijs niet beschikbaar", Colors.DarkRed), (screen.ViewModel.PageData[1].StatusMessage, screen.ViewModel.PageData[1].BackgroundColor));
    }

    /// <summary>
    /// Waits until gas has a status and electricity has chart series, the state the other tests
    /// start from.
    /// </summary>
    private static async Task<Screen> Start()
    {
        var screen = await Screen.Start();
        await Until(() => screen.ViewModel.PageData[1].StatusMessage != null && screen.ViewModel.PageData[0].Series != null);
        return screen;
    }

    /// <summary>
    /// Runs the action on the app's UI thread and completes once it has run, so later assertions
    /// see its direct effects.
    /// </summary>
    private static Task Ui(Screen screen, Action action) => screen.Page.Dispatcher.DispatchAsync(action);

    /// <summary>
    /// Polls every 50 ms, at most 100 times (about 5 s), then asserts once more, so a timeout fails
    /// with the condition still false.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (int i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    /// <summary>
    /// Copies a series' values. The cast expects the series to be a ColumnSeries&lt;double&gt;.
    /// </summary>
    private static double[] Values(Models.PageData pageData, int series) => ((ColumnSeries<double>)pageData.Series[series]).Values.ToArray();

    /// <summary>
    /// Uses the same Amsterdam time conversion the server uses to stamp hours.
    /// </summary>
    private static DateTime AmsterdamNow() => TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("Europe/Amsterdam"));

    /// <summary>
    /// Writes {today, tomorrow, gas}, the shape the server reads. A null tomorrow becomes Tomorrow,
    /// while an empty array is written as it is.
    /// </summary>
    private void WriteData(double[] today, double[] gas, double[] tomorrow = null)
    {
        File.WriteAllText(_dataFile, JsonSerializer.Serialize(new { today, tomorrow = tomorrow ?? Tomorrow, gas }));
    }

    /// <summary>
    /// Binding to port 0 lets the OS choose an unused loopback port. The port is read back and
    /// released so the server can bind it.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
