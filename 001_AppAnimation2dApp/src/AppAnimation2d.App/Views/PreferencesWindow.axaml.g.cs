#pragma warning disable 1591

namespace AppAnimation2d.App.Views {
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.CompilerServices;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Data;
    using Avalonia.Markup.Xaml;
    using Avalonia.Media;
    using Avalonia.Media.Imaging;
    using Avalonia.Metadata;
    using System.CodeDom.Compiler;
    
    
    /// <summary>
    /// PreferencesWindow
    /// </summary>
    public sealed partial class PreferencesWindow : Avalonia.Controls.Window {
    }
}

#pragma warning restore 1591
