using PaintDotNet;
using PaintDotNet.Effects;
using PaintDotNet.Effects.Gpu;
using System;
using System.Reflection;
using Xunit;

namespace ApplyMaskEffect.Tests
{
    public class PluginTests
    {
        private static readonly Assembly PluginAssembly = Assembly.Load("ApplyMask");

        [Fact]
        public void MenuEntryIsApplyMaskUnderObjectWithItsIcon()
        {
            PropertyBasedGpuImageEffect effect = PluginLoader.CreateEffect(PluginAssembly);

            Assert.Equal("Apply Mask", effect.Name);
            Assert.Equal("Object", effect.SubMenuName);
            Assert.Equal(16, effect.Image.Width);
            Assert.Equal(EffectFlags.Configurable, effect.Options.Flags);
        }

        [Fact]
        public void AboutBoxReadsTheAssemblyAttributes()
        {
            Type effectType = PluginLoader.CreateEffect(PluginAssembly).GetType();
            IPluginSupportInfo info = PluginLoader.CreateSupportInfo(effectType);

            Assert.Equal("Apply Mask", effectType.GetCustomAttribute<PluginSupportInfoAttribute>().DisplayName);
            Assert.Equal(PluginAssembly.GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright, info.Author);
            Assert.Equal(PluginAssembly.GetCustomAttribute<AssemblyDescriptionAttribute>().Description, info.Copyright);
            Assert.Equal("Apply Mask", info.DisplayName);
            Assert.Equal(new Version(6, 0, 0, 0), info.Version);
            Assert.Equal(new Uri("https://ElvoZa.com/pdn"), info.WebsiteUri);
        }
    }
}
