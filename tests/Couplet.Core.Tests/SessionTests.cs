/*
 * Covers a sync session from connect to end: what each side's hello2 says, battery and feature
 * updates, when PC media is sent, the digest request after a long absence, and how sessions are
 * replaced or dropped. Each test starts its own Rig, and some start several to compare cases.
 * Disconnecting and reconnecting through the rig starts a new session, which is how the tests see
 * hello2 and media sent again.
 */
using Couplet.Core;

namespace Couplet.Core.Tests;

public class SessionTests
{
    [Fact]
    public async Task Session_exchanges_hello2_battery_features_and_ends_on_disconnect()
    {
        await using var rig = await Rig.StartAsync();
        var hello = await rig.Phone.WaitForAsync("sync.hello2");
        // The PC tells a free phone pro false, with its language from the settings.
        Assert.False(hello.GetProperty("pro").GetBoolean());
        Assert.Equal("en", hello.S("lang"));
        // The test phone reports 80% at connect.
        Assert.Equal(80, rig.Sync.PhoneBattery?.Pct);

        // A percentage of 140 is clamped to 100.
        await rig.PhoneSaysAsync(new { t = "sync.battery", pct = 140, charging = true });
        Assert.Equal(new BatteryInfo { Pct = 100, Charging = true }, rig.Sync.PhoneBattery);
        await rig.PhoneSaysAsync(new { t = "sync.features", clip = false, notif = true, texts = true, media = true, files = true });
        Assert.False(rig.Sync.PhoneFeatures.Clip);

        var gone = new TaskCompletionSource();
        rig.Sync.PhoneDisconnected += () => gone.TrySetResult();
        await rig.Phone.DisconnectAsync();
        // The end of the session raises PhoneDisconnected and records LastSeenMs.
        await gone.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(rig.Sync.IsConnected);
        Assert.NotNull(rig.Sync.LastSeenMs);
    }

    [Fact]
    public async Task Pc_hello2_speaks_arabic_only_for_ar_and_says_the_clipboard_setting()
    {
        await using var rig = await Rig.StartAsync();
        // The settings are read when a new session starts, so the reconnect below sends a second
        // hello2 with them.
        rig.Settings.Language = "ar";
        rig.Settings.AutoSendClipboard = true;
        await rig.Phone.DisconnectAsync();
        await rig.ConnectAsync();
        var hellos = rig.Phone.Received.Where(m => m.S("t") == "sync.hello2").ToList();
        // Any language but "ar" is sent as "en"; the second hello2 says "ar".
        Assert.Equal(["en", "ar"], hellos.Select(h => h.S("lang")));
        Assert.True(hellos[1].GetProperty("features").GetProperty("clip").GetBoolean());
    }

    [Fact]
    public async Task Pc_media_is_sent_on_connect_and_again_only_when_the_track_changes()
    {
        await using var rig = await Rig.StartAsync();
        rig.Media.Current = new MediaMsg { Playing = true, Title = "Song", Artist = "Band", Pos = 1000 };
        rig.Media.Raise();
        await rig.Phone.WaitForAsync("sync.media", m => m.S("title") == "Song");
        rig.Media.Current = new MediaMsg { Playing = true, Title = "Song", Artist = "Band", Pos = 9000 };
        rig.Media.Raise();
        rig.Media.Current = new MediaMsg { Playing = false, Title = "Song", Artist = "Band" };
        rig.Media.Raise();
        rig.Media.Current = null;
        rig.Media.Raise();
        // "none" at connect (nothing played yet), Song playing, Song paused, none: the position move sent nothing.
        await Rig.Until(() => rig.Count("sync.media") == 4);
        // The extra wait confirms that no fifth message follows.
        await Task.Delay(200);
        Assert.Equal(4, rig.Count("sync.media"));

        // A new session is told the unchanged track.
        rig.Media.Current = new MediaMsg { Playing = true, Title = "Song", Artist = "Band" };
        rig.Media.Raise();
        await Rig.Until(() => rig.Count("sync.media") == 5);
        await rig.Phone.DisconnectAsync();
        // Reconnecting sends the current track again although it has not changed.
        await rig.ConnectAsync();
        await Rig.Until(() => rig.Count("sync.media") == 6);
        Assert.Equal("Song", rig.Phone.Received.Last(m => m.S("t") == "sync.media").S("title"));
    }

    [Fact]
    public async Task A_pro_phone_back_after_five_minutes_is_asked_for_a_digest_since_it_was_last_seen()
    {
        // Ten minutes ago, past the five-minute mark, so the Pro phone is asked for a digest since
        // then.
        var seen = SyncJson.NowMs() - 600_000;
        await using var rig = await Rig.StartAsync(pro: true, lastSeenMs: seen);
        var req = await rig.Phone.WaitForAsync("sync.ai.digest.req");
        Assert.Equal(seen, req.GetProperty("since").GetInt64());

        // One minute ago is too recent, and a free phone is never asked, so neither rig sends a
        // request.
        await using var recent = await Rig.StartAsync(pro: true, lastSeenMs: SyncJson.NowMs() - 60_000);
        await using var free = await Rig.StartAsync(pro: false, lastSeenMs: seen);
        await Task.Delay(300);
        Assert.Equal(0, recent.Count("sync.ai.digest.req") + free.Count("sync.ai.digest.req"));
    }

    [Fact]
    public async Task A_silent_link_is_dropped_and_a_new_session_of_the_phone_replaces_the_old()
    {
        await using var rig = await Rig.StartAsync();
        var old = rig.Sync.Peer;
        // A second connect of the same phone replaces the session: Peer changes and the link stays
        // up.
        await rig.Phone.ConnectAsync("127.0.0.1", rig.Host.Port);
        await Rig.Until(() => rig.Sync.Peer != old && rig.Sync.IsConnected);
        await Task.Delay(200);
        Assert.True(rig.Sync.IsConnected);

        // Pings go out every 100 ms, and a link silent for 400 ms counts as lost.
        await using var quiet = await Rig.StartAsync(linkLostAfter: TimeSpan.FromMilliseconds(400));
        await quiet.Phone.DisconnectAsync();
        // A bare client with the phone's identity connects without the Phone wrapper that reads
        // the link.
        var client = await PhoneLink.Core.PhoneLinkClient.ConnectAsync("127.0.0.1", quiet.Host.Port,
            PhoneLink.Core.DeviceIdentity.LoadOrCreate(Path.Combine(quiet.Dir, "phone")), "Pixel");
        await Rig.Until(() => quiet.Sync.IsConnected);
        // The client never reads, so it never answers a ping.
        await Rig.Until(() => !quiet.Sync.IsConnected, 5000);
        await client.DisposeAsync();
    }
}
