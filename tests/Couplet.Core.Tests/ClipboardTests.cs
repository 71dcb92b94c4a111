using Couplet.Core;

namespace Couplet.Core.Tests;

public class ClipboardTests
{
    [Fact]
    public async Task A_phone_clip_is_set_acked_kept_and_not_echoed_back()
    {
        await using var rig = await Rig.StartAsync();
        rig.Sync.Clipboard.AutoSend = true;
        await rig.PhoneSaysAsync(new { t = "sync.clip", id = "c1", text = "from phone", ts = 1 });
        Assert.Equal("from phone", rig.Clip.Text);
        await rig.Phone.WaitForAsync("sync.clip.ack", m => m.S("id") == "c1");
        Assert.Contains(rig.Sync.Clipboard.History.Items, e => e.Text == "from phone" && e.FromPhone);

        // The platform reports the text it was just given as a local change.
        await rig.Sync.Clipboard.OnLocalChangedAsync("from phone", false);
        Assert.Equal(0, rig.Count("sync.clip"));
    }

    [Fact]
    public async Task A_local_copy_goes_only_with_auto_send_and_the_phone_clip_feature()
    {
        await using var rig = await Rig.StartAsync();
        await rig.Sync.Clipboard.OnLocalChangedAsync("not yet", false);
        rig.Sync.Clipboard.AutoSend = true;
        await rig.PhoneSaysAsync(new { t = "sync.features", clip = false });
        await rig.Sync.Clipboard.OnLocalChangedAsync("phone said no", false);
        await rig.PhoneSaysAsync(new { t = "sync.features", clip = true });
        await rig.Sync.Clipboard.OnLocalChangedAsync("sent", true);
        var clip = await rig.Phone.WaitForAsync("sync.clip");
        Assert.Equal("sent", clip.S("text"));
        Assert.True(clip.GetProperty("sensitive").GetBoolean());
        Assert.Equal(1, rig.Count("sync.clip"));
        // The phone stand-in acknowledges, so a send on request reports delivery.
        Assert.True(await rig.Sync.Clipboard.SendNowAsync("on request", false));
    }

    [Fact]
    public async Task Text_too_long_for_a_clip_goes_as_a_file_that_is_removed_once_delivered()
    {
        await using var rig = await Rig.StartAsync();
        var text = new string('x', 64 * 1024 + 1);
        Assert.True(await rig.Sync.Clipboard.SendNowAsync(text, false));
        var offer = await rig.Phone.WaitForAsync("sync.file.offer");
        Assert.Equal("clipboard.txt", offer.S("name"));
        await Rig.Until(() => rig.Sync.Files.Transfers.FirstOrDefault()?.State == TransferState.Done);
        Assert.Equal(text, File.ReadAllText(Path.Combine(rig.Phone.FilesDir, "clipboard.txt")));
        Assert.False(File.Exists(rig.Sync.Files.Transfers[0].SourcePath));
        Assert.Equal(0, rig.Count("sync.clip"));
    }

    [Fact]
    public void History_pins_removes_and_keeps_no_sensitive_text_on_disk()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "history.json");
        var h = new ClipHistory(path);
        h.Add("one", false, fromPhone: true);
        h.Add("secret", true, fromPhone: false);
        h.Add("two", false, fromPhone: false);
        h.SetPinned(h.Items.Single(e => e.Text == "one").Id, true);
        Assert.Equal(["one", "two", "secret"], h.Items.Select(e => e.Text));
        Assert.Equal("••••••••", h.Items.Single(e => e.Sensitive).Display);
        h.Remove(h.Items.Single(e => e.Text == "two").Id);

        Assert.DoesNotContain("secret", File.ReadAllText(path));
        var again = new ClipHistory(path);
        Assert.Equal(["one"], again.Items.Select(e => e.Text));
        Assert.True(again.Items[0].Pinned);
    }
}
