using System.CodeDom.Compiler;
using System.Configuration;
using System.Runtime.CompilerServices;

namespace GalbeLix.Properties;

[GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "11.0.0.0")]
internal sealed class Settings : ApplicationSettingsBase
{
    private static Settings defaultInstance;

    public static Settings Default
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            return defaultInstance;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Settings()
    { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    static Settings()
    {
        defaultInstance = (Settings)Synchronized(new Settings());
    }
}
