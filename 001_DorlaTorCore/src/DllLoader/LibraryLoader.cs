using System.Runtime.InteropServices;

using NLog;

using DorlaTor.Core.Native.DllLoader;

namespace DorlaTor.Core.DllLoader;

/// <summary>
/// Provides functionality for dynamically loading and interacting with unmanaged dynamic link libraries (DLLs).
/// </summary>
/// <remarks>The <see cref="LibraryLoader"/> class enables loading functions from unmanaged DLLs at runtime, similar to
/// the functionality provided by pinvoke. It abstracts the complexity of interacting with native libraries by
/// managing the loading and unloading of the library and providing access to its functions through strongly-typed
/// delegates. When the <see cref="LibraryLoader"/> instance is disposed, the unmangaged library will get unloaded.
///
/// Example usage: <code>
/// var library = new LibraryLoader("example.dll");
/// var addDelegate = library.LoadFunction&lt;AddDelegate&gt;();
/// int result = addDelegate(3, 5); // Calls the native "Add" function in the DLL.
/// </code></remarks>
public class LibraryLoader : IDisposable
{
    /// <summary>
    /// Logger instance for <see cref="LibraryLoader"/>.
    /// </summary>
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Full path to the unmanaged dll.
    /// </summary>
    private readonly string _dllPath;

    /// <summary>
    /// Handle to the unmanaged library from <see cref="DorlaTor.Core.Native.DllLoader.NativeMethods"/>. Unload the library via <see cref="DorlaTor.Core.Native.DllLoader.NativeMethods.FreeLibrary(IntPtr)"/>.
    /// </summary>
    private nint _dllHandle = IntPtr.Zero;

    /// <summary>
    /// Constructed an instance of <see cref="LibraryLoader"/>.
    /// </summary>
    /// <param name="dllPath">Full path to a library file to be loaded.</param>
    /// <exception cref="ArgumentNullException"></exception>
    public LibraryLoader([In] string dllPath)
    {
        // Empty is rejected like null, yet both surface as ArgumentNullException.
        if (string.IsNullOrEmpty(dllPath))
        {
            Logger?.Error("Cannot load library because the file name was not provided");
            throw new ArgumentNullException(nameof(dllPath));
        }

        _dllPath = dllPath;
        // Loading happens in the constructor, so a built instance always starts with a live handle
        // or the constructor threw.
        InternalLoadLibrary();
    }

    /// <summary>
    /// Performs the actual loading of the unmanaged library.
    /// </summary>
    /// <exception cref="LibraryExceptions.LibraryLoadFailedException"></exception>
    private void InternalLoadLibrary()
    {
        Logger?.Info($"Trying to load a library from: {_dllPath}");

        // The last-error value must be read before any other native call, which is why logging
        // comes after it.
        _dllHandle = NativeMethods.LoadLibrary(_dllPath);

        if (_dllHandle == IntPtr.Zero)
        {
            // GetLastWin32Error only holds a meaningful code if the native import sets last error;
            // it is read before the logger call can overwrite it.
            int errorCode = Marshal.GetLastWin32Error();
            Logger?.Error($"Failed to load library from {_dllPath}. ErrorCode={errorCode}.");
            throw new LibraryExceptions.LibraryLoadFailedException(errorCode, $"Failed to load library: {_dllPath}");
        }

        Logger?.Info($"Library loaded successfully from {_dllPath}");
    }

    /// <summary>
    /// Unloads the unmanaged library. This method can be called multiple times.
    /// </summary>
    public void Unload()
    {
        // Clearing the handle after freeing makes repeated Unload, Dispose and the finalizer calls
        // no-ops instead of a double free.
        if (_dllHandle != IntPtr.Zero)
        {
            NativeMethods.FreeLibrary(_dllHandle);
            _dllHandle = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Load an unmanaged function from the library.
    /// </summary>
    /// <typeparam name="T">The type of delegate to represent the unmanaged method (managed callable function).</typeparam>
    /// <param name="functionName">The name of the method to load. Should be the same as the delegate name.</param>
    /// <remarks>Load intended method via <see cref="LoadFunction{T}()"/>.</remarks>
    /// <returns>The managed delegate of type <see cref="T"/>.</returns>
    /// <exception cref="LibraryExceptions.LibraryFunctionNotFoundException"></exception>
    public virtual T LoadFunction<T>([In] string functionName) where T : Delegate
    {
        // Any call after Unload or Dispose lands here rather than passing a zero handle to
        // GetProcAddress.
        if (_dllHandle == IntPtr.Zero)
        {
            throw new InvalidOperationException("Library is not loaded.");
        }

        nint funcPtr = NativeMethods.GetProcAddress(_dllHandle, functionName);

        if (funcPtr == IntPtr.Zero)
        {
            throw new LibraryExceptions.LibraryFunctionNotFoundException(Marshal.GetLastWin32Error(), $"Failed to get address of function: {functionName}");
        }

        // The delegate stays valid only while the library is loaded; calling it after Unload jumps
        // into freed code.
        return Marshal.GetDelegateForFunctionPointer<T>(funcPtr);
    }

    /// <summary>
    /// Load an unmanaged function from the library.
    /// </summary>
    /// <typeparam name="T">The type of delegate to represent the unmanaged method (managed callable function).</typeparam>
    /// <returns>The managed delegate of type <see cref="T"/>.</returns>
    public virtual T LoadFunction<T>() where T : Delegate
    {
        // The export is looked up by the delegate type's own name, so renaming the delegate
        // changes which symbol is loaded.
        return LoadFunction<T>(typeof(T).Name);
    }

    /// <summary>
    /// Dispose the library by calling <see cref="Unload"/>.
    /// </summary>
    public void Dispose()
    {
        Unload();
    }

    /// <summary>
    /// Destructor of <see cref="LibraryLoader"/>.
    /// </summary>
    ~LibraryLoader()
    {
        // The finalizer only frees the native handle and touches no other managed objects.
        Dispose();
    }
}
