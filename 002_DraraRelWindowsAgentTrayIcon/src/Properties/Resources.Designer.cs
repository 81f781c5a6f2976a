using System;

namespace DraraRel.WindowsAgent.TrayIcon.Properties
{
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
  public class Resources {
    
    private static global::System.Resources.ResourceManager resourceMan;
    
    private static global::System.Globalization.CultureInfo resourceCulture;
    
    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
    internal Resources() {
    }
    
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    public static global::System.Resources.ResourceManager ResourceManager {
      get {
        if (object.ReferenceEquals(resourceMan, null)) {
          global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("DraraRel.WindowsAgent.TrayIcon.Properties.Resources", typeof(Resources).Assembly);
          resourceMan = temp;
        }
        return resourceMan;
      }
    }
    
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    public static global::System.Globalization.CultureInfo Culture {
      get {
        return resourceCulture;
      }
      set {
        resourceCulture = value;
      }
    }

    /// <summary>
    ///   Looks up a localized string similar to Agent Not Running.
    /// </summary>
    public static string AgentNotRunning {
      get {
        return ResourceManager.GetString("AgentNotRunning", resourceCulture);
      }
    }

    /// <summary>
    ///   Looks up a localized string similar to Error.
    /// </summary>
    public static string Error {
      get {
        return ResourceManager.GetString("Error", resourceCulture);
      }
    }

    /// <summary>
    ///   Looks up a localized string similar to Exit.
    /// </summary>
    public static string ExitTitle {
      get {
        return ResourceManager.GetString("ExitTitle", resourceCulture);
      }
    }

    /// <summary>
    ///   Looks up a localized string similar to Exit {0}.
    /// </summary>
    public static string ExitTooltip {
      get {
        return ResourceManager.GetString("ExitTooltip", resourceCulture);
      }
    }

    /// <summary>
    ///   Looks up a localized string similar to Hostname: {0}.
    /// </summary>
    public static string HostnameTitle {
      get {
        return ResourceManager.GetString("HostnameTitle", resourceCulture);
      }
    }

    /// <summary>
    ///   Looks up a localized string similar to Workstation Hostname.
    /// </summary>
    public static string HostnameTooltip {
      get {
        return ResourceManager.GetString("HostnameTooltip", resourceCulture);
      }
    }

    /// <summary>
    ///   Looks up a localized System.Drawing.Icon similar to (Icon).
    /// </summary>
    public static System.Drawing.Icon IconBlue {
      get {
        object obj = ResourceManager.GetObject("IconBlue", resourceCulture);
        return ((System.Drawing.Icon)(obj));
      }
    }

    /// <summary>
    ///   Looks up a localized System.Drawing.Icon similar to (Icon).
    /// </summary>
    public static System.Drawing.Icon IconGreen {
      get {
        object obj = ResourceManager.GetObject("IconGreen", resourceCulture);
        return ((System.Drawing.Icon)(obj));
      }
    }

    /// <summary>
    ///   Looks up a localized System.Drawing.Icon similar to (Icon).
    /// </summary>
    public static System.Drawing.Icon IconRed {
      get {
        object obj = ResourceManager.GetObject("IconRed", resourceCulture);
        return ((System.Drawing.Icon)(obj));
      }
    }

    /// <summary>
    ///   Looks up a localized string similar to Last API Sync: {0}.
    /// </summary>
    public static string LastApiSyncTitle {
      get {
        return ResourceManager.GetString("LastApiSyncTitle", resourceCulture);
      }
    }

    /// <summary>
    ///   Looks up a localized string similar to Date/Time of the Last API Sync.
    /// </summary>
    public static string LastApiSyncTooltip {
      get {
        return ResourceManager.GetString("LastApiSyncTooltip", resourceCulture);
      }
    }

    /// <summary>
    ///   Looks up a localized string similar to Open Logs Folder.
    /// </summary>
    public static string OpenLogsFolderTitle {
      get {
        return ResourceManager.GetString("OpenLogsFolderTitle", resourceCulture);
      }
    }

    /// <summary>
    ///   Looks up a localized string similar to Open the local log folder in Windows Explorer.
    /// </summary>
    public static string OpenLogsFolderTooltip {
      get {
        return ResourceManager.GetString("OpenLogsFolderTooltip", resourceCulture);
      }
    }

    /// <summary>
    ///   Looks up a localized string similar to Run Diagnostics.
    /// </summary>
    public static string RunDiagnosticsTitle {
      get {
        return ResourceManager.GetString("RunDiagnosticsTitle", resourceCulture);
      }
    }

    /// <summary>
    ///   Looks up a localized string similar to Run the DNS/network diagnostic tests.
    /// </summary>
    public static string RunDiagnosticsTooltip {
      get {
        return ResourceManager.GetString("RunDiagnosticsTooltip", resourceCulture);
      }
    }

    /// <summary>
    ///   Looks up a localized string similar to Status: Loading ....
    /// </summary>
    public static string StatusInitialText {
      get {
        return ResourceManager.GetString("StatusInitialText", resourceCulture);
      }
    }

    /// <summary>
    ///   Looks up a localized string similar to Offline.
    /// </summary>
    public static string StatusOffline {
      get {
        return ResourceManager.GetString("StatusOffline", resourceCulture);
      }
    }

    /// <summary>
    ///   Looks up a localized string similar to Offline [{0}]: {1}.
    /// </summary>
    public static string StatusOfflineLocalError {
      get {
        return ResourceManager.GetString("StatusOfflineLocalError", resourceCulture);
      }
    }

    /// <summary>
    ///   Looks up a localized string similar to Offline [{0}]: {1} - {2}.
    /// </summary>
    public static string StatusOfflineRegistrationError {
      get {
        return ResourceManager.GetString("StatusOfflineRegistrationError", resourceCulture);
      }
    }

    /// <summary>
    ///   Looks up a localized string similar to Online Encrypted.
    /// </summary>
    public static string StatusOnlineEncrypted {
      get {
        return ResourceManager.GetString("StatusOnlineEncrypted", resourceCulture);
      }
    }

    /// <summary>
    ///   Looks up a localized string similar to Online Unencrypted.
    /// </summary>
    public static string StatusOnlineUnencrypted {
      get {
        return ResourceManager.GetString("StatusOnlineUnencrypted", resourceCulture);
      }
    }

    /// <summary>
    ///   Looks up a localized string similar to Status: {0}.
    /// </summary>
    public static string StatusTitle {
      get {
        return ResourceManager.GetString("StatusTitle", resourceCulture);
      }
    }

    /// <summary>
    ///   Looks up a localized string similar to DNS Proxy Port Number.
    /// </summary>
    public static string StatusTooltip {
      get {
        return ResourceManager.GetString("StatusTooltip", resourceCulture);
      }
    }

    /// <summary>
    ///   Looks up a localized string similar to Version: {0}.
    /// </summary>
    public static string VersionTitle {
      get {
        return ResourceManager.GetString("VersionTitle", resourceCulture);
      }
    }

    /// <summary>
    ///   Looks up a localized string similar to Agent Version Number.
    /// </summary>
    public static string VersionTooltip {
      get {
        return ResourceManager.GetString("VersionTooltip", resourceCulture);
      }
    }

    /// <summary>
    ///   Looks up a localized string similar to DraraRel Local Domains.
    /// </summary>
    public static string ViewLocalDomainsDialogBoxTitle {
      get {
        return ResourceManager.GetString("ViewLocalDomainsDialogBoxTitle", resourceCulture);
      }
    }

    /// <summary>
    ///   Looks up a localized string similar to View Local Domains.
    /// </summary>
    public static string ViewLocalDomainsTitle {
      get {
        return ResourceManager.GetString("ViewLocalDomainsTitle", resourceCulture);
      }
    }

    /// <summary>
    ///   Looks up a localized string similar to View the current list of local domains.
    /// </summary>
    public static string ViewLocalDomainsTooltip {
      get {
        return ResourceManager.GetString("ViewLocalDomainsTooltip", resourceCulture);
      }
    }
  }
}
