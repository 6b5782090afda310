using PaintDotNet;
using System;
using System.Reflection;

namespace ApplyMaskEffect
{
    /// <summary>
    /// Supplies the plugin's about-box details. Most values are read from assembly attributes, and
    /// each getter assumes its attribute is present, since a missing one gives null and the
    /// property access throws.
    /// </summary>
    public class PluginSupportInfo : IPluginSupportInfo
    {
        public string Author
        {
            get
            {
                return GetType().Assembly.GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright;
            }
        }

        public string Copyright
        {
            get
            {
                return GetType().Assembly.GetCustomAttribute<AssemblyDescriptionAttribute>().Description;
            }
        }

        public string DisplayName
        {
            get
            {
                return GetType().Assembly.GetCustomAttribute<AssemblyProductAttribute>().Product;
            }
        }

        public Version Version
        {
            get
            {
                return GetType().Assembly.GetName().Version;
            }
        }

        public Uri WebsiteUri
        {
            get
            {
                return new Uri("https://ElvoZa.com/pdn");
            }
        }
    }
}
