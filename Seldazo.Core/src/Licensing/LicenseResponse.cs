/*
 * Holds a license reply; IsOffline is true only when Error is exactly "offline".
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Seldazo.Core.Licensing;

public sealed record LicenseResponse(bool Ok, string? Token, string? Error, string? Message)
{
    public bool IsOffline => Error == "offline";
}
