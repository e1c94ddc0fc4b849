namespace AppAnimation2d.Rendering;

/// <summary>The bucket's publish verdict.</summary>
public enum BucketResult
{
    /// <summary>The stroke carries its new drawing span.</summary>
    Filled,

    /// <summary>The fill was recoloured.</summary>
    Recolored,

    /// <summary>A pass leaked past the bucket's limits; nothing published.</summary>
    Leak,

    /// <summary>The ring has no interior to fill.</summary>
    NothingToFill,

    // The App's name for the same verdict.
    Leaked = Leak,
}

/// <summary>The outcome of a single fill pass.</summary>
internal enum PassOutcome
{
    Filled,
    Open,
    Blocked,
}
