namespace AppAnimation2d.Core.Telemetry;

using System.Text.Json.Serialization;

/// <summary>What the application remembers about telemetry between launches.</summary>
public sealed record TelemetryState
{
    public bool Asked { get; init; }
    public bool Enabled { get; init; }
    public string? InstallId { get; init; }

    /// <summary>True after the install event has been reported once.</summary>
    public bool InstallReported { get; init; }

    /// <summary>How many times the application has launched on this installation.</summary>
    public int Launches { get; init; }

    public DateTimeOffset? LastSent { get; init; }

    /// <summary>
    /// System.Text.Json binds saved properties through this constructor by parameter name. A field
    /// missing from the file takes the default given here.
    /// </summary>
    public TelemetryState(bool Asked = false, bool Enabled = false, string? InstallId = null,
                          bool InstallReported = false, int Launches = 0, DateTimeOffset? LastSent = null)
    {
        this.Asked = Asked;
        this.Enabled = Enabled;
        this.InstallId = InstallId;
        this.InstallReported = InstallReported;
        this.Launches = Launches;
        this.LastSent = LastSent;
    }

    /// <summary>
    /// The out parameters follow the constructor's parameter order, so positional deconstruction
    /// mirrors construction.
    /// </summary>
    public void Deconstruct(out bool Asked, out bool Enabled, out string? InstallId,
                            out bool InstallReported, out int Launches, out DateTimeOffset? LastSent)
    {
        Asked = this.Asked;
        Enabled = this.Enabled;
        InstallId = this.InstallId;
        InstallReported = this.InstallReported;
        Launches = this.Launches;
        LastSent = this.LastSent;
    }
}
