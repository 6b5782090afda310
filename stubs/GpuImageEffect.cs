// Stand-in for Paint.NET's GPU effect base class, and for the document and environment that the
// host hands to an effect.
using PaintDotNet.Direct2D1;
using PaintDotNet.Effects;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using IDeviceContext = PaintDotNet.Direct2D1.IDeviceContext;

namespace PaintDotNet.Effects
{
    [Flags]
    public enum EffectFlags
    {
        Configurable = 1
    }

    public class EffectLayer
    {
        public EffectLayer(string name, Bitmap bitmap)
        {
            Name = name;
            Image = new BitmapImage(bitmap);
        }

        public string Name { get; }

        public IDeviceImage Image { get; }
    }

    public class EffectDocument
    {
        public EffectDocument(IEnumerable<EffectLayer> layers)
        {
            Layers = layers.ToList();
        }

        public IReadOnlyList<EffectLayer> Layers { get; }
    }

    public class EffectEnvironment
    {
        public EffectEnvironment(EffectDocument document, int sourceLayerIndex)
        {
            Document = document;
            SourceLayerIndex = sourceLayerIndex;
        }

        public EffectDocument Document { get; }

        public int SourceLayerIndex { get; }

        public IDeviceImage SourceImage
        {
            get { return Document.Layers[SourceLayerIndex].Image; }
        }
    }
}

namespace PaintDotNet.Effects.Gpu
{
    public enum GpuEffectAlphaMode
    {
        Premultiplied,
        Straight
    }

    public enum GpuEffectColorContext
    {
        WorkingSpaceLinear,
        WorkingSpace
    }

    public interface IGpuImageEffectRenderInfo
    {
        GpuEffectAlphaMode InputAlphaMode { get; set; }
        GpuEffectAlphaMode OutputAlphaMode { get; set; }
        GpuEffectColorContext ColorContext { get; set; }
    }

    public class GpuImageEffectRenderInfo : IGpuImageEffectRenderInfo
    {
        public GpuEffectAlphaMode InputAlphaMode { get; set; }

        public GpuEffectAlphaMode OutputAlphaMode { get; set; }

        public GpuEffectColorContext ColorContext { get; set; }
    }

    public class GpuImageEffectOptions
    {
        public EffectFlags Flags { get; set; }
    }

    /// <summary>The host sets Services, Environment and Token, and calls the public members.</summary>
    public abstract class PropertyBasedGpuImageEffect
    {
        protected PropertyBasedGpuImageEffect(string name, Image image, string subMenuName, GpuImageEffectOptions options)
        {
            Name = name;
            Image = image;
            SubMenuName = subMenuName;
            Options = options;
        }

        public string Name { get; }

        public Image Image { get; }

        public string SubMenuName { get; }

        public GpuImageEffectOptions Options { get; }

        public IServiceProvider Services { get; set; }

        public EffectEnvironment Environment { get; set; }

        public PropertyCollection Token { get; set; }

        public PropertyCollection CreatePropertyCollection()
        {
            return OnCreatePropertyCollection();
        }

        public ControlInfo CreateConfigUI(PropertyCollection props)
        {
            return OnCreateConfigUI(props);
        }

        public PropertyCollection CreateWindowProperties()
        {
            PropertyCollection props = new PropertyCollection(new Property[]
            {
                new StringProperty(ControlInfoPropertyNames.WindowTitle, Name),
                StaticListChoiceProperty.CreateForEnum(ControlInfoPropertyNames.WindowHelpContentType, WindowHelpContentType.None, false),
                new StringProperty(ControlInfoPropertyNames.WindowHelpContent, "")
            });
            OnCustomizeConfigUIWindowProperties(props);
            return props;
        }

        /// <summary>The dialog's help button, for the help type CustomViaCallback.</summary>
        public void ClickHelpButton(IWin32Window owner, PropertyCollection windowProperties)
        {
            if ((WindowHelpContentType)windowProperties[ControlInfoPropertyNames.WindowHelpContentType].Value == WindowHelpContentType.CustomViaCallback)
            {
                MethodInfo callback = GetType().GetMethod("OnWindowHelpButtonClicked", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(IWin32Window), typeof(string) }, null);
                callback.Invoke(this, new object[] { owner, windowProperties[ControlInfoPropertyNames.WindowHelpContent].Value });
            }
        }

        public GpuImageEffectRenderInfo InitializeRenderInfo()
        {
            GpuImageEffectRenderInfo renderInfo = new GpuImageEffectRenderInfo();
            OnInitializeRenderInfo(renderInfo);
            return renderInfo;
        }

        public IDeviceImage CreateOutput(IDeviceContext deviceContext)
        {
            return OnCreateOutput(deviceContext);
        }

        protected virtual void OnInitializeRenderInfo(IGpuImageEffectRenderInfo renderInfo)
        {
        }

        protected virtual void OnCustomizeConfigUIWindowProperties(PropertyCollection props)
        {
        }

        protected abstract PropertyCollection OnCreatePropertyCollection();

        protected virtual ControlInfo OnCreateConfigUI(PropertyCollection props)
        {
            return CreateDefaultConfigUI(props);
        }

        protected abstract IDeviceImage OnCreateOutput(IDeviceContext deviceContext);

        protected static ControlInfo CreateDefaultConfigUI(PropertyCollection props)
        {
            return new ControlInfo(props);
        }
    }
}
