namespace AppAnimation2d.App.Services;

/// <summary>How a build is distributed (AppBuild.Channel): it decides where the update check looks.</summary>
public enum AppChannel
{
    Store,
    Development,
    Direct,
    /// <summary>A side-loaded build is updated directly.</summary>
    SideLoad = Direct,
}
