using Seldazo.Core.Entities;

namespace Seldazo.Core.Services;

/// <summary>
/// Which focused features are switched on, per business type.
/// Stored in settings so the owner can override one thing without
/// changing the whole business type.
/// </summary>
public static class Features
{
    /// <summary>
    /// An explicit stored value always wins. Otherwise the feature is on only when the current
    /// BusinessType is in the list, so changing the type changes every default that has not been
    /// overridden.
    /// </summary>
    private static bool Def(string key, params BusinessType[] on)
        => AppSettings.GetBool("Feature" + key, on.Contains(AppSettings.BusinessType));

    /// <summary>
    /// Keys are prefixed with "Feature" so they cannot clash with the plain AppSettings keys.
    /// </summary>
    private static void Put(string key, bool value) => AppSettings.Set("Feature" + key, value.ToString());

    public static bool Tables { get => Def("Tables", BusinessType.Restaurant); set => Put("Tables", value); }
    public static bool OrderTypes { get => Def("OrderTypes", BusinessType.Restaurant); set => Put("OrderTypes", value); }
    public static bool Kitchen { get => Def("Kitchen", BusinessType.Restaurant); set => Put("Kitchen", value); }
    public static bool Expiry { get => Def("Expiry", BusinessType.Pharmacy); set => Put("Expiry", value); }
    public static bool ScientificName { get => Def("ScientificName", BusinessType.Pharmacy); set => Put("ScientificName", value); }
    public static bool PackUnits { get => Def("PackUnits", BusinessType.Pharmacy, BusinessType.Supermarket, BusinessType.Retail); set => Put("PackUnits", value); }
    public static bool Weighed { get => Def("Weighed", BusinessType.Supermarket); set => Put("Weighed", value); }
    /// <summary>Show the POS item grid under the search box.</summary>
    public static bool ProductGrid { get => Def("ProductGrid", BusinessType.Restaurant, BusinessType.Retail, BusinessType.Supermarket, BusinessType.Services); set => Put("ProductGrid", value); }
}
