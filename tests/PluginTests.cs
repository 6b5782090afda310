using PaintDotNet;
using PaintDotNet.Effects;
using PaintDotNet.Effects.Gpu;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
using System;
using System.Drawing;
using System.Linq;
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

        [Fact]
        public void DialogShowsTheLayersWithTheOneAboveAsDefaultMask()
        {
            PropertyBasedGpuImageEffect effect = OpenDocument(0, new Bitmap(1, 1), new Bitmap(1, 1), new Bitmap(1, 1));
            ControlInfo dialog = effect.CreateConfigUI(effect.CreatePropertyCollection());
            PropertyCollection window = effect.CreateWindowProperties();

            PropertyControlInfo maskLayer = dialog.FindControlForPropertyName("MaskLayer");
            Assert.Equal(1, maskLayer.Property.Value);
            Assert.Equal(new[] { "Layer 1", "Layer 2", "Layer 3" }, ((StaticListChoiceProperty)maskLayer.Property).ValueChoices.Select(choice => maskLayer.ValueDisplayNames[choice]));
            PropertyControlInfo currentLayer = dialog.FindControlForPropertyName("CurrentLayer");
            Assert.Equal(PropertyControlType.Label, currentLayer.ControlType);
            Assert.Equal("Current layer    Layer 1", currentLayer.ControlValues[ControlInfoPropertyNames.DisplayName]);
            Assert.Equal("ElvoZa's Apply Alpha Mask v6.0", window[ControlInfoPropertyNames.WindowTitle].Value);
            Assert.Equal(WindowHelpContentType.CustomViaCallback, window[ControlInfoPropertyNames.WindowHelpContentType].Value);
            Assert.Equal("ApplyMaskEffect.ApplyMask.rtz", window[ControlInfoPropertyNames.WindowHelpContent].Value);
        }

        [Fact]
        public void OnTheTopLayerTheMaskDefaultsToTheCurrentLayer()
        {
            PropertyBasedGpuImageEffect effect = OpenDocument(2, new Bitmap(1, 1), new Bitmap(1, 1), new Bitmap(1, 1));

            Assert.Equal(2, effect.CreatePropertyCollection()["MaskLayer"].Value);
        }

        private static PropertyBasedGpuImageEffect OpenDocument(int currentLayer, params Bitmap[] layers)
        {
            PropertyBasedGpuImageEffect effect = PluginLoader.CreateEffect(PluginAssembly);
            effect.Environment = new EffectEnvironment(new EffectDocument(layers.Select((bitmap, i) => new EffectLayer("Layer " + (i + 1), bitmap))), currentLayer);
            return effect;
        }
    }
}
