namespace FennoRa;

/// <summary>The kinds of feature of a workflow state.</summary>
public enum FeatureType
{
    Attract,
    Selection,
    ShareMenu,
    WebcamPhoto,
    DslrPhoto,
    LiveView,
    Animation,
    BurstGif,
    BurstVideo,
    PreviewRaw,
    PreviewFinal,
    PrintCopies,
    Email,
    Mms,
    QrCode,
    PayPerPlay,
    Signature,
    Function,
    Boomerang,
    End,
    NoFeature,
    MoreShots,
    RenderTemplate,
    ReviewTemplate,
    AiPicker,
    AiSend,
    MotionBuild,
}

/// <summary>The events that feed triggers and transitions. "Event" is the wildcard.</summary>
public enum TriggerType
{
    Time,
    Touch,
    TwoHands,
    PersonDetected,
    PersonLeft,
    Smile,
    /// <summary>
    /// Transitions on Event fire for any bus event, so they should be listed after the more
    /// specific triggers they would otherwise mask.
    /// </summary>
    Event,            // wildcard: any bus event counts
    Payment,
    SpaceBar,
}

/// <summary>What a transition does when it fires.</summary>
public enum TransitionApi
{
    GoToNext,
    GoToState,
    EndWorkflow,
}

/// <summary>The state of the offline licence.</summary>
public enum LicenseStatus
{
    /// <summary>
    /// Valid is the zero value, so a default(LicenseStatus) reads as valid.
    /// </summary>
    Valid,
    Missing,        // there is no licence file
    BadFormat,
    BadSignature,
    Expired,
    WrongMachine,   // this PC's fingerprint does not match
}

/// <summary>The engine's phase: idle or running a state.</summary>
public enum EnginePhase { Idle, RunningState }

/// <summary>The kind of content of a slide.</summary>
public enum SlideKind { Image, Video }

/// <summary>An event on the bus.</summary>
public enum EventType
{
    TouchDown,
    PersonDetected,
    PersonLeft,
    SmileDetected,
    PaymentAccepted,
    SpaceBarPressed,
    KeyfobButton,
    SessionStarted,
    SessionEnded,
    StateEntered,
    PhotoCaptured,
    OutputReady,
    ShutdownRequested,
}
