/*
 * Runs the phone-command paths of the sync module through a Rig, which starts the PC host and a
 * paired test phone on loopback. Each test sends JSON from the phone with PhoneSaysAsync, which
 * returns once the module raises Changed, and then checks the module's state. PC-side calls are
 * checked by awaiting the outgoing message on the phone with WaitForAsync. Media, ringing, shares,
 * the Pro gate on AI and photo requests, and unlink from either side are covered. Each test
 * disposes its own Rig, so tests share no state.
 */
using Couplet.Core;

namespace Couplet.Core.Tests;

public class CommandTests
{
    [Fact]
    public async Task Media_goes_both_ways()
    {
        await using var rig = await Rig.StartAsync();
        // This media message has a title, so PhoneMedia is set; the following message with none =
        // true clears it back to null.
        await rig.PhoneSaysAsync(new { t = "sync.media", playing = true, app = "Music", title = "Tune", pos = 5, dur = 10 });
        Assert.Equal("Tune", rig.Sync.PhoneMedia?.Title);
        await rig.PhoneSaysAsync(new { t = "sync.media", none = true });
        Assert.Null(rig.Sync.PhoneMedia);

        // A PC command returns true once sent, and the phone receives it as sync.media.cmd with
        // the command name in "cmd".
        Assert.True(await rig.Sync.PhoneMediaCommandAsync("next"));
        await rig.Phone.WaitForAsync("sync.media.cmd", m => m.S("cmd") == "next");
        // A command from the phone goes to the PC media source, which TestMedia records in
        // Commands.
        await rig.PhoneSaysAsync(new { t = "sync.media.cmd", cmd = "pause" });
        Assert.Equal(["pause"], rig.Media.Commands);
    }

    [Fact]
    public async Task Ring_and_stop_from_either_side()
    {
        await using var rig = await Rig.StartAsync();
        // RingAsync sets Ringing at once and sends sync.ring with on = true; a sync.ring.stop from
        // the phone then clears it.
        Assert.True(await rig.Sync.RingAsync());
        Assert.True(rig.Sync.Ringing);
        await rig.Phone.WaitForAsync("sync.ring", m => m.GetProperty("on").GetBoolean());
        await rig.PhoneSaysAsync(new { t = "sync.ring.stop" });
        Assert.False(rig.Sync.Ringing);

        // This time the PC stops ringing itself, which clears Ringing and sends sync.ring.stop to
        // the phone.
        await rig.Sync.RingAsync();
        Assert.True(await rig.Sync.StopRingAsync());
        Assert.False(rig.Sync.Ringing);
        await rig.Phone.WaitForAsync("sync.ring.stop");
    }

    [Fact]
    public async Task Shares_go_both_ways_newest_first()
    {
        await using var rig = await Rig.StartAsync();
        ShareMsg? got = null;
        // The handler keeps only the latest share raised.
        rig.Sync.ShareReceived += s => got = s;
        await rig.PhoneSaysAsync(new { t = "sync.share", id = "s1", text = "hello", kind = "text", ts = 1 });
        // Sent without waiting for Changed; the final Shares list holds only the link and the
        // first share, so this empty-text share is not kept.
        await rig.Phone.SendAsync(new { t = "sync.share", id = "s2", text = "", ts = 2 });
        Assert.Equal("hello", got?.Text);

        // The share's kind is worked out from its text; an https address gives "link".
        Assert.True(await rig.Sync.SendShareAsync("https://example.org/a"));
        var share = await rig.Phone.WaitForAsync("sync.share");
        Assert.Equal(("https://example.org/a", "link"), (share.S("text"), share.S("kind")));
        // Shares lists the newest first: the PC's link, then the phone's text, with FromPhone
        // telling the two sides apart.
        Assert.Equal([(false, "https://example.org/a"), (true, "hello")], rig.Sync.Shares.Select(s => (s.FromPhone, s.Text)));
        // An ftp address still gives "text", so not every URL scheme counts as a link.
        Assert.Equal("text", ShareMsg.KindOf("ftp://example.org"));
    }
}

public class ProTests
{
    [Fact]
    public async Task Pro_requests_are_refused_for_a_free_phone_and_sent_for_a_pro_one()
    {
        // Without Pro, each AI and photo request returns false and nothing goes out.
        await using var free = await Rig.StartAsync();
        Assert.False(await free.Sync.RequestRepliesAsync("k"));
        Assert.False(await free.Sync.RequestDigestAsync(1));
        Assert.False(await free.Sync.RequestPhotosAsync());
        Assert.False(await free.Sync.GetPhotoAsync("p"));
        // A notification with a reply action would trigger a reply request on a Pro phone; the
        // fixed delay gives any such message time to arrive before the check.
        await free.PhoneSaysAsync(new { t = "sync.notif.post", key = "k", kind = "msg", actions = new[] { new { id = "r", reply = true } } });
        await Task.Delay(200);
        Assert.DoesNotContain(free.Phone.Received, m => m.S("t")!.EndsWith(".req") || m.S("t") == "sync.photos.get");

        await using var pro = await Rig.StartAsync(pro: true);
        Assert.True(await pro.Sync.RequestRepliesAsync("k"));
        Assert.True(await pro.Sync.RequestDigestAsync(7));
        // On a Pro phone, a posted notification with a reply action makes the PC ask for AI
        // replies for its key without any call from the test.
        await pro.PhoneSaysAsync(new { t = "sync.notif.post", key = "k2", kind = "sms", actions = new[] { new { id = "r", reply = true } } });
        await pro.Phone.WaitForAsync("sync.ai.replies.req", m => m.S("key") == "k2");
        // The digest request carries the since value passed to RequestDigestAsync, here 7.
        await pro.Phone.WaitForAsync("sync.ai.digest.req", m => m.GetProperty("since").GetInt64() == 7);

        await pro.PhoneSaysAsync(new { t = "sync.ai.replies", key = "k2", options = new[] { "Yes", "No" } });
        // Reply options from the phone are stored per notification key.
        Assert.Equal(["Yes", "No"], pro.Sync.Notifications.RepliesFor("k2"));
    }

    [Fact]
    public async Task A_digest_with_messages_is_kept_until_dismissed()
    {
        await using var rig = await Rig.StartAsync(pro: true);
        // A digest with count 3 is kept in Digest until DismissDigest clears it.
        await rig.PhoneSaysAsync(new { t = "sync.ai.digest", count = 3, groups = new[] { new { app = "Chat", n = 3, summary = "Plans" } } });
        Assert.Equal("Plans", rig.Sync.Digest?.Groups.Single().Summary);
        rig.Sync.DismissDigest();
        Assert.Null(rig.Sync.Digest);
        // A digest with count 0 is not kept, so Digest stays null.
        await rig.PhoneSaysAsync(new { t = "sync.ai.digest", count = 0 });
        Assert.Null(rig.Sync.Digest);
    }

    [Fact]
    public async Task Photos_are_listed_on_request()
    {
        await using var rig = await Rig.StartAsync(pro: true);
        // The limit passed, 24, is sent as "limit" in the request.
        Assert.True(await rig.Sync.RequestPhotosAsync(24));
        await rig.Phone.WaitForAsync("sync.photos.req", m => m.GetProperty("limit").GetInt32() == 24);
        await rig.PhoneSaysAsync(new { t = "sync.photos", items = new[] { new { id = "p1", name = "a.jpg", thumb = "AAAA" } } });
        // The phone's list fills Photos; here one item.
        Assert.Equal("a.jpg", Assert.Single(rig.Sync.Photos).Name);

        // The full photo comes as a normal file offer.
        Assert.True(await rig.Sync.GetPhotoAsync("p1"));
        await rig.Phone.WaitForAsync("sync.photos.get", m => m.S("id") == "p1");
        // The test phone sends from a real file, so it is written first.
        File.WriteAllBytes(Path.Combine(rig.Dir, "a.jpg"), [1, 2, 3]);
        await rig.Phone.SendFileAsync(Path.Combine(rig.Dir, "a.jpg"));
        await Rig.Until(() => rig.Sync.Files.Transfers.FirstOrDefault()?.State == TransferState.Done);
        // The photo lands in the received folder under its own name.
        Assert.True(File.Exists(Path.Combine(rig.Settings.ReceivedFolder, "a.jpg")));
    }
}

public class UnlinkTests
{
    [Fact]
    public async Task Unlink_from_the_pc_tells_the_phone_and_clears_its_data()
    {
        await using var rig = await Rig.StartAsync();
        // A notification is posted first so that the clear below has something to remove.
        await rig.PhoneSaysAsync(new { t = "sync.notif.post", key = "k", kind = "sms", title = "Mom", text = "hi", ts = 1 });
        // As CoupletService.UnlinkAsync: the phone is taken before the unlink is sent.
        var phone = rig.Sync.Peer!.Id;
        await rig.Sync.SendUnlinkAsync();
        rig.ForgetPhone(phone);
        // The phone still receives sync.unlink although it was unpaired right after the send.
        await rig.Phone.WaitForAsync("sync.unlink");
        // ClearPhoneData, called by ForgetPhone, emptied the notifications and the text
        // conversations.
        Assert.Empty(rig.Sync.Notifications.Items);
        Assert.Empty(rig.Sync.Texts.Conversations);
        // The session's end has landed before Unpair returned, so it leaves no last-seen time.
        await Task.Delay(500);
        Assert.Null(rig.Sync.LastSeenMs);
    }

    [Fact]
    public async Task Unlink_from_the_phone_forgets_it()
    {
        await using var rig = await Rig.StartAsync();
        var unlinked = new TaskCompletionSource();
        // The rig's UnlinkedByPhoneHandler forgets the phone, so after this event the pin is gone.
        rig.Sync.UnlinkedByPhone += _ => unlinked.TrySetResult();
        await rig.Phone.SendAsync(new { t = "sync.unlink" });
        await unlinked.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await rig.Phone.Session.WaitAsync(TimeSpan.FromSeconds(10));
        await Task.Delay(500);
        Assert.Null(rig.Sync.LastSeenMs);
        // With the pin removed, the host refuses the phone and a new connect throws IOException.
        Assert.Empty(rig.Pins.All);
        await Assert.ThrowsAsync<IOException>(() => rig.Phone.ConnectAsync("127.0.0.1", rig.Host.Port));
    }
}
