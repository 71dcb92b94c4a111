/*
 * Tests how phone notification posts become text conversations. SMS posts with a reply action
 * build a conversation. Replies reach the phone as notification actions keyed by request id. Later
 * result messages set each reply's status, which is saved to texts.json.
 */
using Couplet.Core;

namespace Couplet.Core.Tests;

public class TextsTests
{
    /// <summary>
    /// Posts that share a key land in one conversation, as the two k1 posts below show.
    /// </summary>
    static object Sms(string key, long ts, string text) => new
    {
        t = "sync.notif.post", key, app = "Messages", title = "Mom", text, ts, kind = "sms",
        actions = new object[] { new { id = "reply", title = "Reply", reply = true } },
    };

    [Fact]
    public async Task A_conversation_is_built_replied_to_and_kept()
    {
        await using var rig = await Rig.StartAsync();
        await rig.PhoneSaysAsync(Sms("k1", 1000, "Dinner?"));
        await rig.PhoneSaysAsync(Sms("k1", 2000, "At 7"));
        // A non-SMS kind, so Assert.Single shows it adds no conversation.
        await rig.PhoneSaysAsync(new { t = "sync.notif.post", key = "chat", title = "Sam", text = "yo", ts = 3, kind = "msg" });
        var conv = Assert.Single(rig.Sync.Texts.Conversations);
        Assert.Equal(("Mom", "k1"), (conv.Name, conv.ReplyKey));
        Assert.Equal(["Dinner?", "At 7"], conv.Messages.Select(m => m.Text));

        var ok = await rig.Sync.ReplyInConversationAsync(conv.Id, "Sure");
        // Each reply returns its request id, and both stay Sending until a result names that id.
        var bad = await rig.Sync.ReplyInConversationAsync(conv.Id, "Bring wine?");
        var action = await rig.Phone.WaitForAsync("sync.notif.action", m => m.S("req") == ok);
        Assert.Equal(("reply", "Sure"), (action.S("action"), action.S("reply")));
        Assert.All(rig.Sync.Texts.Get(conv.Id)!.Messages.Where(m => m.Outgoing), m => Assert.Equal(TextStatus.Sending, m.Status));

        await rig.PhoneSaysAsync(new { t = "sync.notif.result", req = ok, ok = true });
        await rig.PhoneSaysAsync(new { t = "sync.notif.result", req = bad, ok = false });
        // A fresh store read from disk proves the statuses were saved, not only held in memory.
        var kept = new TextsStore(Path.Combine(rig.Dir, "data", "texts.json")).Get(conv.Id)!;
        Assert.Equal([TextStatus.Received, TextStatus.Received, TextStatus.Sent, TextStatus.Failed], kept.Messages.Select(m => m.Status));
    }

    [Fact]
    public async Task No_reply_once_the_notification_is_gone()
    {
        await using var rig = await Rig.StartAsync();
        await rig.PhoneSaysAsync(Sms("k1", 1000, "Dinner?"));
        // Removing the notification clears ReplyKey but keeps the conversation, so a later reply
        // yields null and sends no action.
        await rig.PhoneSaysAsync(new { t = "sync.notif.remove", key = "k1" });
        var conv = Assert.Single(rig.Sync.Texts.Conversations);
        Assert.Null(conv.ReplyKey);
        Assert.Null(await rig.Sync.ReplyInConversationAsync(conv.Id, "late"));
        Assert.Equal(0, rig.Count("sync.notif.action"));
    }
}
