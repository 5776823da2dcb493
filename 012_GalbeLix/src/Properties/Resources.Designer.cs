using System.ComponentModel;
using System.Globalization;
using System.Resources;
using System.Runtime.CompilerServices;

namespace GalbeLix.Properties;

[global::System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0"), global::System.Diagnostics.DebuggerNonUserCode]
internal class Resources
{
    private static ResourceManager resourceMan;

    private static CultureInfo resourceCulture;

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal Resources()
    { }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    internal static ResourceManager ResourceManager
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            if (resourceMan == null)
            {
                var resourceManager = new ResourceManager("GalbeLix.Properties.Resources", typeof(Resources).Assembly);
                resourceMan = resourceManager;
            }
            return resourceMan;
        }
    }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    internal static CultureInfo Culture
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            return resourceCulture;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
            resourceCulture = value;
        }
    }
}
