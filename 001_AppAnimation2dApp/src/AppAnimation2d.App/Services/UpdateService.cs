using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using AppAnimation2d.App.Localization;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Help;
using AppAnimation2d.Core.Update;

namespace AppAnimation2d.App.Services;

public static class UpdateService
{
    public const string StoreUpdatesUri = "ms-windows-store://downloadsandupdates";

    /// <summary>
    /// Passed as-is to the downloaded installer; RunPendingInstaller relies on /relaunch=1 to
    /// reopen the app.
    /// </summary>
    private const string SilentArgs =
        @"/SILENT /SP- /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /relaunch=1";

    /// <summary>
    /// Memory only: after a restart nothing is pending, and the next download clears the folder
    /// anyway.
    /// </summary>
    private static string? _pendingInstaller;

    /// <summary>El instalador ya está en disco y esperando a que el usuario cierre Motloop.</summary>
    public static bool InstallPending => _pendingInstaller is not null;

    private static readonly UpdateClient Client = new(CreateHttp());

    private static string Folder => Path.Combine(System.Environment.GetFolderPath(
        System.Environment.SpecialFolder.LocalApplicationData), "AppAnimation2d", "updates");

    /// <summary>El chequeo silencioso del arranque: respeta la preferencia y el intervalo.</summary>
    public static async Task<UpdateOffer?> CheckOnStartAsync()
    {
        var settings = SettingsService.Current;
        // Development builds never check; the interval counts from the last fetch that returned a
        // manifest.
        if (!settings.CheckUpdates
            || AppBuild.Channel == AppChannel.Development
            || !UpdatePolicy.IsDue(settings.UpdateCheckedAt, System.DateTime.Now))
        {
            return null;
        }

        // Una caída de red al arrancar no debe despertar ningún aviso.
        var (check, offer) = await CheckAsync(manual: false);
        // Offline and up to date both give null, so a failed startup check stays silent.
        return check == UpdateCheck.Available ? offer : null;
    }

    /// <summary>Consulta la versión publicada. Manual ignora la versión que el usuario saltó.</summary>
    public static async Task<(UpdateCheck Check, UpdateOffer? Offer)> CheckAsync(bool manual)
    {
        var manifest = await Client.FetchAsync(UpdateClient.ManifestUrl);

        // Sin manifiesto no hay nada que informar: el offline, un 404 o una caché rezagada.
        if (manifest is null)
        {
            return (UpdateCheck.Offline, null);
        }

        // Stamped only once a manifest arrives, so an offline start tries again on the next launch
        // instead of waiting out the interval.
        await SettingsService.UpdateAsync(s => s with { UpdateCheckedAt = System.DateTime.Now });

        var offer = OfferFrom(manifest);
        // A build with nothing to offer is reported as up to date, not as an error.
        if (offer is null
            || !UpdatePolicy.Offers(offer.Version, AppBuild.Version, SettingsService.Current.SkippedUpdate, manual))
        {
            return (UpdateCheck.UpToDate, null);
        }
        return (UpdateCheck.Available, offer);
    }

    /// <summary>No volver a mostrar esta versión concreta hasta que salga la siguiente.</summary>
    public static Task SkipAsync(UpdateOffer offer)
        => SettingsService.UpdateAsync(s => s with { SkippedUpdate = offer.Version });

    /// <summary>Baja e instala el paquete nuevo. Devuelve false si no se pudo; el autor
    /// sigue con lo que tenía y nada a medias en disco.</summary>
    public static async Task<bool> DownloadAsync(UpdateOffer offer, IProgress<double>? progress)
    {
        var package = offer.Package;
        if (package is null)
        {
            return false;
        }

        // Cleared before each download; the file name carries the version, so each version gets
        // its own path.
        ClearFolder();
        var target = Path.Combine(Folder, $"Motloop-Setup-{offer.Version}.exe");
        if (!await Client.DownloadAsync(package, target, progress))
        {
            return false;
        }

        // Set only after a full download, so a failure leaves InstallPending false.
        _pendingInstaller = target;
        return true;
    }

    /// <summary>Relanza el instalador y deja la instalación corriendo por su cuenta.
    /// El llamador cierra Motloop en cuanto esto vuelve; el instalador silencioso sustituye
    /// los archivos y, con <c>/relaunch=1</c>, vuelve a abrir la app sola.</summary>
    public static void RunPendingInstaller()
    {
        // The file may have vanished since download; then nothing runs.
        if (_pendingInstaller is not { } installer || !File.Exists(installer))
        {
            return;
        }

        try
        {
            // Shell launch allows an elevation prompt; declining it surfaces as the Win32Exception
            // below.
            Process.Start(new ProcessStartInfo(installer, SilentArgs) { UseShellExecute = true });
        }
        catch (Win32Exception ex)
        {
            // Antivirus o directiva que bloquea el lanzamiento: el archivo sigue en disco y
            // puede instalarse a mano. No es razón para cerrar el documento sin aviso.
            Trace.TraceError($"No se pudo lanzar la actualización: {ex}");
        }
        catch (IOException ex)
        {
            Trace.TraceError($"No se pudo lanzar la actualización: {ex}");
        }
    }

    /// <summary>Lo publicado para esta compilación. null si no toca ofrecerle nada: otra
    /// tienda o un manifiesto incompleto. Los paquetes que no encajan se caen y quedan las
    /// notas, pues anunciar una versión nueva y mandarlo a descargar a mano es peor que nada.</summary>
    private static UpdateOffer? OfferFrom(UpdateManifest manifest)
    {
        var language = Loc.Instance.ActiveLanguage;
        var notes = manifest.NotesFor(language);
        // A manifest page is used only if trusted; otherwise the help home in the active language.
        var page = UpdateClient.IsTrusted(manifest.Page) ? manifest.Page : HelpWeb.Home(HelpWeb.Locale(language));

        switch (AppBuild.Channel)
        {
            case AppChannel.Store:
                // Store offers carry the store version, no package, and open the Store updates
                // page.
                var store = manifest.Store;
                return store is null
                    ? null
                    : new UpdateOffer(store, StoreNotes(manifest, store, notes), null, StoreUpdatesUri, AppChannel.Store);

            case AppChannel.Direct:
                // Only Windows gets a downloadable installer; Linux gets just a trusted link to
                // follow.
                if (OperatingSystem.IsWindows() && manifest.Windows is { } installer)
                {
                    return new UpdateOffer(manifest.Version, notes, installer, page, AppChannel.Direct);
                }
                if (OperatingSystem.IsLinux()
                    && UpdateClient.IsTrusted(manifest.Linux?.Url))
                {
                    return new UpdateOffer(manifest.Version, notes, null, manifest.Linux!.Url!, AppChannel.Direct);
                }
                break;
        }

        // Fallback with notes and page but no package, so DownloadAsync returns false for it.
        return new UpdateOffer(manifest.Version, notes, null, page, AppBuild.Channel);
    }

    /// <summary>Las notas de la tienda se publican en su propio manifiesto. Si allí va
    /// retrasada no deben firmar una versión que no es la de este aviso.</summary>
    private static string StoreNotes(UpdateManifest manifest, string store, string notes)
        => UpdateVersion.TryRead(store, out var a)
            && UpdateVersion.TryRead(manifest.Version, out var b)
            && a == b
            ? notes
            : "";

    /// <summary>Los instaladores viejos salen solos: hay uno por versión y llenarían el disco.</summary>
    private static void ClearFolder()
    {
        try
        {
            if (Directory.Exists(Folder))
            {
                // Failures are ignored; a leftover file never collides with the next version's
                // name.
                Directory.Delete(Folder, recursive: true);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
            // Lo dejamos: el descargado usa una ruta distinta por versión.
        }
    }

    private static HttpClient CreateHttp()
    {
        var http = new HttpClient();
        // Every request identifies itself as "Motloop/" plus the build version.
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"Motloop/{AppBuild.Version}");
        return http;
    }
}
