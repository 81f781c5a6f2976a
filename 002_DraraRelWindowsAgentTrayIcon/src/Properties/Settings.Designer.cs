using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;

namespace DraraRel.WindowsAgent.TrayIcon.Properties {

  [CompilerGenerated]
  [GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.10.0.0")]
  internal sealed partial class Settings : ApplicationSettingsBase
  {
    private static Settings defaultInstance = (Settings)Synchronized(new Settings());

    public static Settings Default => defaultInstance;

    [DebuggerNonUserCode]
    [ApplicationScopedSetting]
    [DefaultSettingValue("0, 120, 212")]
    public Color ButtonEnabledBackColor
    {
      get => (Color)this["ButtonEnabledBackColor"];
    }

    [DebuggerNonUserCode]
    [ApplicationScopedSetting]
    [DefaultSettingValue("243, 242, 241")]
    public Color ButtonDisabledBackColor
    {
      get => (Color)this["ButtonDisabledBackColor"];
    }

    [DebuggerNonUserCode]
    [ApplicationScopedSetting]
    [DefaultSettingValue("White")]
    public Color ButtonEnabledForeColor
    {
      get => (Color)this["ButtonEnabledForeColor"];
    }

    [DebuggerNonUserCode]
    [ApplicationScopedSetting]
    [DefaultSettingValue("161, 159, 157")]
    public Color ButtonDisabledForeColor
    {
      get => (Color)this["ButtonDisabledForeColor"];
    }

    [DebuggerNonUserCode]
    [ApplicationScopedSetting]
    [DefaultSettingValue("197, 5, 0")]
    public Color ErrorMessageForeColor
    {
      get => (Color)this["ErrorMessageForeColor"];
    }

    [DebuggerNonUserCode]
    [ApplicationScopedSetting]
    [DefaultSettingValue("ControlDarkDark")]
    public Color MessageForeColor
    {
      get => (Color)this["MessageForeColor"];
    }

    [DebuggerNonUserCode]
    [ApplicationScopedSetting]
    [DefaultSettingValue("32, 31, 30")]
    public Color CancelButtonForeColor
    {
      get => (Color)this["CancelButtonForeColor"];
    }

    [DebuggerNonUserCode]
    [ApplicationScopedSetting]
    [DefaultSettingValue("138, 136, 134")]
    public Color CancelButtonBorderColor
    {
      get => (Color)this["CancelButtonBorderColor"];
    }
  }
}
