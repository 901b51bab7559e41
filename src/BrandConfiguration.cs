using System.Text.Json.Nodes;

namespace WaveSmith.Desktop;

/// <summary>
/// The edition this build ships as. Kept in code, so no file, setting or argument can change it.
/// </summary>
internal sealed class BrandConfiguration
{
    public static BrandConfiguration Current { get; } = new();

    public string Name { get; } = "WaveSmith";
    public string DataFolderName { get; } = "WaveSmith";
    public string ProductId { get; } = "WAVESMITH";
    public bool IsFreeEdition { get; } = false;
    // The real addresses are not known; these stand on the reserved example.com domain.
    public string WebsiteUrl { get; } = "https://wavesmith.example.com/";
    public string PurchaseUrl { get; } = "https://wavesmith.example.com/buy";
    /// <summary>Window icon beside the program; without that file the window keeps its default icon.</summary>
    public string IconPath { get; } = Path.Combine(AppContext.BaseDirectory, "wavesmith.ico");

    /// <summary>What the page shows of the brand.</summary>
    public JsonObject ToJson() => new()
    {
        ["name"] = Name,
        ["websiteUrl"] = WebsiteUrl,
        ["purchaseUrl"] = PurchaseUrl,
        ["freeEdition"] = IsFreeEdition,
    };
}
