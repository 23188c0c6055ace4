namespace Oblatix.ManicTime.Shared.Screenshots.Image;

public record ImageSize(int Width, int Height);

public static class ImageSizeDefaults
{
    public static ImageSize ThumbnailDefaultSize { get; } = new(320, 200);
}
