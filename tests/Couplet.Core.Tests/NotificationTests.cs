/*
 * Checks the PC's mirror of phone notifications: posts, snapshots, removals and dismissing from
 * the PC, actions and replies with their results, and commands with no phone connected. Post
 * builds a notification with a plain action "a1" and a reply action "r1", and only its key, time,
 * text and kind vary.
 */
using Couplet.Core;

namespace Couplet.Core.Tests;

public class NotificationTests
{
    static object Post(string key, long ts, string text = "Hi", string kind = "msg") => new
    {
        t = "sync.notif.post", key, app = "Chat", title = "Sam", text, ts, kind,
        actions = new object[] { new { id = "a1", title = "Mark as read" }, new { id = "r1", title = "Reply", reply = true } },
    };

    [Fact]
    public async Task Posts_snapshots_removals_and_pc_dismiss()
    {
        await using var rig = await Rig.StartAsync();
        var posted = new List<string>();
        var removed = new List<string>();
        rig.Sync.NotificationPosted += n => posted.Add(n.Key);
        rig.Sync.NotificationRemoved += removed.Add;

        await rig.PhoneSaysAsync(Post("k1", 1));
        // A second post of k1 updates its text without raising NotificationPosted again, so posted
        // lists k1 once.
        await rig.PhoneSaysAsync(Post("k1", 2, "Hi again"));
        await rig.PhoneSaysAsync(Post("k2", 3));
        Assert.Equal(["k1", "k2"], posted);
        // Items are ordered newest first by ts.
        Assert.Equal(["k2", "k1"], rig.Sync.Notifications.Items.Select(n => n.Key));
        Assert.Equal("Hi again", rig.Sync.Notifications.Get("k1")?.Text);

        // A snapshot replaces the whole list, so k1 and k2 are gone.
        await rig.PhoneSaysAsync(new { t = "sync.notif.snapshot", items = new[] { Post("k3", 4) } });
        Assert.Equal(["k3"], rig.Sync.Notifications.Items.Select(n => n.Key));
        await rig.PhoneSaysAsync(new { t = "sync.notif.remove", key = "k3" });
        Assert.Empty(rig.Sync.Notifications.Items);
        Assert.Equal(["k3"], removed);

        await rig.PhoneSaysAsync(Post("k4", 5));
        // Dismissing removes the item locally and sends sync.notif.remove with its key to the
        // phone.
        await rig.Sync.DismissAsync("k4");
        Assert.Null(rig.Sync.Notifications.Get("k4"));
        await rig.Phone.WaitForAsync("sync.notif.remove", m => m.S("key") == "k4");
    }

    [Fact]
    public async Task Actions_and_replies_reach_the_phone_and_their_results_come_back()
    {
        await using var rig = await Rig.StartAsync();
        var results = new List<(string, bool, string?)>();
        rig.Sync.ActionResult += (req, ok, error) => results.Add((req, ok, error));
        await rig.PhoneSaysAsync(Post("k1", 1));

        // ActionAsync returns a request id that is sent with the action and comes back in the
        // result.
        var req = await rig.Sync.ActionAsync("k1", "a1");
        var action = await rig.Phone.WaitForAsync("sync.notif.action", m => m.S("req") == req);
        Assert.Equal("a1", action.S("action"));
        await rig.PhoneSaysAsync(new { t = "sync.notif.result", req, ok = false, error = "gone" });
        Assert.Equal([(req!, false, (string?)"gone")], results);

        // ReplyAsync uses the notification's reply action, r1, and sends the text in "reply".
        var reply = await rig.Sync.ReplyAsync("k1", "On my way");
        var sent = await rig.Phone.WaitForAsync("sync.notif.action", m => m.S("req") == reply);
        Assert.Equal(("r1", "On my way"), (sent.S("action"), sent.S("reply")));
    }

    [Fact]
    public async Task Commands_fail_cleanly_without_a_phone()
    {
        await using var rig = await Rig.StartAsync();
        await rig.Phone.DisconnectAsync();
        await Rig.Until(() => !rig.Sync.IsConnected);
        // With no phone, ReplyAsync returns null, the others return false, and no local state
        // changes: Ringing stays false and no share is recorded.
        Assert.Null(await rig.Sync.ReplyAsync("k1", "text"));
        Assert.False(await rig.Sync.RingAsync());
        Assert.False(rig.Sync.Ringing);
        Assert.False(await rig.Sync.SendShareAsync("text"));
        Assert.Empty(rig.Sync.Shares);
    }
}
