using System.Resources;

namespace DalreRo.Properties;

/// <summary>The translated strings of Resources.resx and Resources.&lt;language&gt;.resx.</summary>
internal static class Resources
{
    internal static ResourceManager ResourceManager { get; } =
        new("DalreRo.Properties.Resources", typeof(Resources).Assembly);
}
