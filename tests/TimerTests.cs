/*
 * Checks that a one-second Timer fires when its updates pass the duration, then starts again,
 * fires after ForceExpire, and stays silent when disabled.
 */
using Xunit;

public class TimerTests
{
    [Fact]
    public void ExpiresOnceADurationThenStartsAgain()
    {
        var t = new Timer(1f);
        Assert.False(t.Update(0.6f));
        Assert.True(t.Update(0.6f));
        Assert.False(t.Update(0.6f));
        t.ForceExpire();
        Assert.True(t.Update(0f));
        t.Enabled = false;
        Assert.False(t.Update(5f));
    }
}
