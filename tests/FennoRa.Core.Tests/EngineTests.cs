namespace FennoRa.Tests;

/// <summary>Guest sessions through BoothEngine, driven as the booth window drives them.</summary>
public class EngineTests
{
    [Fact]
    public void SingleShot_RunsFromAttractToTheEnd()
    {
        var booth = new Booth().Start();
        Assert.Equal("Selection", booth.State);
        booth.Tap("Single Shot");
        booth.RunTo("Review template");
        booth.Tap("Continue");
        Assert.Equal("Result screen", booth.State);
        booth.Tap("Done");
        booth.RunUntil(() => booth.Engine.Phase == EnginePhase.Idle, "attract");

        Assert.Equal("Attract", booth.State);
        Assert.Equal(new[] { EventType.SessionStarted, EventType.PhotoCaptured, EventType.OutputReady, EventType.SessionEnded },
                     booth.Types);
        string dir = Path.Combine(booth.Settings.OutputDir, booth.Payload(EventType.SessionStarted));
        string raw = booth.Payload(EventType.PhotoCaptured), final = booth.Payload(EventType.OutputReady);
        Assert.Equal(dir, Path.GetDirectoryName(raw));
        Assert.StartsWith("raw_1_", Path.GetFileName(raw));
        Assert.True(File.Exists(raw));
        Assert.StartsWith("final_", Path.GetFileName(final));
        Assert.Equal(new[] { raw }, File.ReadAllLines(final));
        Assert.Equal(booth.Payload(EventType.SessionStarted), booth.Payload(EventType.SessionEnded));
        Assert.Contains("DoneClicked", booth.Events.Names);
    }
}
