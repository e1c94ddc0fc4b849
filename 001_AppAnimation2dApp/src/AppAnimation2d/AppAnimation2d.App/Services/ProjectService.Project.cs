using AppAnimation2d.Core;
using AppAnimation2d.Core.Autosave;
using AppAnimation2d.Core.Audio;
using AppAnimation2d.Core.Story;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Views;
using AppAnimation2d.Rendering;
using AppAnimation2d.Core.Video;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;

namespace AppAnimation2d.App.Services;

public sealed partial class ProjectService
{
}
