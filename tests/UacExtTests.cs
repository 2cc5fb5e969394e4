extern alias uacext;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using CountdownForm = uacext::CountdownForm;

[Collection("service")]
public class UacExtTests
{
    static void SetHostPath(string path)
    {
        typeof(CountdownForm).Assembly.GetType("Program").GetMethod("SetHostPath").Invoke(null, new object[] { path });
    }

    static string MarkerScript(out string marker)
    {
        marker = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var script = marker + ".sh";
        File.WriteAllText(script, "#!/bin/sh\ntouch " + marker + "\n");
        TestSupport.Run("chmod", "+x " + script);
        return script;
    }

    [Fact]
    public void CountdownClosesAtFirstTickWhenServiceHasNoTimeLeft()
    {
        SetHostPath(MarkerScript(out var marker));
        var closed = TestSupport.RunForm(() => new CountdownForm(130), form => { }, TimeSpan.FromSeconds(20));
        Assert.True(closed);
        Thread.Sleep(1000);
        Assert.False(File.Exists(marker));
    }

    [Fact]
    public void ManualCloseLaunchesOptionsWindowAndStopsTheCountdown()
    {
        SetHostPath(MarkerScript(out var marker));
        CountdownForm countdown = null;
        var closed = TestSupport.RunForm(() => countdown = new CountdownForm(130), form => form.Controls.OfType<Button>().Single().PerformClick(), TimeSpan.FromSeconds(20));
        Assert.True(closed);
        var timer = (System.Windows.Forms.Timer)typeof(CountdownForm).GetField("timer", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(countdown);
        Assert.False(timer.Enabled);
        for (int i = 0; i < 50 && !File.Exists(marker); i++) Thread.Sleep(100);
        Assert.True(File.Exists(marker));
    }
}
