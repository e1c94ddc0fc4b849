namespace AppAnimation2d.App.Services;

using System;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Perspective;

/// <summary>
/// Estado gestionado de la aplicación: el almacén local y los servicios que dependen de él.
/// </summary>
public static class AppStore
{
    /// <summary>
    /// The store is opened on first use of Store, and never by Close.
    /// </summary>
    private static readonly Lazy<LocalStore> Instance = new(Open);

    /// <summary>
    /// Each service is built on first access, from the shared Store.
    /// </summary>
    private static WorkspaceCatalog? _workspaces;
    private static CurveLibrary? _curves;
    private static PerspectivePresets? _perspectives;
    private static EffectPresets? _effects;
    private static RecentProjects? _recent;

    /// <summary>Base de datos compartida.</summary>
    public static LocalStore Store => Instance.Value;

    /// <summary>Catálogo de espacios de trabajo.</summary>
    public static WorkspaceCatalog Workspaces =>
        _workspaces ?? (_workspaces = new WorkspaceCatalog(Store));

    /// <summary>Biblioteca de curvas.</summary>
    public static CurveLibrary Curves =>
        _curves ?? (_curves = new CurveLibrary(Store));

    /// <summary>Presets de perspectiva.</summary>
    public static PerspectivePresets Perspectives =>
        _perspectives ?? (_perspectives = new PerspectivePresets(Store));

    /// <summary>Presets de efectos.</summary>
    public static EffectPresets Effects =>
        _effects ?? (_effects = new EffectPresets(Store));

    /// <summary>Proyectos recientes.</summary>
    public static RecentProjects Recent =>
        _recent ?? (_recent = new RecentProjects(Store));

    /// <summary>
    /// Any exception from OpenOrRecover is caught here and a ":memory:" store is returned, so such
    /// an error never reaches callers of Store.
    /// </summary>
    private static LocalStore Open()
    {
        var path = LocalStore.ActivePath;
        try
        { return LocalStore.OpenOrRecover(path); }
        catch (Exception) { return new LocalStore(":memory:"); }
    }

    /// <summary>Cierra la base de datos.</summary>
    public static void Close()
    {
        // IsValueCreated keeps Close from opening the store only to dispose it.
        if (Instance.IsValueCreated)
        { Instance.Value.Dispose(); }
    }
}
