namespace FennoRa;

/// <summary>Tipos de feature de un estado del workflow.</summary>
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

/// <summary>Eventos que alimentan triggers y transiciones. "Event" es el comodín.</summary>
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
    Event,            // comodín: cualquier evento del bus cuenta
    Payment,
    SpaceBar,
}

/// <summary>Lo que una transición hace al dispararse.</summary>
public enum TransitionApi
{
    GoToNext,
    GoToState,
    EndWorkflow,
}

/// <summary>Estado de la licencia offline.</summary>
public enum LicenseStatus
{
    /// <summary>
    /// Valid is the zero value, so a default(LicenseStatus) reads as valid.
    /// </summary>
    Valid,
    Missing,        // no hay archivo de licencia
    BadFormat,
    BadSignature,
    Expired,
    WrongMachine,   // huella de esta PC incompatible
}

/// <summary>Fase del motor: inactivo o ejecutando un estado.</summary>
public enum EnginePhase { Idle, RunningState }

/// <summary>Tipo de contenido de un slide.</summary>
public enum SlideKind { Image, Video }

/// <summary>Evento del bus.</summary>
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
