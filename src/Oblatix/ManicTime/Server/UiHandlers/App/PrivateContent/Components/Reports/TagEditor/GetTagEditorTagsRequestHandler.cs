/*
 * Builds the tag editor data by collecting tags and tag combinations for every user id the service
 * returns for the requesting user and team, then merging duplicates across users. Each user's data
 * is mapped to UI models through the records' factory methods and appended to two flat lists. The
 * lists are then grouped: combinations by their text plus billable flag, and tags by name. Within
 * a group, usage counts and total times are summed and the latest last-used time is kept. Every
 * other field comes from the group's first entry, so the order of user ids decides which key,
 * color and common id survive.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Mediator;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.TagEditor;

public record TagEditorTagModel(
    string Key,
    string Name,
    double LastUsedTime,
    int NumberOfUses,
    double TotalTime,
    int CommonId,
    string Color,
    int ReportGroupType,
    string IconHash
    )
{
    /// <summary>
    /// Copies the tag's fields into the UI model, converting ReportGroupType to its integer value
    /// for the response.
    /// </summary>
    public static TagEditorTagModel FromTagEditorTags(TagEditorTag tag, int userId)
    {
        return new TagEditorTagModel(
            tag.Key,
            tag.Name,
            tag.LastUsedTime,
            tag.NumberOfUses,
            tag.TotalTime,
            tag.CommonId.MustNotBeNull("tag.CommonId"),
            tag.Color,
            (int)tag.ReportGroupType,
            tag.IconHash);
    }
};

public record TagEditorTagCombinationsTagModel(
    string Key,
    string TagCombination,
    bool IsBillable,
    string Color,
    int ReportGroupType,
    string IconHash
    )
{
    public static TagEditorTagCombinationsTagModel FromTagEditorTagCombinationsTag(TagEditorTagCombinationsTag tag)
    {
        return new TagEditorTagCombinationsTagModel(
            tag.Key,
            tag.TagCombination,
            tag.IsBillable,
            tag.Color,
            (int)tag.ReportGroupType,
            tag.IconHash
            );
    }
};

public record TagEditorTagCombinationModel(
    TagEditorTagCombinationsTagModel Tag,
    double LastUsedTime,
    int NumberOfUses,
    double TotalTime,
    int CommonId
)
{
    public static TagEditorTagCombinationModel FromTagEditorTagCombinations(TagEditorTagCombination tagCombination,
        int userId)
    {
        return new TagEditorTagCombinationModel(
            TagEditorTagCombinationsTagModel.FromTagEditorTagCombinationsTag(tagCombination.Tag),
            tagCombination.LastUsedTime,
            tagCombination.NumberOfUses,
            tagCombination.TotalTime,
            tagCombination.CommonId.MustNotBeNull("tagCombination.CommonId"));
    }
};

public class GetTagEditorTagsRequestHandler : IRequestHandler<GetTagEditorTagsRequest, GetTagEditorTagsResponse>
{
    private readonly TagEditorService _tagEditorService;

    public GetTagEditorTagsRequestHandler(TagEditorService tagEditorService)
    {
        _tagEditorService = tagEditorService;
    }

    public async Task<GetTagEditorTagsResponse> Handle(GetTagEditorTagsRequest request,
        CancellationToken cancellationToken)
    {
        var tags = new List<TagEditorTagModel>();
        var tagCombinations = new List<TagEditorTagCombinationModel>();

        // These user ids decide whose tags get merged; if the service returns none, the response
        // holds two empty arrays.
        var userIds =
            await _tagEditorService.GetUserIdsForTagEditingAsync(request.UserId, request.TeamId, cancellationToken)
                .ConfigureAwait(false);

        foreach (var userId in userIds)
        {
            var tagEditorData = await _tagEditorService.GetTagEditorTags(userId, cancellationToken)
                .ConfigureAwait(false);

            //believe this can be null in some cases
            if (tagEditorData is not null)
            {
                tags.AddRange(tagEditorData.Tags.Select(tag => TagEditorTagModel.FromTagEditorTags(tag, userId)));
                tagCombinations.AddRange(
                    tagEditorData.TagCombinations.Select(tagCombination =>
                        TagEditorTagCombinationModel.FromTagEditorTagCombinations(tagCombination, userId)));
            }
        }

        // The key pairs the combination text with IsBillable, so a combination that appears both
        // billable and non-billable stays as two separate entries.
        var groupedTagCombinations = tagCombinations.GroupBy(x => (x.Tag.TagCombination, x.Tag.IsBillable));

        var tagCombinationModels =
            groupedTagCombinations.Select(group =>
            {
                var combination = group.First().Tag;

                // Example: entries with 2 and 4 uses, total times 1.5 and 3.0, and last-used times
                // 10 and 12 merge into 6 uses, total time 4.5 and last-used time 12.
                return new TagEditorTagCombinationModel(combination, group.Max(x => x.LastUsedTime),
                    group.Sum(x => x.NumberOfUses), group.Sum(x => x.TotalTime), group.First().CommonId);
            }).ToArray();


        // Tags from different users with the same Name merge into one entry, even when their keys
        // differ.
        var groupedTags = tags.GroupBy(x => x.Name);

        var tagModels = groupedTags.Select(group =>
        {
            var tag = group.First();

            var lastUsedTime = group.Max(x => x.LastUsedTime);
            var numberOfUses = group.Sum(x => x.NumberOfUses);
            var totalTime = group.Sum(x => x.TotalTime);
            var commonId = group.First().CommonId;

            // The with expression keeps the first tag's key, color, group type and icon hash, and
            // replaces only the aggregated fields.
            return tag with
            {
                LastUsedTime = lastUsedTime,
                NumberOfUses = numberOfUses,
                TotalTime = totalTime,
                CommonId = commonId
            };
        }).ToArray();

        return new GetTagEditorTagsResponse(new TagEditorDataModel(tagCombinationModels, tagModels));
    }
}
