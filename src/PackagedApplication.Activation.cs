using System.Runtime.InteropServices;

namespace WorkSkin.Windows;

internal static partial class PackagedApplication
{
    /// <summary>
    /// The Windows activation manager; it is cast to IApplicationActivationManager.
    /// </summary>
    [ComImport, Guid("45BA127D-10A8-46EA-8AB7-56EA9078943C")]
    private class ApplicationActivationManager
    {
    }
}
