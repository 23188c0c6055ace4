using Oblatix.ManicTime.Shared.Screenshots.Image;

namespace Oblatix.ManicTime.Shared.Screenshots.Helpers;

public static class ImageSizeScalingHelper
{
    /// <summary>
    /// Scales to the largest size that fits the box and keeps the aspect ratio.
    /// </summary>
    public static ImageSize UniformScaleByMaxResolution(ImageSize size, ImageSize max)
    {
        var scale = Math.Min((double)max.Width / size.Width, (double)max.Height / size.Height);
        return new ImageSize((int)Math.Round(size.Width * scale), (int)Math.Round(size.Height * scale));
    }

    public static bool IsUpscaled(ImageSize scaled, ImageSize original) => scaled.Width > original.Width || scaled.Height > original.Height;
}
