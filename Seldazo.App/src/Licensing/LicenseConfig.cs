namespace Seldazo.App.Licensing;

/// <summary>
/// Static configuration for the licensing client. The PEM below is the RSA-2048 PUBLIC key —
/// it can verify license signatures but cannot forge them (the private key never leaves the
/// vendor server). Editing this file to swap the key would break verification of every
/// previously issued license; treat it as write-once.
/// </summary>
public static class LicenseConfig
{
    public const int TrialDays = 14;
    /// <summary>
    /// A stored verification counts as current for this many days before another online check is
    /// made.
    /// </summary>
    public const int RefreshDays = 1;   // online re-verification window (1 day)

    /// <summary>Default license server — set this to the deployed API URL. Overridable at
    /// runtime via SELDAZO_LICENSE_URL (ignored outside localhost), so a misspelled or hostile
    /// environment-variable value degrades to off rather than poisoning every online check.</summary>
    static string DefaultServerUrl => "https://licensing.example/api.php";
    /// <summary>
    /// Read on every access, so a change to the environment variable takes effect without a
    /// restart.
    /// </summary>
    public static string ServerUrl
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("SELDAZO_LICENSE_URL");
            // An empty, unparsable or non-loopback override falls back to the built-in URL instead
            // of failing.
            return string.IsNullOrEmpty(env) || !OverrideAllowed(env) ? DefaultServerUrl : env;
        }
    }

    /// <summary>The override must parse as a URI and point at loopback.</summary>
    internal static bool OverrideAllowed(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) && u.IsLoopback;

    /// <summary>RSA-2048 PUBLIC key (X.509 SubjectPublicKeyInfo, PEM).</summary>
    public static string PublicKeyPem =>
        "-----BEGIN PUBLIC KEY-----\n" +
        "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAziIJ0XUtje2v7MuS57E6\n" +
        "MAuglHk0lamBy12bYwIqbUsoZZ/tpb7aQEvhwFCSADlHQO2nIA2GETBFkJigCChP\n" +
        "cWwdyfSf4i4Z/nO5HqpHDUAQM4LRI8xWlYxSxXkk+2A7fC/2H8pkdhOfVHmq4l5b\n" +
        "hgD40bbhei9i079t+RbhItJyKOF72ND44Aydlm6umQniBvqriWJUTwIxyraDzG5j\n" +
        "sqtHrgRjPNTcyxl4b/1SheyqVaNmwg8gsqXgd30KEaEhtzjOLA1YwG+Nj9TaYk9X\n" +
        "pYZ7EZOoq2fDq+j79Vk3B4GAMP7QIrOHuxwARyv5b8AdfLImn+2YV31Fjj5+MVKV\n" +
        "bwIDAQAB\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>Canonical product name that the server validates against the license.</summary>
    public static string Product => "Seldazo";

    /// <summary>User-facing contact line shown in activation dialogs.</summary>
    public static string VendorContact => Core.Localization.L.T("لشراء مفتاح ترخيص تواصل معنا واتساب / هاتف: 01234567890");
}
