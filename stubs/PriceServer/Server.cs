// Stand-in for the energy price server that the app fetches from, which can't be reached here. It
// serves on loopback the three lists the app asks for, from a JSON data file read at each request:
// {"today": [...], "tomorrow": [...], "gas": [...]}. The n-th price is stamped with hour n of today's
// or tomorrow's date in Europe/Amsterdam.
// Usage: PriceServer DATAFILE [ADDRESS], where ADDRESS defaults to http://127.0.0.1:5080/
using System.Net;
using System.Text.Json;

namespace PriceServer;

public static class Server
{
    public static async Task Main(string[] args)
    {
        using var listener = Start(args[0], args.Length > 1 ? args[1] : "http://127.0.0.1:5080/");
        Console.WriteLine($"Serving {args[0]} at {listener.Prefixes.First()}");
        await Task.Delay(Timeout.Infinite);
    }

    public static HttpListener Start(string dataFile, string address)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(address);
        listener.Start();
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                Answer(await listener.GetContextAsync(), dataFile);
            }
        });
        return listener;
    }

    private static void Answer(HttpListenerContext context, string dataFile)
    {
        var timeZone = TimeZoneInfo.FindSystemTimeZoneById("Europe/Amsterdam");
        var today = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, timeZone).Date;
        (string list, DateTime date) = context.Request.Url.AbsolutePath switch
        {
            "/endpoint/energy/ne" => ("today", today),
            "/endpoint/tomorrow" => ("tomorrow", today.AddDays(1)),
            "/endpoint/energy/gas/ne" => ("gas", today),
            _ => (null, today)
        };
        if (list == null)
        {
            context.Response.StatusCode = 404;
        }
        else
        {
            var data = JsonSerializer.Deserialize<Dictionary<string, double[]>>(File.ReadAllText(dataFile));
            var prices = data[list].Select((price, n) => new { Datetime = date.AddHours(n), Price = price });
            context.Response.ContentType = "application/json";
            JsonSerializer.Serialize(context.Response.OutputStream, prices);
        }
        context.Response.Close();
    }
}
