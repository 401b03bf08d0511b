/*
 * Stand-in for the Windows Runtime types PackagedApp.cs uses. The package that projects them for
 * .NET Framework is not served here, so this library holds exactly the members PackagedApp calls,
 * answering as Windows answers a process without package identity: Package.Current,
 * StartupTask.GetAsync and ApplicationData.Current throw InvalidOperationException, ApiInformation
 * finds nothing, and the capture capability is never Allowed. Operations complete at once.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
    public interface IAsyncOperation<TResult>
    {
        TResult GetResults();
    }

    // An operation that has already finished with its result.
    internal sealed class Completed<TResult> : IAsyncOperation<TResult>
    {
        private readonly TResult result;
        internal Completed(TResult result) { this.result = result; }
        public TResult GetResults() { return result; }
    }
}

namespace Windows.Foundation.Metadata
{
    public static class ApiInformation
    {
        public static bool IsMethodPresent(string typeName, string methodName) { return false; }
        public static bool IsWriteablePropertyPresent(string typeName, string propertyName) { return false; }
    }
}

namespace Windows.ApplicationModel
{
    internal static class Identity
    {
        internal static InvalidOperationException Missing()
        {
            return new InvalidOperationException("The process has no package identity.");
        }
    }

    public sealed class PackageId
    {
        public string FamilyName { get; private set; }
    }

    public sealed class Package
    {
        public static Package Current { get { throw Identity.Missing(); } }
        public PackageId Id { get; private set; }
    }

    public enum StartupTaskState
    {
        Disabled,
        DisabledByUser,
        Enabled,
        DisabledByPolicy,
        EnabledByPolicy,
    }

    public sealed class StartupTask
    {
        private StartupTask() { }
        public StartupTaskState State { get; private set; }
        public static IAsyncOperation<StartupTask> GetAsync(string taskId) { throw Identity.Missing(); }
        public IAsyncOperation<StartupTaskState> RequestEnableAsync() { throw Identity.Missing(); }
        public void Disable() { throw Identity.Missing(); }
    }
}

namespace Windows.Security.Authorization.AppCapabilityAccess
{
    public enum AppCapabilityAccessStatus
    {
        DeniedBySystem,
        NotDeclaredByApp,
        DeniedByUser,
        UserPromptRequired,
        Allowed,
    }

    public sealed class AppCapability
    {
        private AppCapability() { }
        public static AppCapability Create(string capabilityName) { return new AppCapability(); }
        // Without a package manifest no capability is declared.
        public AppCapabilityAccessStatus CheckAccess() { return AppCapabilityAccessStatus.NotDeclaredByApp; }
    }
}

namespace Windows.Graphics.Capture
{
    using Windows.Security.Authorization.AppCapabilityAccess;

    public enum GraphicsCaptureAccessKind
    {
        Borderless,
        Programmatic,
    }

    public static class GraphicsCaptureAccess
    {
        public static IAsyncOperation<AppCapabilityAccessStatus> RequestAccessAsync(GraphicsCaptureAccessKind request)
        {
            return new Completed<AppCapabilityAccessStatus>(AppCapabilityAccessStatus.NotDeclaredByApp);
        }
    }
}

namespace Windows.Storage
{
    public sealed class StorageFolder
    {
        public string Path { get; private set; }
    }

    public sealed class ApplicationData
    {
        public static ApplicationData Current { get { throw Windows.ApplicationModel.Identity.Missing(); } }
        public StorageFolder LocalCacheFolder { get; private set; }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source)
        {
            try { return Task.FromResult(source.GetResults()); }
            catch (Exception error) { return Task.FromException<TResult>(error); }
        }

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source)
        {
            return source.AsTask().GetAwaiter();
        }
    }
}
