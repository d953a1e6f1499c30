/*
 * Data shapes for the launcher's JSON API. LauncherApi.Send fills these classes by matching
 * property names, so the lowercase and underscored names must stay identical to the JSON field
 * names. Send throws ApiError with the HTTP status and message when a call fails. The array
 * properties start out empty, so a payload that omits them still leaves an empty array rather than
 * null.
 */
using System;

namespace LandMass.Launcher;

internal sealed class ApiError : Exception
{
    internal ApiError(int status, string message) : base(message) { Status = status; }
    internal int Status { get; }
}

internal sealed class PlayerProfile
{
    public string username { get; set; }
    public string nickname { get; set; }
    public string full_name { get; set; }
    public string email { get; set; }
    public int cash { get; set; }
}

internal sealed class LoginResult
{
    public string token { get; set; }
    public PlayerProfile profile { get; set; }
}

internal sealed class StoreCatalog
{
    public bool enabled { get; set; }
    public bool preview { get; set; }
    public CashPack[] packs { get; set; } = new CashPack[0];
}

internal sealed class CashPack
{
    public string id { get; set; }
    public int cash { get; set; }
    public int price_cents { get; set; }
}

internal sealed class StoreSnapshot
{
    public PlayerProfile profile { get; set; }
    public Order[] orders { get; set; } = new Order[0];
}

internal sealed class Order
{
    public string id { get; set; }
    public int cash { get; set; }
    public int price_cents { get; set; }
    public string status { get; set; }
    public string checkout_url { get; set; }
}
