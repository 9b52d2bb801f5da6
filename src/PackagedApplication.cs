/*
 * Finds Store-packaged installs of a supported app and launches them. It scans the current user's
 * package repository registry key, newest package version first, and keeps packages whose key name
 * or DisplayName contains one of the app's registry names. For each kept package it reads the
 * Application Executable entries from AppxManifest.xml and filters them through
 * ApplicationExecutable.IsValid. ResolveId walks up from an executable to the nearest manifest and
 * builds an app user model ID from it. TryActivate passes that ID to the COM activation manager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Microsoft.Win32;

namespace WorkSkin.Windows;

internal static partial class PackagedApplication
{
    private const string PackageRepositorySubKey = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";

    /// <summary>
    /// This is a lazy iterator, so the registry key is opened only when enumeration starts and
    /// disposed when it ends. The same path can be yielded more than once if several packages
    /// match.
    /// </summary>
    public static IEnumerable<string> FindStoreExecutables(SupportedAIApplication app, string repositorySubKey = PackageRepositorySubKey)
    {
        using var repository = Registry.CurrentUser.OpenSubKey(repositorySubKey);
        if (repository is null)
        {
            yield break;
        }

        // Subkeys whose names yield no version are dropped. The rest are ordered newest first, so
        // callers taking the first result get the highest package version.
        foreach (var name in repository.GetSubKeyNames()
            .Select(name => new { Name = name, Version = TryParsePackageVersion(name) })
            .Where(entry => entry.Version is not null)
            .OrderByDescending(entry => entry.Version))
        {
            using var package = repository.OpenSubKey(name.Name);
            if (package is null)
            {
                continue;
            }

            var displayName = package.GetValue("DisplayName") as string;
            // Matching is a case-insensitive substring test, so a short name such as "Qoder" also
            // matches longer package names containing it.
            var matchesApp = app.RegistryNames.Any(entryName => name.Name.Contains(entryName, StringComparison.OrdinalIgnoreCase)
                || (displayName?.Contains(entryName, StringComparison.OrdinalIgnoreCase) ?? false));
            if (!matchesApp)
            {
                continue;
            }

            if (package.GetValue("PackageRootFolder") is not string packageRoot || string.IsNullOrWhiteSpace(packageRoot))
            {
                continue;
            }

            foreach (var executable in ManifestExecutables(packageRoot))
            {
                if (ApplicationExecutable.IsValid(executable, app))
                {
                    yield return executable;
                }
            }
        }
    }

    private static IEnumerable<string> ManifestExecutables(string packageRoot)
    {
        XDocument manifest;
        try
        {
            // Any load failure, such as a missing file or malformed XML, makes this package
            // contribute nothing instead of throwing.
            manifest = XDocument.Load(Path.Combine(packageRoot, "AppxManifest.xml"));
        }
        catch
        {
            yield break;
        }

        // Comparing LocalName ignores the manifest's XML namespace.
        var applications = manifest.Descendants()
            .Where(node => node.Name.LocalName == "Application");
        foreach (var application in applications)
        {
            var executable = (string?)application.Attribute("Executable");
            if (executable is { Length: > 0 })
            {
                // Forward slashes in the manifest path are converted, and GetFullPath resolves the
                // result against the package root.
                yield return Path.GetFullPath(Path.Combine(packageRoot, executable.Replace('/', Path.DirectorySeparatorChar)));
            }
        }
    }

    private static Version? TryParsePackageVersion(string packageFullName)
    {
        var parts = packageFullName.Split('_');
        return parts.Length >= 3 && Version.TryParse(parts[1], out var version) ? version : null;
    }

    public static string? ResolveId(string executable)
    {
        var directory = Directory.GetParent(executable);
        while (directory is not null)
        {
            var manifestPath = Path.Combine(directory.FullName, "AppxManifest.xml");
            if (File.Exists(manifestPath))
            {
                var manifest = XDocument.Load(manifestPath);
                // First throws if the manifest has no Identity element.
                var identity = manifest.Descendants().First(node => node.Name.LocalName == "Identity");
                // Entries are matched by resolved full path, compared case-insensitively. An entry
                // with no Executable attribute resolves to the directory itself, so it never
                // matches a file.
                var application = manifest.Descendants()
                    .FirstOrDefault(node => node.Name.LocalName == "Application"
                        && string.Equals(
                            Path.GetFullPath(Path.Combine(directory.FullName, ((string?)node.Attribute("Executable") ?? "").Replace('/', Path.DirectorySeparatorChar))),
                            Path.GetFullPath(executable),
                            StringComparison.OrdinalIgnoreCase));
                if (application is null)
                {
                    throw new InvalidOperationException("安装包中未找到匹配的应用入口");
                }

                var version = directory.Name.Split('_').Last();
                return $"{(string?)identity.Attribute("Name")}_{version}!{(string?)application.Attribute("Id")}";
            }

            directory = directory.Parent;
        }

        // Null means no ancestor directory holds a manifest, and TryActivate turns this into
        // false.
        return null;
    }

    public static bool TryActivate(string executable, string arguments)
    {
        var appId = ResolveId(executable);
        if (appId is null)
        {
            return false;
        }

        var manager = (IApplicationActivationManager)new ApplicationActivationManager();
        try
        {
            // AO_NOERRORUI
            manager.ActivateApplication(appId, arguments, 2, out _);
        }
        finally
        {
            // The COM object is released even when ActivateApplication throws; that exception
            // still propagates to the caller.
            Marshal.FinalReleaseComObject(manager);
        }
        return true;
    }

    /// <summary>
    /// Only the first method slot is declared, so its position and signature must match the native
    /// interface.
    /// </summary>
    [ComImport, Guid("2E941141-7F97-4756-BA1D-9DECDE894A3D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IApplicationActivationManager
    {
        void ActivateApplication([MarshalAs(UnmanagedType.LPWStr)] string appUserModelId, [MarshalAs(UnmanagedType.LPWStr)] string? arguments, uint options, out uint processId);
    }
}
