/*
 * Builds the Unity container that wires the tray together. It maps each interface the tray
 * resolves to one concrete class and adds log4net support. With no lifetime manager given, Unity's
 * default is transient, so each resolve of an interface builds a new instance. For example, every
 * IConfiguration request gets its own Configuration, and every IDiagnosticsForm request gets a new
 * form.
 */
using DraraRel.WindowsAgent.Common.Diagnostics;
using DraraRel.WindowsAgent.Common.Dns;
using DraraRel.WindowsAgent.Common.Serialization;
using DraraRel.WindowsAgent.Common.Utils;
using DraraRel.WindowsAgent.Common.Windows;
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.TrayIcon.Dns;
using DraraRel.WindowsAgent.TrayIcon.Forms;
using DraraRel.WindowsAgent.TrayIcon.TrayIcons;
using Unity;
using Unity.log4net;

namespace DraraRel.WindowsAgent.TrayIcon.Configurations
{
    /// <summary>
    /// Builds the tray's dependency container.
    /// </summary>
    public static class UnityConfig
    {
        public static IUnityContainer RegisterComponents()
        {
            var unityContainer = new UnityContainer();

            // The extension is added before any registration, so every type resolved through this
            // container can use log4net.
            unityContainer.AddNewExtension<Log4NetExtension>();

            unityContainer.RegisterType<IConfiguration, Configuration>();
            // The full name selects the tray's own WindowsRegistry. Only the Common registries
            // namespace is imported.
            unityContainer.RegisterType<IWindowsRegistry, DraraRel.WindowsAgent.TrayIcon.WindowsRegistries.WindowsRegistry>();
            unityContainer.RegisterType<IApplicationRunner, ApplicationRunner>();
            unityContainer.RegisterType<ITrayIconChecker, TrayIconChecker>();
            unityContainer.RegisterType<ITrayIconContext, TrayIconContext>();
            unityContainer.RegisterType<ITrayIconApplication, TrayIconApplication>();
            unityContainer.RegisterType<ITrayIconContextMenu, TrayIconContextMenu>();
            unityContainer.RegisterType<ITrayIconStatusManager, TrayIconStatusManager>();
            unityContainer.RegisterType<IDnsServerResolver, DnsServerResolver>();
            unityContainer.RegisterType<IDnsClientFactory, DnsClientFactory>();
            unityContainer.RegisterType<IJsonSerializer, JsonSerializer>();
            unityContainer.RegisterType<IEnvironmentProvider, EnvironmentProvider>();
            unityContainer.RegisterType<IFileManager, FileManager>();
            unityContainer.RegisterType<IDiagnosticsForm, DiagnosticsForm>();
            unityContainer.RegisterType<IDiagnosticsRunner, DiagnosticsRunner>();
            unityContainer.RegisterType<IDiagnosticsUploader, DiagnosticsUploader>();
            unityContainer.RegisterType<IZipProvider, ZipProvider>();
            unityContainer.RegisterType<IProcessExecuter, ProcessExecuter>();

            // The caller owns the container and resolves the tray's entry types from it.
            return unityContainer;
        }
    }
}
