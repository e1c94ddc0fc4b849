using AppAnimation2d.Core.Update;

namespace AppAnimation2d.App.Services;

/// <summary>What a check against the published manifest found.</summary>
public enum UpdateCheck
{
    /// <summary>No manifest could be read: no network, a 404 or a stale cache.</summary>
    Offline,
    UpToDate,
    Available,
}

/// <summary>
/// A newer version offered to this build, as <see cref="UpdateService"/> reads it off the manifest
/// for the channel the build came from.
/// </summary>
/// <param name="Version">The version offered.</param>
/// <param name="Notes">Its release notes in the active language ("" when there are none).</param>
/// <param name="Package">The installer this build can download and run itself, or null when the
/// update is taken from <paramref name="Page"/> (a store, a .deb or a release page).</param>
/// <param name="Page">Where the update is installed from by hand.</param>
/// <param name="Channel">The distribution channel the offer is for.</param>
public sealed record UpdateOffer(string Version, string Notes, UpdatePackage? Package, string Page, AppChannel Channel);
