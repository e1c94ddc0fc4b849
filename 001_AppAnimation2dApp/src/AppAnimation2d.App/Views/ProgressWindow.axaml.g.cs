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
    /// ProgressWindow
    /// </summary>
    public sealed partial class ProgressWindow : Avalonia.Controls.Window {
        [System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute()]
        public void InitializeComponent(bool loadXaml = true) {
            if (loadXaml) {
                global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
            }
            global::Avalonia.Controls.INameScope __nameScope = global::Avalonia.Controls.NameScopeExtensions.FindNameScope(this);
            StatusText = __nameScope?.Find<global::Avalonia.Controls.TextBlock>("StatusText");
            Bar = __nameScope?.Find<global::Avalonia.Controls.ProgressBar>("Bar");
            CancelButton = __nameScope?.Find<global::Avalonia.Controls.Button>("CancelButton");
        }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
        internal global::Avalonia.Controls.TextBlock StatusText;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
        internal global::Avalonia.Controls.ProgressBar Bar;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
        internal global::Avalonia.Controls.Button CancelButton;
    }
}

#pragma warning restore 1591
