using System;
using Oblatix.ManicTime.Shared.Screenshots.Helpers;
using Oblatix.ManicTime.Shared.Screenshots.Image;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines {
    /// <summary>
    /// Model representing a screenshot for display in timeline views
    /// </summary>
    /// <param name="Time">Timestamp when screenshot was taken</param>
    /// <param name="OriginalSize">Original pixel dimensions of the screenshot</param>
    /// <param name="ApplicationChanged">Whether the application changed</param>
    /// <param name="Url">URL for viewing the full screenshot</param>
    /// <param name="ThumbnailUrl">URL for viewing the thumbnail version</param>
    /// <param name="Offset">Offset of the screenshot</param>
    public record ScreenshotModel(
        DateTime? Time,
        ScreenshotSizeModel OriginalSize,
        bool ApplicationChanged,
        string Url,
        string ThumbnailUrl,
        int Offset
    );

    /// <summary>
    /// Model representing screenshot dimensions (width and height)
    /// </summary>
    public record ScreenshotSizeModel(int Width, int Height) {
        /// <summary>
        /// Calculates screenshot size scaled to the default thumbnail size, without upscaling
        /// </summary>
        public static ScreenshotSizeModel GetScreenshotSize(int? width, int? height) {
            // A missing width or height falls back to the matching default thumbnail dimension, so
            // a null on both sides gives exactly the default size. A single null gives a mix of
            // source and default, such as (source width, default height).
            var size = ImageSizeScalingHelper.UniformScaleByMaxResolution(new ImageSize(width ?? ImageSizeDefaults.ThumbnailDefaultSize.Width,
                height ?? ImageSizeDefaults.ThumbnailDefaultSize.Height), ImageSizeDefaults.ThumbnailDefaultSize);

            // Scaling only shrinks to fit the thumbnail box; if the helper reports the result as
            // larger than the source (a small screenshot), the source size is kept. For example, a
            // 200x100 screenshot stays 200x100 instead of being stretched up to the default size.
            if (ImageSizeScalingHelper.IsUpscaled(size, new ImageSize(width ?? ImageSizeDefaults.ThumbnailDefaultSize.Width,
                    height ?? ImageSizeDefaults.ThumbnailDefaultSize.Height))) {
                // The same null fallbacks must be used here as in the scaling call, so that the
                // kept size matches the size the upscale check compared against.
                size = new ImageSize(width ?? ImageSizeDefaults.ThumbnailDefaultSize.Width,
                    height ?? ImageSizeDefaults.ThumbnailDefaultSize.Height);
            }
        
            // The result is converted from the shared image size type into the report model so the
            // web layer returns only this record.
            return new ScreenshotSizeModel(size.Width, size.Height);
        }
    }

    /// <summary>
    /// Main tag editor data model containing tag combinations and available tags
    /// </summary>
    /// <param name="TagCombinations">Tag combinations with usage statistics</param>
    /// <param name="Tags">Available tags</param>
    public record TagEditorData(
        TagEditorTagCombination[] TagCombinations,
        TagEditorTag[] Tags
    );

    /// <summary>
    /// Represents a tag combination with usage statistics
    /// </summary>
    /// <param name="Tag">The tag combination details</param>
    /// <param name="LastUsedTime">Last time this combination was used</param>
    /// <param name="NumberOfUses">How many times this combination was used</param>
    /// <param name="TotalTime">Total time spent using this combination</param>
    /// <param name="CommonId">Common combination ID if this is a common combination</param>
    public record TagEditorTagCombination(
        TagEditorTagCombinationsTag Tag,
        double LastUsedTime,
        int NumberOfUses,
        double TotalTime,
        int? CommonId
    );

    /// <summary>
    /// Represents a tag combination with its properties
    /// </summary>
    /// <param name="Key">Key for this tag combination</param>
    /// <param name="TagCombination">Tag combination</param>
    /// <param name="IsBillable">Whether this combination is billable</param>
    /// <param name="Color">Color associated with this tag combination</param>
    /// <param name="ReportGroupType">Report group type</param>
    /// <param name="IconHash">Hash of associated icon</param>
    public record TagEditorTagCombinationsTag(
        string Key,
        string TagCombination,
        bool IsBillable,
        string Color,
        byte ReportGroupType,
        string IconHash
    );
}

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines {
    /// <summary>
    /// A single tag with usage statistics.
    /// </summary>
    public record TagEditorTag(
        string Key,
        string Name,
        double LastUsedTime,
        int NumberOfUses,
        double TotalTime,
        int? CommonId,
        string Color,
        byte ReportGroupType,
        string IconHash
    );
}
