using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace FennoRa;

/// <summary>
/// Per-state feature options; survive save/load so the booth runs unattended.
/// </summary>
public class FeatureOptions
{
    public int Copies { get; set; } = 1;
    public int PriceCents { get; set; } = 0;
    public bool AllowRetake { get; set; } = false;
}

/// <summary>
/// One step of a workflow: name, feature, background image, a media folder,
/// a playlist, trigger, timeout, transition and the feature's option block.
/// </summary>
public class WorkflowState
{
    public int Id { get; set; }
    public string Name { get; set; } = "Step";
    public FeatureType Feature { get; set; } = FeatureType.NoFeature;
    public string BackgroundPath { get; set; } = "";
    /// <summary>The media folder played during the state.</summary>
    public string MediaFolder { get; set; } = "";
    public TriggerType Trigger { get; set; } = TriggerType.Touch;
    public TransitionApi Transition { get; set; } = TransitionApi.GoToNext;
    /// <summary>Screen to jump to when Transition is GoToState.</summary>
    public int GotoStateId { get; set; } = -1;
    public int TimeoutMs { get; set; } = -1; // -1 = none
    /// <summary>Sound played when this state is entered (optional).</summary>
    public string AudioPath { get; set; } = "";
    /// <summary>Pictures shown on successive sessions of this screen.</summary>
    public List<string> Playlist { get; set; } = new();
    public FeatureOptions Options { get; set; } = new();

    // Seconds for the editor; serialises as TimeoutMs.
    [JsonIgnore]
    public double Seconds
    {
        // Zero or negative timeouts, including -1 for none, show as 0 seconds.
        get => TimeoutMs <= 0 ? 0 : TimeoutMs / 1000.0;
        // Entering 0 stores 0 rather than -1, so a cleared field becomes an immediate timeout, not
        // none. For example, 2.5 s is stored as 2500.
        set => TimeoutMs = (int)Math.Round(value * 1000);
    }

    /// <summary>The picture this visit of this screen shows: session 2 has the second
    /// item of the playlist, session 3 the third, and so on round again. With an empty
    /// playlist every session shows <see cref="BackgroundPath"/>.</summary>
    public string FileForSession(int session)
    {
        if (Playlist.Count == 0) return BackgroundPath;
        // Session 1 and anything below it take item 0. With three items, session 4 takes item 0
        // again.
        return Playlist[(Math.Max(1, session) - 1) % Playlist.Count];
    }
}

public class Workflow
{
    public ObservableCollection<WorkflowState> States { get; set; } = new();
    /// <summary>How many photos the result holds (1 single, 4 multi/strip).</summary>
    public int ShotCount { get; set; } = 1;

    public WorkflowState? ByIndex(int i) => i >= 0 && i < States.Count ? States[i] : null;

    /// <summary>
    /// Returns null when no state has the id, and ResolveNext then ends the session.
    /// </summary>
    public int? IndexOfId(int id)
    {
        for (var i = 0; i < States.Count; i++)
            if (States[i].Id == id) return i;
        return null;
    }

    /// <summary>The state a session moves to after the one at index <paramref name="from"/>.</summary>
    public int? ResolveNext(int from)
    {
        var s = ByIndex(from);
        if (s == null) return null;
        switch (s.Transition)
        {
            case TransitionApi.EndWorkflow:
                return null;
            case TransitionApi.GoToState:
                return IndexOfId(s.GotoStateId);
            default:
                // Past the last screen there is no next state, so the session ends even without
                // EndWorkflow.
                return from + 1 < States.Count ? from + 1 : null;
        }
    }

    /// <summary>The state a booth session turns away to: the first Attract screen of
    /// the workflow when it has one, else the first screen.</summary>
    public int AttractIndex()
    {
        for (var i = 0; i < States.Count; i++) if (States[i].Feature == FeatureType.Attract) return i;
        return 0;
    }

    /// <summary>Keeps the persisted ids and default transitions
    /// coherent after adding or removing screens.</summary>
    public void Normalize()
    {
        for (var i = 0; i < States.Count; i++)
        {
            // Ids are rewritten to positions, so GotoStateId values are indexes after this and
            // must be shifted whenever screens move.
            States[i].Id = i;
            // The last screen ends the workflow; the others go on to the next one.
            if (States[i].Transition != TransitionApi.GoToState)
                States[i].Transition = i == States.Count - 1 ? TransitionApi.EndWorkflow : TransitionApi.GoToNext;
        }
    }

    /// <summary>Inserts the Decorate screen before Share, or before the End screen when no
    /// Share screen exists, else at the end. A workflow already containing decorate is left unchanged.</summary>
    public bool AddDecorateStep()
    {
        // Decorate is the Signature feature; a second one is never added.
        if (States.Any(s => s.Feature == FeatureType.Signature)) return false;
        // The first Normalize makes ids equal indexes, so the insertion index can be compared with
        // GotoStateId.
        Normalize();
        var index = States.ToList().FindIndex(s => s.Feature == FeatureType.ShareMenu);
        // Placing it before Share keeps Decorate ahead of the result screen. Failing both
        // searches, it goes at the end.
        if (index < 0) index = States.ToList().FindIndex(s => s.Feature == FeatureType.End);
        if (index < 0) index = States.Count;
        // GoTo targets at or after the insertion point move one screen later.
        foreach (var state in States)
            if (state.Transition == TransitionApi.GoToState && state.GotoStateId >= index) state.GotoStateId++;

        States.Insert(index, new WorkflowState
        {
            Name = "Decorate", Feature = FeatureType.Signature,
            Trigger = TriggerType.Touch, TimeoutMs = -1,
        });
        // The second Normalize renumbers the ids and makes the new last screen EndWorkflow.
        Normalize();
        return true;
    }

    /// <summary>Removes the Decorate screen and updates GoTo targets and defaults.</summary>
    public bool RemoveDecorateStep()
    {
        Normalize();
        var index = States.ToList().FindIndex(s => s.Feature == FeatureType.Signature);
        if (index < 0) return false;
        States.RemoveAt(index);
        foreach (var state in States)
            if (state.Transition == TransitionApi.GoToState && state.GotoStateId > index) state.GotoStateId--;
        Normalize();
        return true;
    }

    /// <summary>The opening selection flow, pre-filled with a default attract
    /// photo (picking a different background is the user's job).</summary>
    public static Workflow MakeSelectionFlow()
    {
        return new Workflow
        {
            States =
            {
                new WorkflowState
                {
                    Id = 0, Name = "Attract", Feature = FeatureType.Attract,
                    BackgroundPath = "attract.png", MediaFolder = "Attract",
                    Trigger = TriggerType.Touch,
                },
                new WorkflowState
                {
                    Id = 1, Name = "Selection", Feature = FeatureType.Selection,
                    BackgroundPath = "", MediaFolder = "Selection", Trigger = TriggerType.Touch,
                },
            },
        };
    }

    /// <summary>The single-photo workflow, screen for screen: light ring on, countdown
    /// 3-2-1, light ring off, one exposure, a compliment, a preview, the check for more
    /// shots, then the template render, the review, the result screen and the end.</summary>
    public static Workflow MakeSingleshot() => MakeShotFlow(1);
    /// <summary>The multi-photo button's flow: four bursts, one template.</summary>
    public static Workflow MakeMultishot() => MakeShotFlow(4);
    /// <summary>The strip flow's default: four bursts, one vertical strip.</summary>
    public static Workflow MakeStripshot() => MakeShotFlow(4);

    /// <summary>The shot workflow. <paramref name="countdownClip"/> names a video in the
    /// workflow's imports/Countdown folder to play there; <paramref name="complimentClip"/>
    /// does the same for imports/Compliment.</summary>
    public static Workflow MakeShotFlow(int shots, string countdownClip = "", string complimentClip = "")
    {
        // At least one shot is kept, even when zero or a negative count is asked for.
        var wf = new Workflow { ShotCount = Math.Max(1, shots) };
        int id = 0;
        // light on, countdown, light off, shutter, compliment.
        // Both clips live in the workflow's own import folders (Countdown, Compliment).
        Step("Light ring on", FeatureType.Function, file: "Light Ring On", t: TriggerType.Time, ms: 0);
        // An empty clip name leaves BackgroundPath empty, and the step plays nothing from imports.
        Step("Countdown 3, 2, 1", FeatureType.Animation,
            file: countdownClip == "" ? "" : "imports/Countdown/" + countdownClip,
            t: TriggerType.Time, ms: 3600)
            .MediaFolder = "Countdown";
        Step("Light ring off", FeatureType.Function, file: "Light Ring Off", t: TriggerType.Time, ms: 0);
        Step("Take picture", FeatureType.WebcamPhoto, t: TriggerType.Time, ms: 250);
        Step("Compliment", FeatureType.Animation,
            file: complimentClip == "" ? "" : "imports/Compliment/" + complimentClip,
            t: TriggerType.Time, ms: 2000)
            .MediaFolder = "Compliment";
        Step("Preview picture", FeatureType.PreviewRaw, t: TriggerType.Time, ms: 3000);
        Step("More shots left?", FeatureType.MoreShots, t: TriggerType.Time, ms: 0);
        Step("Render onto template", FeatureType.RenderTemplate, t: TriggerType.Time, ms: 0);
        Step("Review template", FeatureType.ReviewTemplate, t: TriggerType.Touch, ms: -1);
        Step("Result screen", FeatureType.ShareMenu, t: TriggerType.Touch, ms: -1);
        // Only End is given EndWorkflow here. The other steps chain with GoToNext in the order
        // they are added, with ids 0 to 10.
        Step("End", FeatureType.End, t: TriggerType.Time, ms: 0, tr: TransitionApi.EndWorkflow);
        return wf;

        // Appends a screen with the next id and returns it.
        WorkflowState Step(string name, FeatureType f, string file = "", string audio = "",
            TriggerType t = TriggerType.Touch, int ms = -1,
            TransitionApi tr = TransitionApi.GoToNext)
        {
            wf.States.Add(new WorkflowState
            {
                Id = id++, Name = name, Feature = f, BackgroundPath = file, AudioPath = audio,
                Trigger = t, TimeoutMs = ms, Transition = tr,
            });
            // Returning the state lets the caller set extra fields, as the countdown and
            // compliment steps do with MediaFolder.
            return wf.States[^1];
        }
    }
}
