/*
 * Limits unregistered paid editions to WAV-family exports until a registration code is accepted. A
 * code is accepted when the SHA-256 hex of its trimmed, upper-cased text equals the digest chosen
 * for the product ID. That digest is then saved in the app store under a setting key derived from
 * the product. Status and export checks reread that setting, all under one lock. Free editions
 * always count as the full version and never store a registration.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace WaveSmith.Desktop;

/// <summary>Product-specific registration for branded WAV desktop editions.</summary>
internal sealed class ProductLicenseService
{
    private const string LegacyRegistrationDigest = "EE48FC39DD5A9DC43510479E50046382FA444F1904B94CD8B7889E3E9346FC38";
    private readonly string _registrationDigest;
    private readonly BrandConfiguration _brand;
    private readonly AppStore _store;
    private readonly object _gate = new();
    private readonly string _settingKey;

    public ProductLicenseService(BrandConfiguration brand, AppStore store)
    {
        _brand = brand;
        _store = store;
        // The product ID is trimmed and upper-cased, so both the digest choice and the setting key
        // ignore case and surrounding spaces.
        var product = brand.ProductId.Trim().ToUpperInvariant();
        _registrationDigest = RegistrationDigestFor(product);
        // The key takes the first 24 hex characters of the product ID's own hash, so brands
        // sharing one store keep separate registrations.
        _settingKey = "license.registration." + Digest(product)[..24];
    }

    /// <summary>
    /// Any product ID not listed falls back to the legacy digest.
    /// </summary>
    private static string RegistrationDigestFor(string productId) => productId switch
    {
        "COOLRECORDEDITPRO" => "B8AE021C1B2E986F2DFA546C52E61F986DDFF0DAE9D5DE25C81E696BC758C507",
        "COOLRECORDEDITDELUXE" => "816B659E57A5E04D20437BB0036801C30387EB92E24D4A1C6D00023B7D3A1526",
        _ => LegacyRegistrationDigest,
    };

    public JsonObject Status()
    {
        lock (_gate) return StatusCore();
    }

    public JsonObject Register(string code)
    {
        lock (_gate)
        {
            var ok = Digest(Normalize(code)).Equals(_registrationDigest, StringComparison.Ordinal);
            // On a free edition a valid code still reports ok, but nothing is stored.
            if (ok && !_brand.IsFreeEdition) _store.SetSetting(_settingKey, _registrationDigest);
            var status = StatusCore();
            status["ok"] = ok;
            if (!ok) status["error"] = "invalid-key";
            return status;
        }
    }

    /// <summary>
    /// Free or registered editions pass at once. An empty format or "any" means all formats. A
    /// format outside the set throws. When a path is given, it must end in .wav. Without a path, a
    /// named WAV format passes, while all-formats throws. Example: ".WAVULAW" becomes "WAVULAW",
    /// matches without regard to case, and returns.
    /// </summary>
    public void RequireExport(string format, string? path = null)
    {
        lock (_gate)
        {
            if (_brand.IsFreeEdition || IsRegistered()) return;
            var cleaned = (format ?? "").Trim().TrimStart('.');
            bool allFormats = cleaned.Length == 0 || cleaned.Equals("any", StringComparison.OrdinalIgnoreCase);
            if (!WavFormats.Contains(cleaned) && !allFormats)
                throw new InvalidOperationException("registration-required");
            if (!string.IsNullOrWhiteSpace(path))
            {
                if (!Path.GetExtension(path).Equals(".wav", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("registration-required");
                return;
            }
            if (!allFormats) return;
            throw new InvalidOperationException("registration-required");
        }
    }

    private JsonObject StatusCore()
    {
        // Registered can only be true on paid editions.
        var registered = !_brand.IsFreeEdition && IsRegistered();
        var full = _brand.IsFreeEdition || registered;
        return new JsonObject
        {
            ["freeEdition"] = _brand.IsFreeEdition,
            ["registered"] = registered,
            ["fullVersion"] = full,
            ["canExportAll"] = full,
            ["purchaseUrl"] = _brand.PurchaseUrl,
            ["productName"] = _brand.Name,
        };
    }

    private bool IsRegistered()
    {
        // The stored value must exactly equal the current product's digest, so a value saved for
        // another digest does not count.
        return _store.Settings().TryGetValue(_settingKey, out var value) &&
               value.Equals(_registrationDigest, StringComparison.Ordinal);
    }

    /// <summary>
    /// A null code becomes an empty string before hashing.
    /// </summary>
    private static string Normalize(string code) => (code ?? "").Trim().ToUpperInvariant();
    private static string Digest(string value) => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>Formats an unregistered edition may export.</summary>
    private static readonly HashSet<string> WavFormats = new(StringComparer.OrdinalIgnoreCase)
    {
        "wav", "wavalaw", "wavulaw", "wavima", "wavms", "g726",
    };
}
