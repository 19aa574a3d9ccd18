/*
 * One timestamped price plus a selection flag, as plain settable properties.
 */
namespace EnergyPrices.Models;

public class EnergyPrice
{
    public DateTime Datetime { get; set; }
    public double Price { get; set; }
    public bool IsSelected { get; set; }
}
