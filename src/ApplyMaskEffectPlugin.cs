/*
 * Defines a Paint.NET GPU effect that rebuilds the current layer's alpha channel from another
 * layer of the document, plus a help dialog for it. The property collection and config UI offer a
 * mask layer, a mask type, a combining method and an invert switch. OnCreateOutput reads those
 * values from the token and builds a Direct2D effect graph. In that graph the mask layer becomes a
 * grayscale image, its alpha is optionally replaced by its gray level and optionally inverted. A
 * final swizzle keeps the source's color channels while taking alpha from the mask, from the
 * per-channel minimum or from the product. The help dialog decompresses an embedded rich-text
 * resource and shows it in a modal form.
 */
using PaintDotNet;
using PaintDotNet.AppModel;
using PaintDotNet.Direct2D1;
using PaintDotNet.Direct2D1.Effects;
using PaintDotNet.Effects;
using PaintDotNet.Effects.Gpu;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
using PaintDotNet.Rendering;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using IDeviceContext = PaintDotNet.Direct2D1.IDeviceContext;

namespace ApplyMaskEffect
{
    [PluginSupportInfo(typeof(PluginSupportInfo), DisplayName = "Apply Mask")]
    public class ApplyMaskEffectPlugin : PropertyBasedGpuImageEffect
    {
        #region Help Window
        /// <summary>
        /// Kept as fields so rtb_LinkClicked can return focus to the OK button; both are created
        /// anew each time the help dialog opens.
        /// </summary>
        private RichTextBox rtb_HelpBox;
        private Button btn_HelpBoxOKButton;

        /// <summary>
        /// GetModuleHandle returns a handle only for a module already loaded in the process and
        /// does not load it, so LoadLocalizedString falls back to its default text otherwise.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string lpModuleName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int LoadString(IntPtr hInstance, uint uID, StringBuilder lpBuffer, int nBufferMax);

        /// <summary>
        /// Releases the HICON made by Bitmap.GetHicon in the help dialog; Icon.FromHandle does not
        /// take ownership of that handle.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// The Configurable flag makes the host show a settings dialog built from
        /// OnCreatePropertyCollection and OnCreateConfigUI.
        /// </summary>
        public ApplyMaskEffectPlugin()
            : base(StaticName, StaticIcon, SubmenuName, new GpuImageEffectOptions() { Flags = EffectFlags.Configurable })
        {
        }

        public static string StaticName
        {
            get { return "Apply Mask"; }
        }

        public static Image StaticIcon
        {
            // Builds a new Bitmap from the embedded resource ApplyMask.png, scoped to this type's
            // namespace, on every call; the caller owns it and must dispose it, as the help dialog
            // does.
            get { return new Bitmap(typeof(ApplyMaskEffectPlugin), "ApplyMask.png"); }
        }

        public static string SubmenuName
        {
            get { return SubmenuNames.Object; }
        }

        protected override void OnInitializeRenderInfo(IGpuImageEffectRenderInfo gpuRenderInfo)
        {
            // Straight alpha on input and output keeps color values unpremultiplied, so when the
            // swizzle in OnCreateOutput swaps in a new alpha the RGB values stay as they were; the
            // effects in the graph are set to straight mode to match.
            gpuRenderInfo.InputAlphaMode = GpuEffectAlphaMode.Straight;
            gpuRenderInfo.OutputAlphaMode = GpuEffectAlphaMode.Straight;
            gpuRenderInfo.ColorContext = GpuEffectColorContext.WorkingSpace;
            base.OnInitializeRenderInfo(gpuRenderInfo);
        }

        private void rtb_LinkClicked(object sender, LinkClickedEventArgs e)
        {
            // Opens the clicked link through the host's shell service, then moves focus back to
            // the OK button.
            var shellSvc = Services.GetService<IShellService>();
            shellSvc.LaunchUrl(null, e.LinkText);
            btn_HelpBoxOKButton.Focus();
        }

        /// <summary>
        /// Returns a string resource from an already loaded module, or defaultText when the module
        /// isn't loaded or the id isn't found; LoadString returns the number of characters copied,
        /// so 0 means failure. The buffer holds up to 1024 UTF-16 units, and LoadString truncates
        /// longer strings.
        /// </summary>
        private static string LoadLocalizedString(string libraryName, uint ident, string defaultText)
        {
            IntPtr hInstance = GetModuleHandle(libraryName);

            if (hInstance != IntPtr.Zero)
            {
                StringBuilder buffer = new StringBuilder(1024);

                if (LoadString(hInstance, ident, buffer, 1024) > 0)
                {
                    return buffer.ToString();
                }
            }

            return defaultText;
        }

        /// <summary>
        /// Expects base64 text whose decoded bytes start with a 4-byte Int32, in the machine's byte
        /// order, giving the uncompressed length, followed by a GZip stream. For a prefix of 1200
        /// it allocates 1200 bytes and reads until they are filled or the stream ends; a short
        /// stream leaves trailing zero bytes, which decode to NUL characters. Fewer than 4 decoded
        /// bytes make BitConverter throw.
        /// </summary>
        public static string DecompressString(string compressedText)
        {
            byte[] data = Convert.FromBase64String(compressedText);

            using (MemoryStream stream = new MemoryStream())
            {
                int size = BitConverter.ToInt32(data, 0);
                stream.Write(data, 4, data.Length - 4);

                byte[] buffer = new byte[size];
                stream.Position = 0;

                using (GZipStream gzip = new GZipStream(stream, CompressionMode.Decompress))
                {
                    int offset = 0;

                    while (offset < buffer.Length)
                    {
                        // GZipStream.Read may return fewer bytes than asked, so the loop keeps
                        // reading until the buffer is full; 0 means the stream has ended.
                        int read = gzip.Read(buffer, offset, buffer.Length - offset);

                        if (read == 0)
                        {
                            break;
                        }

                        offset += read;
                    }
                }

                return Encoding.UTF8.GetString(buffer);
            }
        }

        /// <summary>
        /// helpContent is the name of a manifest resource holding the compressed text, such as the
        /// one set in OnCustomizeConfigUIWindowProperties; if no resource has that name,
        /// GetManifestResourceStream returns null and the StreamReader constructor throws.
        /// </summary>
        private void OnWindowHelpButtonClicked(IWin32Window owner, string helpContent)
        {
            Assembly thisAssembly = Assembly.GetExecutingAssembly();
            string rtzCompressedContent = "";

            using (Stream stream = thisAssembly.GetManifestResourceStream(helpContent))
            {
                using (StreamReader reader = new StreamReader(stream))
                {
                    rtzCompressedContent = reader.ReadToEnd();
                }
            }

            using (Form quickHelpForm = new Form())
            {
                quickHelpForm.SuspendLayout();
                quickHelpForm.AutoScaleDimensions = new SizeF(96F, 96F);
                quickHelpForm.AutoScaleMode = AutoScaleMode.Dpi;
                // The title and the button text use strings from user32.dll when it can provide
                // them, and fall back to the English defaults otherwise.
                quickHelpForm.Text = StaticName + " - " + LoadLocalizedString("user32.dll", 808, "Help");
                quickHelpForm.AutoSize = false;
                // The client area is 564 by 392; the rich text box takes the top 350 pixels and
                // the button sits in the strip under it.
                quickHelpForm.ClientSize = new Size(564, 392);
                quickHelpForm.MinimumSize = new Size(330, 282);
                quickHelpForm.FormBorderStyle = FormBorderStyle.Sizable;
                quickHelpForm.ShowInTaskbar = false;
                quickHelpForm.MinimizeBox = false;
                quickHelpForm.StartPosition = FormStartPosition.CenterParent;

                Bitmap icon = (Bitmap)StaticIcon;
                IntPtr iconHandle = IntPtr.Zero;
                if (icon != null)
                {
                    // GetHicon creates an unmanaged icon handle. The bitmap can be disposed now,
                    // but the handle must live until the dialog closes, so it is freed by
                    // DestroyIcon after ShowDialog returns.
                    iconHandle = icon.GetHicon();
                    quickHelpForm.Icon = Icon.FromHandle(iconHandle);
                    icon.Dispose();
                }
                else
                {
                    quickHelpForm.ShowIcon = false;
                }

                btn_HelpBoxOKButton = new Button();
                btn_HelpBoxOKButton.AutoSize = true;
                btn_HelpBoxOKButton.Text = LoadLocalizedString("user32.dll", 800, "OK");
                // Cancel makes the OK button close the dialog, and as the form's CancelButton it
                // takes Escape too.
                btn_HelpBoxOKButton.DialogResult = DialogResult.Cancel;
                quickHelpForm.CancelButton = btn_HelpBoxOKButton;
                btn_HelpBoxOKButton.Size = new Size(84, 24);
                // At 472,359 with size 84 by 24, the button ends 8 pixels from the right edge and
                // 9 from the bottom. The bottom-right anchor keeps those margins when the form is
                // resized.
                btn_HelpBoxOKButton.Location = new Point(472, 359);
                btn_HelpBoxOKButton.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
                quickHelpForm.Controls.Add(btn_HelpBoxOKButton);

                rtb_HelpBox = new RichTextBox();
                rtb_HelpBox.Size = new Size(564, 350);
                rtb_HelpBox.Location = new Point(0, 0);
                rtb_HelpBox.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
                rtb_HelpBox.DetectUrls = true;
                rtb_HelpBox.WordWrap = true;
                rtb_HelpBox.ScrollBars = RichTextBoxScrollBars.ForcedVertical;
                rtb_HelpBox.BorderStyle = BorderStyle.None;
                // Keeps the box's current font family and sets it to 10 points.
                rtb_HelpBox.Font = new Font(rtb_HelpBox.SelectionFont.Name, 10);
                rtb_HelpBox.LinkClicked += new LinkClickedEventHandler(rtb_LinkClicked);

                // The decompressed text is assigned as RTF, so the resource must hold rich text
                // format; ReadOnly is set afterwards so the loaded content can't be edited.
                rtb_HelpBox.ReadOnly = false;
                rtb_HelpBox.Rtf = DecompressString(rtzCompressedContent);
                rtb_HelpBox.ReadOnly = true;

                quickHelpForm.Controls.Add(rtb_HelpBox);

                quickHelpForm.ResumeLayout();
                quickHelpForm.ShowDialog();
                DestroyIcon(iconHandle);
            }
        }
        #endregion

        protected override void OnCustomizeConfigUIWindowProperties(PropertyCollection props)
        {
            // Add help button to effect UI
            props[ControlInfoPropertyNames.WindowTitle].Value = "ElvoZa's Apply Alpha Mask v6.0";
            // The help content value is the manifest resource name of the compressed help text, in
            // the form OnWindowHelpButtonClicked reads.
            props[ControlInfoPropertyNames.WindowHelpContentType].Value = WindowHelpContentType.CustomViaCallback;
            props[ControlInfoPropertyNames.WindowHelpContent].Value = "ApplyMaskEffect.ApplyMask.rtz";
            base.OnCustomizeConfigUIWindowProperties(props);
        }

        /// <summary>
        /// Keys of the effect's properties; the same names tie the property collection, the config
        /// UI and OnCreateOutput together.
        /// </summary>
        public enum PropertyNames
        {
            CurrentLayer,
            MaskLayer,
            MaskType,
            Method,
            Invert
        }

        /// <summary>
        /// ShadesOfGray turns the mask layer's gray level into alpha; Alpha uses the mask layer's
        /// own alpha.
        /// </summary>
        public enum MaskTypes
        {
            ShadesOfGray,
            Alpha
        }

        /// <summary>
        /// How the mask alpha combines with the source alpha: Replace takes the mask value, Minimum
        /// the smaller of the two, Multiply their product.
        /// </summary>
        public enum MethodTypes
        {
            Replace,
            Minimum,
            Multiply
        }

        protected override PropertyCollection OnCreatePropertyCollection()
        {
            List<Property> props = new List<Property>();

            int defaultMaskIndex = Environment.SourceLayerIndex;
            int layerCount = Environment.Document.Layers.Count;

            // The choice values are the boxed layer indexes 0 to layerCount-1, so OnCreateOutput
            // can cast the chosen value straight to int.
            object[] indexes = new object[layerCount];
            for (int i = 0; i < layerCount; i++)
            {
                indexes[i] = i;
            }

            // The default mask is the layer at the next index after the source layer; when the
            // source is the last layer, the default is the source itself. With 3 layers and source
            // index 1 the default is 2; with source index 2 it stays 2.
            if (defaultMaskIndex < layerCount - 1)
            {
                defaultMaskIndex += 1;
            }

            // CurrentLayer holds no data; the config UI turns it into a label that shows the
            // source layer's name.
            props.Add(new StringProperty(PropertyNames.CurrentLayer, ""));
            props.Add(new StaticListChoiceProperty(PropertyNames.MaskLayer, indexes, defaultMaskIndex));
            props.Add(StaticListChoiceProperty.CreateForEnum<MaskTypes>(PropertyNames.MaskType, MaskTypes.ShadesOfGray, false));
            props.Add(StaticListChoiceProperty.CreateForEnum<MethodTypes>(PropertyNames.Method, MethodTypes.Replace, false));
            props.Add(new BooleanProperty(PropertyNames.Invert, false));

            return new PropertyCollection(props);
        }

        protected override ControlInfo OnCreateConfigUI(PropertyCollection props)
        {
            // Starts from the default controls, then sets labels and value names and blanks each
            // description.
            ControlInfo configUI = CreateDefaultConfigUI(props);

            configUI.SetPropertyControlValue(PropertyNames.MaskLayer, ControlInfoPropertyNames.DisplayName, "Mask layer     ");
            configUI.SetPropertyControlValue(PropertyNames.MaskLayer, ControlInfoPropertyNames.Description, "");
            configUI.SetPropertyControlValue(PropertyNames.MaskLayer, ControlInfoPropertyNames.ShowHeaderLine, false);
            configUI.SetPropertyControlValue(PropertyNames.MaskLayer, ControlInfoPropertyNames.SliderLargeChange, false);

            PropertyControlInfo maskLayerControl = configUI.FindControlForPropertyName(PropertyNames.MaskLayer);

            // Each index choice is shown under its layer's name instead of its number.
            for (int i = 0; i < Environment.Document.Layers.Count; i++)
            {
                maskLayerControl.SetValueDisplayName(i, Environment.Document.Layers[i].Name);
            }


            configUI.SetPropertyControlValue(PropertyNames.MaskType, ControlInfoPropertyNames.DisplayName, "Mask type      ");
            configUI.SetPropertyControlValue(PropertyNames.MaskType, ControlInfoPropertyNames.Description, "");
            configUI.SetPropertyControlValue(PropertyNames.MaskType, ControlInfoPropertyNames.ShowHeaderLine, false);
            configUI.SetPropertyControlValue(PropertyNames.MaskType, ControlInfoPropertyNames.SliderLargeChange, false);

            PropertyControlInfo maskTypeControl = configUI.FindControlForPropertyName(PropertyNames.MaskType);
            maskTypeControl.SetValueDisplayName(MaskTypes.ShadesOfGray, "Shades of gray");
            maskTypeControl.SetValueDisplayName(MaskTypes.Alpha, "Alpha");


            configUI.SetPropertyControlValue(PropertyNames.Method, ControlInfoPropertyNames.DisplayName, "Method          ");
            configUI.SetPropertyControlValue(PropertyNames.Method, ControlInfoPropertyNames.Description, "");
            configUI.SetPropertyControlValue(PropertyNames.Method, ControlInfoPropertyNames.ShowHeaderLine, false);
            configUI.SetPropertyControlValue(PropertyNames.Method, ControlInfoPropertyNames.SliderLargeChange, false);

            PropertyControlInfo methodControl = configUI.FindControlForPropertyName(PropertyNames.Method);
            methodControl.SetValueDisplayName(MethodTypes.Replace, "Replace");
            methodControl.SetValueDisplayName(MethodTypes.Minimum, "Minimum");
            methodControl.SetValueDisplayName(MethodTypes.Multiply, "Multiply");

            configUI.SetPropertyControlValue(PropertyNames.Invert, ControlInfoPropertyNames.Description, "");
            configUI.SetPropertyControlValue(PropertyNames.Invert, ControlInfoPropertyNames.DisplayName, "Invert mask");
            configUI.SetPropertyControlValue(PropertyNames.Invert, ControlInfoPropertyNames.SliderLargeChange, false);


            configUI.SetPropertyControlValue(PropertyNames.CurrentLayer, ControlInfoPropertyNames.Description, "");
            configUI.SetPropertyControlValue(PropertyNames.CurrentLayer, ControlInfoPropertyNames.DisplayName, "Current layer    " + Environment.Document.Layers[Environment.SourceLayerIndex].Name);
            configUI.SetPropertyControlValue(PropertyNames.CurrentLayer, ControlInfoPropertyNames.SliderLargeChange, false);
            configUI.SetPropertyControlType(PropertyNames.CurrentLayer, PropertyControlType.Label);


            return configUI;
        }


        protected override IDeviceImage OnCreateOutput(IDeviceContext deviceContext)
        {
            // Values come from the token of the current render, in the same types the property
            // collection created.
            int maskLayerIndex = (int)Token.GetProperty<StaticListChoiceProperty>(PropertyNames.MaskLayer).Value;
            MaskTypes maskType = (MaskTypes)Token.GetProperty<StaticListChoiceProperty>(PropertyNames.MaskType).Value;
            MethodTypes method = (MethodTypes)Token.GetProperty<StaticListChoiceProperty>(PropertyNames.Method).Value;
            bool invert = Token.GetProperty<BooleanProperty>(PropertyNames.Invert).Value;

            // Clamps the index into 0..Count-1, so a value of 5 with 3 layers becomes 2 and a
            // negative one becomes 0.
            maskLayerIndex = Math.Max(Math.Min(Environment.Document.Layers.Count - 1, maskLayerIndex), 0);
            IDeviceImage maskImage = Environment.Document.Layers[maskLayerIndex].Image;

            // The grayscale effect replaces the mask's color with its luminance and leaves its
            // alpha as it was, so R, G and B all carry the gray level.
            GrayscaleEffect grayscale = new GrayscaleEffect(deviceContext);
            grayscale.Properties.Input.Set(maskImage, true);

            // With one input and index 0, the selector passes that input through. This gives one
            // node that invertAlpha, minimum, multiply and the swizzle can all take as the mask,
            // whichever branch filled it.
            InputSelectorEffect maskSelectEffect = new InputSelectorEffect(deviceContext);

            // For Alpha the grayscale image is used as is, so its alpha channel stays the mask
            // layer's own alpha.
            if (maskType == MaskTypes.ShadesOfGray)
            {
                var colorMatrixEffect = new ColorMatrixEffect(deviceContext);
                colorMatrixEffect.Properties.AlphaMode.SetValue(ColorMatrixAlphaMode.Straight);
                colorMatrixEffect.Properties.Input.Set(grayscale, true);
                // Read as a row-vector product, the first row sends the red input to both red and
                // alpha output, the next rows pass green and blue through, and the alpha and
                // offset rows are zero. So output alpha equals the gray level: a gray of 0.25
                // gives alpha 0.25 whatever the mask pixel's own alpha was.
                colorMatrixEffect.Properties.ColorMatrix.SetValue(new Matrix5x4Float(1, 0, 0, 1, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0));

                maskSelectEffect.SetInput(0, colorMatrixEffect, true);
            }
            else
            {
                maskSelectEffect.SetInput(0, grayscale, true);
            }
            maskSelectEffect.Properties.Index.SetValue(0);

            // Turns each mask alpha a into 1 - a; it is used only when Invert is on.
            var invertAlpha = new InvertAlphaEffect(deviceContext);
            invertAlpha.Properties.AlphaMode.SetValue(InvertAlphaAlphaMode.Straight);
            invertAlpha.Properties.Input.Set(maskSelectEffect, true);

            // Per channel, minimum takes the smaller of the source and mask values and multiply
            // takes their product. Only their alpha channels matter, since the swizzle reads just
            // alpha from input 1, and only the one the chosen method names reaches the output.
            var minimum = new HlslBinaryFunctionEffect(deviceContext);
            minimum.InputCount = 2;
            minimum.SetInput(0, Environment.SourceImage, true);

            if (invert)
            {
                minimum.SetInput(1, invertAlpha, true);
            }
            else
            {
                minimum.SetInput(1, maskSelectEffect, true);
            }

            minimum.Properties.Function.SetValue(HlslBinaryFunction.Minimum);


            var multiply = new HlslBinaryOperatorEffect(deviceContext);
            multiply.InputCount = 2;
            multiply.SetInput(0, Environment.SourceImage, true);
            if (invert)
            {
                multiply.SetInput(1, invertAlpha, true);
            }
            else
            {
                multiply.SetInput(1, maskSelectEffect, true);
            }
            multiply.Properties.Operator.SetValue(HlslBinaryOperator.Multiply);


            // The final step copies red, green and blue from the source image and alpha from input
            // 1. With source alpha 0.8 and mask alpha 0.25, Replace gives 0.25, Minimum 0.25 and
            // Multiply 0.2. With Invert on, the mask becomes 0.75, and they give 0.75, 0.75 and
            // 0.6.
            var swizzle = new InputSwizzleEffect(deviceContext);
            swizzle.Properties.AlphaMode.SetValue(InputSwizzleAlphaMode.Straight);

            swizzle.InputCount = 2;
            swizzle.SetInput(0, Environment.SourceImage, true);
            if (method == MethodTypes.Replace)
            {
                if (invert)
                {
                    swizzle.SetInput(1, invertAlpha, true);
                }
                else
                {
                    swizzle.SetInput(1, maskSelectEffect, true);
                }
            }
            else if (method == MethodTypes.Minimum)
            {
                swizzle.SetInput(1, minimum, true);
            }
            else
            {
                swizzle.SetInput(1, multiply, true);
            }
            swizzle.Properties.RedInputIndex.SetValue(0);
            swizzle.Properties.GreenInputIndex.SetValue(0);
            swizzle.Properties.BlueInputIndex.SetValue(0);
            swizzle.Properties.AlphaInputIndex.SetValue(1);
            swizzle.Properties.AlphaInputChannel.SetValue(ChannelSelector.A);

            return swizzle;
        }
    }
}
