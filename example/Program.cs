// The host's part, played as Paint.NET plays it: loads ApplyMask.dll, shows the effect's menu
// entry, about box and dialog, hands it the settings as its token, and renders its output.
using PaintDotNet;
using PaintDotNet.AppModel;
using PaintDotNet.Direct2D1;
using PaintDotNet.Effects;
using PaintDotNet.Effects.Gpu;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ApplyMaskExample
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Parsed from args: the images become layers in command-line order, while
            // currentLayer, the output path and the help flag each keep the last value given.
            List<EffectLayer> layers = new List<EffectLayer>();
            List<string> settings = new List<string>();
            int currentLayer = 0;
            string outputFile = null;
            bool helpWindow = false;
            Size size = Size.Empty;
            // Each argument is checked in this order: the three switches, then anything holding
            // '=' as a Name=Value setting, and only then an image path. So a path that contains
            // '=' is taken as a setting. A switch given as the last argument reads args[++i] past
            // the end and throws.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--layer")
                {
                    // int.Parse throws on a non-number. The index is not range-checked here, so a
                    // value past the last layer fails only when something indexes the document's
                    // layers with it.
                    currentLayer = int.Parse(args[++i]);
                }
                else if (args[i] == "--out")
                {
                    outputFile = args[++i];
                }
                else if (args[i] == "--help-window")
                {
                    helpWindow = true;
                }
                else if (args[i].Contains("="))
                {
                    settings.Add(args[i]);
                }
                else
                {
                    Bitmap bitmap = new Bitmap(args[i]);
                    // size ends as the last image's size, and the output is rendered at that size.
                    // If the effect reads a smaller layer, Bitmap.GetPixel throws for pixels
                    // outside it.
                    size = bitmap.Size;
                    layers.Add(new EffectLayer(Path.GetFileNameWithoutExtension(args[i]), bitmap));
                }
            }

            if (layers.Count == 0)
            {
                Console.WriteLine("usage: ApplyMaskExample.exe LAYER.png... [--layer N] [--out FILE] [--help-window] [Name=Value]...");
                return;
            }

            // Resolved from the executable's folder, not the working directory.
            Assembly plugin = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ApplyMask.dll"));
            PropertyBasedGpuImageEffect effect = PluginLoader.CreateEffect(plugin);
            Console.WriteLine("Menu: Effects > " + effect.SubMenuName + " > " + effect.Name + ", icon " + effect.Image.Width + "x" + effect.Image.Height);
            IPluginSupportInfo info = PluginLoader.CreateSupportInfo(effect.GetType());
            Console.WriteLine("About: " + info.DisplayName + " " + info.Version + " by " + info.Author + ", " + info.Copyright + ", " + info.WebsiteUri);

            // Services and Environment are set before the property collection is built. The
            // effect's defaults and dialog depend on the document's layers (the tests show this
            // for the mask layer), and its help window opens links through IShellService.
            ServiceContainer services = new ServiceContainer();
            services.AddService(typeof(IShellService), new ShellService());
            effect.Services = services;
            effect.Environment = new EffectEnvironment(new EffectDocument(layers), currentLayer);

            // props is the collection later filled from the command line and handed over as the
            // token. The dialog's controls wrap these same Property objects, so the values printed
            // below are the defaults.
            PropertyCollection props = effect.CreatePropertyCollection();
            ControlInfo dialog = effect.CreateConfigUI(props);
            PropertyCollection window = effect.CreateWindowProperties();
            Console.WriteLine("Dialog: " + window[ControlInfoPropertyNames.WindowTitle].Value);
            Console.WriteLine("  help button: " + window[ControlInfoPropertyNames.WindowHelpContentType].Value + ", " + window[ControlInfoPropertyNames.WindowHelpContent].Value);
            foreach (PropertyControlInfo control in dialog.Controls)
            {
                Console.WriteLine("  " + control.ControlType + " \"" + control.ControlValues[ControlInfoPropertyNames.DisplayName] + "\": " + DisplayName(control, control.Property.Value));
                StaticListChoiceProperty list = control.Property as StaticListChoiceProperty;
                // Properties that are not list choices print no choices.
                foreach (object choice in list == null ? new object[0] : list.ValueChoices)
                {
                    Console.WriteLine("    " + choice + ": " + DisplayName(control, choice));
                }
            }

            if (helpWindow)
            {
                // Acts only when the window properties ask for callback help, and then opens the
                // effect's help with no owner window.
                effect.ClickHelpButton(null, window);
            }

            // Taken as given, like a saved token: the effect clamps a value out of range itself.
            foreach (string[] setting in settings.Select(s => s.Split(new char[] { '=' }, 2)))
            {
                Property property = props[setting[0]];
                property.Value = property.Value is Enum ? Enum.Parse(property.Value.GetType(), setting[1]) : Convert.ChangeType(setting[1], property.Value.GetType());
            }

            effect.Token = props;
            Console.WriteLine("Token: " + string.Join(", ", effect.Token.Select(p => p.Name + "=" + p.Value)));
            // The render info is only printed; the conversion below reads the output's channels as
            // straight RGBA in any case.
            GpuImageEffectRenderInfo renderInfo = effect.InitializeRenderInfo();
            Console.WriteLine("Render info: input " + renderInfo.InputAlphaMode + ", output " + renderInfo.OutputAlphaMode + ", " + renderInfo.ColorContext);
            // The returned image computes each pixel only when GetPixel asks for it, reading the
            // layers' bitmaps at that moment.
            IDeviceImage output = effect.CreateOutput(new DeviceContext());
            if (outputFile != null)
            {
                using (Bitmap result = new Bitmap(size.Width, size.Height))
                {
                    for (int y = 0; y < size.Height; y++)
                    {
                        for (int x = 0; x < size.Width; x++)
                        {
                            // Channels from 0 to 1 are scaled and rounded; for example, alpha 0.48
                            // gives 122.4, so 122. FromArgb takes alpha first, hence index 3
                            // before 0, 1 and 2.
                            int[] pixel = output.GetPixel(x, y).Select(channel => (int)Math.Round(channel * 255)).ToArray();
                            result.SetPixel(x, y, Color.FromArgb(pixel[3], pixel[0], pixel[1], pixel[2]));
                        }
                    }

                    result.Save(outputFile, ImageFormat.Png);
                }

                Console.WriteLine("Wrote " + outputFile + ", " + size.Width + "x" + size.Height);
            }
        }

        /// <summary>
        /// Uses the display name the effect registered for a value, or else the value's own
        /// ToString.
        /// </summary>
        private static string DisplayName(PropertyControlInfo control, object value)
        {
            string displayName;
            return control.ValueDisplayNames.TryGetValue(value, out displayName) ? displayName : value.ToString();
        }
    }
}
