// Stand-in for Paint.NET's Direct2D wrappers. Nothing is drawn by a renderer: each image answers
// one pixel at a time, as straight-alpha channels {R, G, B, A} from 0 to 1, and each effect
// computes its pixel from the pixels of its inputs.
using PaintDotNet.Direct2D1;
using PaintDotNet.Rendering;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace PaintDotNet.Direct2D1
{
    public interface IDeviceContext
    {
    }

    public class DeviceContext : IDeviceContext
    {
    }

    public interface IDeviceImage
    {
        float[] GetPixel(int x, int y);
    }

    public class BitmapImage : IDeviceImage
    {
        private readonly Bitmap bitmap;

        public BitmapImage(Bitmap bitmap)
        {
            this.bitmap = bitmap;
        }

        public float[] GetPixel(int x, int y)
        {
            Color color = bitmap.GetPixel(x, y);
            return new float[] { color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f };
        }
    }
}

namespace PaintDotNet.Rendering
{
    public struct Matrix5x4Float
    {
        /// <summary>20 values, row by row: row k weighs input channel k, the last row is the offsets.</summary>
        public Matrix5x4Float(params float[] values)
        {
            Values = values;
        }

        public float[] Values { get; }
    }
}

namespace PaintDotNet.Direct2D1.Effects
{
    public enum ColorMatrixAlphaMode
    {
        Straight
    }

    public enum InvertAlphaAlphaMode
    {
        Straight
    }

    public enum InputSwizzleAlphaMode
    {
        Straight
    }

    public enum HlslBinaryFunction
    {
        Minimum
    }

    public enum HlslBinaryOperator
    {
        Multiply
    }

    public enum ChannelSelector
    {
        R,
        G,
        B,
        A
    }

    public class EffectProperty<T>
    {
        public T Value { get; private set; }

        public void SetValue(T value)
        {
            Value = value;
        }
    }

    public class EffectInput
    {
        private readonly DeviceEffect effect;

        public EffectInput(DeviceEffect effect)
        {
            this.effect = effect;
        }

        public void Set(IDeviceImage image, bool invalidate)
        {
            effect.SetInput(0, image, invalidate);
        }
    }

    /// <summary>An effect is an image too, and its Properties are its own members.</summary>
    public abstract class DeviceEffect : IDeviceImage
    {
        private readonly List<IDeviceImage> inputs = new List<IDeviceImage>();

        /// <summary>
        /// The device context is ignored here and nothing is created on it, unlike Paint.NET, where
        /// an effect is made on the device context passed in.
        /// </summary>
        protected DeviceEffect(IDeviceContext deviceContext)
        {
            Input = new EffectInput(this);
        }

        /// <summary>Input 0, as the Properties of a one-input effect set it.</summary>
        public EffectInput Input { get; }

        public int InputCount
        {
            get
            {
                return inputs.Count;
            }
            set
            {
                inputs.AddRange(new IDeviceImage[Math.Max(0, value - inputs.Count)]);
                inputs.RemoveRange(value, inputs.Count - value);
            }
        }

        public void SetInput(int index, IDeviceImage image, bool invalidate)
        {
            if (index >= InputCount)
            {
                InputCount = index + 1;
            }

            inputs[index] = image;
        }

        public abstract float[] GetPixel(int x, int y);

        protected float[] GetInputPixel(int index, int x, int y)
        {
            return inputs[index].GetPixel(x, y);
        }
    }

    public class GrayscaleEffect : DeviceEffect
    {
        public GrayscaleEffect(IDeviceContext deviceContext)
            : base(deviceContext)
        {
        }

        public GrayscaleEffect Properties => this;

        public override float[] GetPixel(int x, int y)
        {
            float[] pixel = GetInputPixel(0, x, y);
            float gray = 0.299f * pixel[0] + 0.587f * pixel[1] + 0.114f * pixel[2];
            return new float[] { gray, gray, gray, pixel[3] };
        }
    }

    public class ColorMatrixEffect : DeviceEffect
    {
        public ColorMatrixEffect(IDeviceContext deviceContext)
            : base(deviceContext)
        {
        }

        public ColorMatrixEffect Properties => this;

        public EffectProperty<ColorMatrixAlphaMode> AlphaMode { get; } = new EffectProperty<ColorMatrixAlphaMode>();

        public EffectProperty<Matrix5x4Float> ColorMatrix { get; } = new EffectProperty<Matrix5x4Float>();

        public override float[] GetPixel(int x, int y)
        {
            float[] pixel = GetInputPixel(0, x, y);
            float[] matrix = ColorMatrix.Value.Values;
            float[] result = new float[4];
            for (int column = 0; column < 4; column++)
            {
                float sum = matrix[16 + column];
                for (int row = 0; row < 4; row++)
                {
                    sum += pixel[row] * matrix[row * 4 + column];
                }

                // Each result channel is clamped to 0..1 in this stub in every case. Direct2D's
                // color matrix effect leaves clamping off by default and clamps only when its
                // ClampOutput property is set.
                result[column] = Math.Min(Math.Max(sum, 0f), 1f);
            }

            return result;
        }
    }

    public class InvertAlphaEffect : DeviceEffect
    {
        public InvertAlphaEffect(IDeviceContext deviceContext)
            : base(deviceContext)
        {
        }

        public InvertAlphaEffect Properties => this;

        public EffectProperty<InvertAlphaAlphaMode> AlphaMode { get; } = new EffectProperty<InvertAlphaAlphaMode>();

        public override float[] GetPixel(int x, int y)
        {
            float[] pixel = GetInputPixel(0, x, y);
            return new float[] { pixel[0], pixel[1], pixel[2], 1f - pixel[3] };
        }
    }

    public class InputSelectorEffect : DeviceEffect
    {
        public InputSelectorEffect(IDeviceContext deviceContext)
            : base(deviceContext)
        {
        }

        public InputSelectorEffect Properties => this;

        public EffectProperty<int> Index { get; } = new EffectProperty<int>();

        public override float[] GetPixel(int x, int y)
        {
            return GetInputPixel(Index.Value, x, y);
        }
    }

    /// <summary>Minimum, its only function, channel by channel.</summary>
    public class HlslBinaryFunctionEffect : DeviceEffect
    {
        public HlslBinaryFunctionEffect(IDeviceContext deviceContext)
            : base(deviceContext)
        {
        }

        public HlslBinaryFunctionEffect Properties => this;

        public EffectProperty<HlslBinaryFunction> Function { get; } = new EffectProperty<HlslBinaryFunction>();

        public override float[] GetPixel(int x, int y)
        {
            float[] left = GetInputPixel(0, x, y);
            float[] right = GetInputPixel(1, x, y);
            return new float[] { Math.Min(left[0], right[0]), Math.Min(left[1], right[1]), Math.Min(left[2], right[2]), Math.Min(left[3], right[3]) };
        }
    }

    /// <summary>Multiply, its only operator, channel by channel.</summary>
    public class HlslBinaryOperatorEffect : DeviceEffect
    {
        public HlslBinaryOperatorEffect(IDeviceContext deviceContext)
            : base(deviceContext)
        {
        }

        public HlslBinaryOperatorEffect Properties => this;

        public EffectProperty<HlslBinaryOperator> Operator { get; } = new EffectProperty<HlslBinaryOperator>();

        public override float[] GetPixel(int x, int y)
        {
            float[] left = GetInputPixel(0, x, y);
            float[] right = GetInputPixel(1, x, y);
            return new float[] { left[0] * right[0], left[1] * right[1], left[2] * right[2], left[3] * right[3] };
        }
    }

    public class InputSwizzleEffect : DeviceEffect
    {
        public InputSwizzleEffect(IDeviceContext deviceContext)
            : base(deviceContext)
        {
        }

        public InputSwizzleEffect Properties => this;

        public EffectProperty<InputSwizzleAlphaMode> AlphaMode { get; } = new EffectProperty<InputSwizzleAlphaMode>();

        public EffectProperty<int> RedInputIndex { get; } = new EffectProperty<int>();

        public EffectProperty<int> GreenInputIndex { get; } = new EffectProperty<int>();

        public EffectProperty<int> BlueInputIndex { get; } = new EffectProperty<int>();

        public EffectProperty<int> AlphaInputIndex { get; } = new EffectProperty<int>();

        public EffectProperty<ChannelSelector> AlphaInputChannel { get; } = new EffectProperty<ChannelSelector>();

        public override float[] GetPixel(int x, int y)
        {
            return new float[]
            {
                GetInputPixel(RedInputIndex.Value, x, y)[0],
                GetInputPixel(GreenInputIndex.Value, x, y)[1],
                GetInputPixel(BlueInputIndex.Value, x, y)[2],
                GetInputPixel(AlphaInputIndex.Value, x, y)[(int)AlphaInputChannel.Value]
            };
        }
    }
}
