/*
 * Loads the ApplyMask plugin by assembly name and checks it the way a host uses it: its menu entry
 * and about box, the dialog it builds for a document, the alpha it renders, and its help window.
 * Each test gets a fresh effect from PluginLoader. OpenDocument gives that effect a document of
 * bitmaps named Layer 1, Layer 2 and so on, with the current layer chosen by index. Rendering is
 * checked pixel by pixel, so the expected alphas follow exactly from the colours given. The help
 * test has to let the window's own message loop run, so it drives the window from a timer.
 */
using PaintDotNet;
using PaintDotNet.AppModel;
using PaintDotNet.Direct2D1;
using PaintDotNet.Effects;
using PaintDotNet.Effects.Gpu;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
using System;
using System.ComponentModel.Design;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using static ApplyMaskEffect.ApplyMaskEffectPlugin;

namespace ApplyMaskEffect.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// Loaded once by name and shared by all tests, so the ApplyMask assembly must be
        /// resolvable from the test's references.
        /// </summary>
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
        public void DialogShowsTheLayersWithTheOneAboveOrOnTopTheCurrentAsDefaultMask()
        {
            // Three blank 1x1 layers with current layer 0 give a default mask of index 1, the
            // layer just above. The last assertion opens the same document on layer 2, the top
            // one, where nothing is above, and the default stays 2.
            Bitmap blank = new Bitmap(1, 1);
            PropertyBasedGpuImageEffect effect = OpenDocument(0, blank, blank, blank);
            ControlInfo dialog = effect.CreateConfigUI(effect.CreatePropertyCollection());
            PropertyCollection window = effect.CreateWindowProperties();

            PropertyControlInfo maskLayer = dialog.FindControlForPropertyName("MaskLayer");
            Assert.Equal(1, maskLayer.Property.Value);
            // The choices are layer indexes, shown under the layer names that OpenDocument gave.
            Assert.Equal(new[] { "Layer 1", "Layer 2", "Layer 3" }, ((StaticListChoiceProperty)maskLayer.Property).ValueChoices.Select(choice => maskLayer.ValueDisplayNames[choice]));
            PropertyControlInfo currentLayer = dialog.FindControlForPropertyName("CurrentLayer");
            Assert.Equal(PropertyControlType.Label, currentLayer.ControlType);
            Assert.Equal("Current layer    Layer 1", currentLayer.ControlValues[ControlInfoPropertyNames.DisplayName]);
            Assert.Equal("ElvoZa's Apply Alpha Mask v6.0", window[ControlInfoPropertyNames.WindowTitle].Value);
            Assert.Equal(WindowHelpContentType.CustomViaCallback, window[ControlInfoPropertyNames.WindowHelpContentType].Value);
            Assert.Equal("ApplyMaskEffect.ApplyMask.rtz", window[ControlInfoPropertyNames.WindowHelpContent].Value);
            Assert.Equal(2, OpenDocument(2, blank, blank, blank).CreatePropertyCollection()["MaskLayer"].Value);
        }

        // The current layer has two pixels of alpha 0.6 and 1; the mask's are gray 0.8 with alpha
        // 0.4, and gray 0.2 with alpha 1. A mask layer past the last one is the top layer.
        [Theory]
        [InlineData(MaskTypes.ShadesOfGray, MethodTypes.Replace, false, 1, 0.8, 0.2)]
        [InlineData(MaskTypes.Alpha, MethodTypes.Replace, false, 1, 0.4, 1.0)]
        [InlineData(MaskTypes.ShadesOfGray, MethodTypes.Minimum, false, 1, 0.6, 0.2)]
        [InlineData(MaskTypes.ShadesOfGray, MethodTypes.Multiply, false, 1, 0.48, 0.2)]
        [InlineData(MaskTypes.ShadesOfGray, MethodTypes.Replace, true, 1, 0.2, 0.8)]
        [InlineData(MaskTypes.ShadesOfGray, MethodTypes.Replace, false, 5, 0.8, 0.2)]
        public void RenderTakesAlphaFromTheMaskAndKeepsTheColours(MaskTypes maskType, MethodTypes method, bool invert, int maskLayer, double alpha0, double alpha1)
        {
            // Straight alphas: 153/255 is 0.6 and 102/255 is 0.4, and the mask's neutral grays are
            // 204/255 = 0.8 and 51/255 = 0.2. So Minimum gives min(0.6, 0.8) = 0.6 and min(1, 0.2)
            // = 0.2, and Multiply gives 0.6 × 0.8 = 0.48 and 0.2. Invert gives 1 − 0.8 = 0.2 and
            // 0.8. Mask layer 5, in a document of two layers, falls back to index 1 and so matches
            // the first row.
            Color[] colours = { Color.FromArgb(153, 10, 20, 30), Color.FromArgb(255, 200, 100, 50) };
            PropertyBasedGpuImageEffect effect = OpenDocument(0, Pixels(colours), Pixels(Color.FromArgb(102, 204, 204, 204), Color.FromArgb(255, 51, 51, 51)));
            PropertyCollection props = effect.CreatePropertyCollection();
            // Values go in raw, as a saved token would, so MaskLayer 5 is not limited to the
            // document's two layers here.
            props["MaskLayer"].Value = maskLayer;
            props["MaskType"].Value = maskType;
            props["Method"].Value = method;
            props["Invert"].Value = invert;
            effect.Token = props;

            // With straight output alpha, the colour channels can be compared with the source
            // colours directly, without scaling by alpha.
            Assert.Equal(GpuEffectAlphaMode.Straight, effect.InitializeRenderInfo().OutputAlphaMode);
            IDeviceImage output = effect.CreateOutput(new DeviceContext());
            double[] alphas = { alpha0, alpha1 };
            for (int x = 0; x < 2; x++)
            {
                float[] pixel = output.GetPixel(x, 0);
                // Colours are compared as rounded 0..255 values, so float error along the chain
                // does not matter; alpha is checked to 3 decimal places.
                Assert.Equal(new int[] { colours[x].R, colours[x].G, colours[x].B }, pixel.Take(3).Select(channel => (int)Math.Round(channel * 255)));
                Assert.Equal(alphas[x], pixel[3], 3);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void HelpWindowShowsTheHelpOpensItsLinkAndClosesThroughOkOrEscape(bool escape)
        {
            // A one-layer document is enough. The help window opens its link through
            // IShellService, which only this test registers.
            PropertyBasedGpuImageEffect effect = OpenDocument(0, new Bitmap(1, 1));
            ServiceContainer services = new ServiceContainer();
            services.AddService(typeof(IShellService), new ShellService());
            effect.Services = services;
            // Console output is captured to see the URL that ShellService prints, and it is
            // restored afterwards.
            TextWriter standardOutput = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            string shown = null;
            // A WinForms timer, whose Tick runs while ClickHelpButton is still showing the help
            // form. The first tick records the title and text, clicks the link, and closes the
            // form through Escape or its single button. A second tick happens only if the form
            // stayed open; it closes the form and sets shown so that the StartsWith check fails.
            Timer timer = new Timer();
            timer.Tick += (sender, e) =>
            {
                // Takes the first open form, expecting the help window to be the only one.
                Form form = Application.OpenForms[0];
                if (shown != null)
                {
                    form.Close();
                    shown = "still open";
                    return;
                }

                RichTextBox help = form.Controls.OfType<RichTextBox>().Single();
                shown = form.Text + ": " + help.Text;
                // Invoked through reflection to raise the box's LinkClicked event as a click on
                // that URL would.
                typeof(RichTextBox).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(help, new object[] { new LinkClickedEventArgs("https://ElvoZa.com/pdn") });
                if (escape)
                {
                    // ProcessDialogKey with Escape acts as if the key were pressed in the dialog.
                    typeof(Form).GetMethod("ProcessDialogKey", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { Keys.Escape });
                }
                else
                {
                    form.Controls.OfType<Button>().Single().PerformClick();
                }
            };
            timer.Start();

            effect.ClickHelpButton(null, effect.CreateWindowProperties());
            timer.Dispose();
            Console.SetOut(standardOutput);

            Assert.StartsWith("Apply Mask - Help: Apply Mask", shown);
            Assert.Contains("Mask type: Shades of gray", shown);
            // Trim drops the newline that Console.WriteLine adds, so the captured output must be
            // exactly that one line.
            Assert.Equal("LaunchUrl: https://ElvoZa.com/pdn", output.ToString().Trim());
        }

        /// <summary>
        /// One row, one pixel per colour, starting at x = 0.
        /// </summary>
        private static Bitmap Pixels(params Color[] colours)
        {
            Bitmap bitmap = new Bitmap(colours.Length, 1);
            for (int x = 0; x < colours.Length; x++)
            {
                bitmap.SetPixel(x, 0, colours[x]);
            }

            return bitmap;
        }

        private static PropertyBasedGpuImageEffect OpenDocument(int currentLayer, params Bitmap[] layers)
        {
            PropertyBasedGpuImageEffect effect = PluginLoader.CreateEffect(PluginAssembly);
            // Layers are named Layer 1, Layer 2 and so on in the order given, index 0 first.
            // Services stay unset here.
            effect.Environment = new EffectEnvironment(new EffectDocument(layers.Select((bitmap, i) => new EffectLayer("Layer " + (i + 1), bitmap))), currentLayer);
            return effect;
        }
    }
}
