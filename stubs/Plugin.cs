// Stand-in for Paint.NET: the plugin's about box, menu names, services, and the host's loading
// of an effect from its assembly.
using PaintDotNet.AppModel;
using PaintDotNet.Effects.Gpu;
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace PaintDotNet
{
    public interface IPluginSupportInfo
    {
        string Author { get; }
        string Copyright { get; }
        string DisplayName { get; }
        Version Version { get; }
        Uri WebsiteUri { get; }
    }

    public class PluginSupportInfoAttribute : Attribute
    {
        public PluginSupportInfoAttribute(Type pluginSupportInfoType)
        {
            PluginSupportInfoType = pluginSupportInfoType;
        }

        public Type PluginSupportInfoType { get; }

        public string DisplayName { get; set; }
    }

    public static class SubmenuNames
    {
        public const string Object = "Object";
    }

    public static class ServiceProviderExtensions
    {
        public static T GetService<T>(this IServiceProvider serviceProvider)
        {
            return (T)serviceProvider.GetService(typeof(T));
        }
    }

    public static class PluginLoader
    {
        public static PropertyBasedGpuImageEffect CreateEffect(Assembly assembly)
        {
            // Only the first non-abstract effect type is created, whereas Paint.NET loads every
            // effect type in an assembly.
            Type effectType = assembly.GetTypes().First(t => !t.IsAbstract && typeof(PropertyBasedGpuImageEffect).IsAssignableFrom(t));
            return (PropertyBasedGpuImageEffect)Activator.CreateInstance(effectType);
        }

        public static IPluginSupportInfo CreateSupportInfo(Type effectType)
        {
            PluginSupportInfoAttribute attribute = effectType.GetCustomAttribute<PluginSupportInfoAttribute>();
            return (IPluginSupportInfo)Activator.CreateInstance(attribute.PluginSupportInfoType);
        }
    }
}

namespace PaintDotNet.AppModel
{
    public interface IShellService
    {
        void LaunchUrl(IWin32Window owner, string url);
    }

    /// <summary>Opens no browser here: prints the URL that it is asked to open.</summary>
    public class ShellService : IShellService
    {
        public void LaunchUrl(IWin32Window owner, string url)
        {
            Console.WriteLine("LaunchUrl: " + url);
        }
    }
}
