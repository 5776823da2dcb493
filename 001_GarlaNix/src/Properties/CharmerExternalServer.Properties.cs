namespace GarlaNix.Properties
{
  using System.CodeDom.Compiler;
  using System.Configuration;
  using System.Diagnostics;
  using System.Globalization;
  using System.ComponentModel;
  using System.Resources;
  using System.Runtime.CompilerServices;

  [GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.10.0.0")]
  [CompilerGenerated]
  internal sealed class Settings : ApplicationSettingsBase
  {
    private static Settings defaultInstance = (Settings)System.Configuration.ApplicationSettingsBase.Synchronized((SettingsBase)new Settings());

    public static Settings Default => defaultInstance;
  }

  [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
  [DebuggerNonUserCode]
  [CompilerGenerated]
  internal class Resources
  {
    private static ResourceManager resourceMan;

    private static CultureInfo resourceCulture;

    internal Resources()
    {
    }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    internal static ResourceManager ResourceManager
    {
      get
      {
        if (resourceMan == null)
        {
          resourceMan = new ResourceManager("GarlaNix.Properties.Resources", typeof(Resources).Assembly);
        }

        return resourceMan;
      }
    }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    internal static CultureInfo Culture
    {
      get
      {
        return resourceCulture;
      }
      set
      {
        resourceCulture = value;
      }
    }
  }
}
