using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using PhoneLink.Core;

namespace Couplet.Host.Services;

public static class L
{
    public static string Lang { get; private set; } = "en";
    public static bool IsRtl => Lang == "ar";
    public static CultureInfo Culture => new(Lang == "ar" ? "ar-EG" : "en-US");
    public static event Action? Changed;

    public static void Apply(string lang)
    {
        // Any value other than "ar" falls back to English, so Lang is only ever "en" or "ar".
        Lang = lang == "ar" ? "ar" : "en";
        var merged = Application.Current.Resources.MergedDictionaries;
        var uri = new Uri($"Strings/{Lang}.xaml", UriKind.Relative);
        // Finds the current language dictionary by its Strings/ prefix and replaces it in place,
        // so repeated switches never stack dictionaries.
        var existing = merged.FirstOrDefault(d => d.Source?.OriginalString.StartsWith("Strings/", StringComparison.Ordinal) == true);
        if (existing != null) merged[merged.IndexOf(existing)] = new ResourceDictionary { Source = uri };
        else merged.Add(new ResourceDictionary { Source = uri });
        // Raised after the dictionary swap so listeners read the new strings.
        Changed?.Invoke();
    }

    /// <summary>
    /// A missing resource returns the key itself, making untranslated strings visible rather than
    /// blank.
    /// </summary>
    public static string Get(string key) => Application.Current?.TryFindResource("s_" + key) as string ?? key;
    /// <summary>
    /// Invariant formatting keeps numbers in the format arguments the same in both languages.
    /// </summary>
    public static string F(string key, params object?[] args) => string.Format(CultureInfo.InvariantCulture, Get(key), args);

    public static string Time(long unixMs)
    {
        var t = DateTimeOffset.FromUnixTimeMilliseconds(unixMs).ToLocalTime();
        // Today shows a 24-hour time, yesterday a word, anything older day and month in the UI
        // culture.
        if (t.Date == DateTime.Today) return t.ToString("HH:mm", CultureInfo.InvariantCulture);
        if (t.Date == DateTime.Today.AddDays(-1)) return Get("Yesterday");
        return t.ToString("d MMM", Culture);
    }

    public static string Size(long bytes)
    {
        string[] u = { "B", "KB", "MB", "GB", "TB" };
        double v = bytes; int i = 0;
        // Switch units at 1000 so at most three digits show; each unit is 1024 of the one below
        while (v >= 1000 && i < u.Length - 1) { v /= 1024; i++; }
        // Bytes show as whole numbers; larger units get one decimal only below 10.
        return (i == 0 ? v.ToString("0", CultureInfo.InvariantCulture) : v.ToString(v < 10 ? "0.0" : "0", CultureInfo.InvariantCulture)) + " " + u[i];
    }
}

/// <summary>The profile Windows gives a connected network.</summary>
public enum NetCategory { Unknown, Public, Private, Domain }

/// <summary>
/// Which network interface the PC is reachable on, what profile Windows gives
/// the connected networks, and whether IPv4 is available at all.
/// </summary>
public static class NetworkInfo
{
    /// <summary>This machine's current best LAN interface, by the same rule as
    /// PairingInvite.BestLocalAddress (there must be one definition of "which
    /// adapter" or the QR shows one address and Wi-Fi Sync binds another).</summary>
    public static (string name, string kind, IPAddress ip)? BestInterface()
    {
        var ip = PairingInvite.BestLocalAddress();
        if (ip == null) return null;
        foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (n.OperationalStatus != OperationalStatus.Up) continue;
            if (!n.GetIPProperties().UnicastAddresses.Any(u => u.Address.Equals(ip))) continue;
            var kind = n.NetworkInterfaceType switch
            {
                NetworkInterfaceType.Wireless80211 => "Wi-Fi",
                NetworkInterfaceType.Ethernet
                    or NetworkInterfaceType.GigabitEthernet => "Ethernet",
                _ => n.Name,
            };
            return (n.Name, kind, ip);
        }
        // The address is known but no up interface claims it, so name and kind are empty.
        return ("", "", ip);
    }

    /// <summary>Network profile via COM INetworkListManager. Returns
    /// Unknown if the API is missing or no connected network is found.</summary>
    public static (NetCategory cat, string ssid) Category()
    {
        try
        {
            var t = Type.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"));
            if (t == null) return (NetCategory.Unknown, "");
            dynamic mgr = Activator.CreateInstance(t)!;
            var list = new List<(NetCategory cat, string ssid)>();
            // Flag 1 limits the list to connected networks.
            foreach (dynamic n in mgr.GetNetworks(1 /*NLM_ENUM_NETWORK_CONNECTED*/))
            {
                int cat = n.GetCategory();
                string name = n.GetName();
                list.Add((cat switch
                {
                    0 => NetCategory.Public,
                    1 => NetCategory.Private,
                    2 => NetCategory.Domain,
                    _ => NetCategory.Unknown,
                }, name));
            }
            if (list.Count == 0) return (NetCategory.Unknown, "");
            // Public wins over Private, so a restrictive profile on any connected
            // network is reported. Ethernet can read Public while Wi-Fi is Private.
            var pub = list.FirstOrDefault(x => x.cat == NetCategory.Public);
            // A default tuple has a null ssid, which marks that no Public network was found.
            return pub.ssid != null ? pub : list[0];
        }
        catch (Exception) { return (NetCategory.Unknown, ""); }
    }

    /// <summary>Whether any non-loopback interface that is up has an IPv4 address.</summary>
    public static bool HasIPv4 =>
        NetworkInterface.GetAllNetworkInterfaces().Any(n =>
            n.OperationalStatus == OperationalStatus.Up &&
            n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
            n.GetIPProperties().UnicastAddresses.Any(u => u.Address.AddressFamily == AddressFamily.InterNetwork));
}
