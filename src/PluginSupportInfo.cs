using PaintDotNet;
using System;
using System.Reflection;

namespace ApplyMaskEffect
{
    /// <summary>
    /// Supplies the plugin's about-box details. Most values are read from assembly attributes, and
    /// each getter assumes its attribute is present, since a missing one makes the cast result null
    /// and the property access throw.
    /// </summary>
    public class PluginSupportInfo : IPluginSupportInfo
    {
        public string Author
        {
            get
            {
                return ((AssemblyCopyrightAttribute)GetType().Assembly.GetCustomAttribute(typeof(AssemblyCopyrightAttribute))).Copyright;
            }
        }

        public string Copyright
        {
            get
            {
                return ((AssemblyDescriptionAttribute)GetType().Assembly.GetCustomAttribute(typeof(AssemblyDescriptionAttribute))).Description;
            }
        }

        public string DisplayName
        {
            get
            {
                return ((AssemblyProductAttribute)GetType().Assembly.GetCustomAttribute(typeof(AssemblyProductAttribute))).Product;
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
