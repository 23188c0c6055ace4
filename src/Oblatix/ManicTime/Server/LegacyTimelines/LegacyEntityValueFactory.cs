/*
 * Builds EntityValues for legacy folders, groups, group lists and activities from their resources,
 * passing every result through CreateNonNullValues. Group and activity values start from the pairs
 * parsed from their XML text data, with resource fields appended after them. Referenced folder,
 * group and group list ids are turned into entity ids through the Change dictionaries passed in.
 * Those dictionaries must already hold every referenced id, or the indexer throws
 * KeyNotFoundException.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Server.LegacyTimelines;

public static class LegacyEntityValueFactory
{
    public static EntityValues CreateFolder(FolderResource folder)
    {
        return EntityValues.CreateNonNullValues(
            new KeyValuePair<string,object?>("name", folder.DisplayName), 
            new KeyValuePair<string,object?>("color", folder.Color),
            new KeyValuePair<string,object?>("key", folder.DisplayKey)
        );
    }

    public static EntityValues CreateGroup(GroupResource group, Dictionary<string, Change> folders)
    {
        var textData = LegacyEntityTextDataHelper.GetValuesFromTextData(group.TextData).ToArray();
        // DisplayName is appended only when no pair keyed "name" has a non-null value, so a name
        // from text data wins over the display name.
        if (textData.All(x => x.Key != "name" || x.Value == null))
        {
            textData = textData.Append(new KeyValuePair<string, object?>("name", group.DisplayName)).ToArray();
        }
        
        // A FolderId that is set but missing from folders throws here.
        var values = textData
                    .Append(new KeyValuePair<string, object?>("color", group.Color))
                    .Append(new KeyValuePair<string, object?>("skipColor", group.SkipColor))
                    .Append(new KeyValuePair<string, object?>("icon16", group.Icon16))
                    .Append(new KeyValuePair<string, object?>("icon32", group.Icon32))
                    .Append(new KeyValuePair<string, object?>("folderId", group.FolderId != null ? (int?)folders[group.FolderId!].EntityId : null))
                    .Append(new KeyValuePair<string, object?>("key", group.DisplayKey))
                    .ToArray();
        return EntityValues.CreateNonNullValues(values);
    }
    
    /// <summary>
    /// Every group id in the list must be a key in groups; the entity ids keep the list's order.
    /// </summary>
    public static EntityValues CreateGroupList(GroupListResource groupList, Dictionary<string, Change> groups)
    {
        return EntityValues.CreateNonNullValues(
            new KeyValuePair<string,object?>("color", groupList.Color),
            new KeyValuePair<string, object?>("groupIds", groupList.GroupIds.Select(x => groups[x].EntityId).ToArray())
        );
    }

    public static EntityValues? CreateActivity(ActivityResource activity, bool setName, Dictionary<string, Change> groups, Dictionary<string, Change> groupLists)
    {
        // When CreateValidOrNull rejects the start and end times, the activity yields null rather
        // than values.
        var timeInterval = ActivityTimeInterval.CreateValidOrNull(activity.StartTime, activity.EndTime);
        if (timeInterval == null) return null;
        
        // "name" carries DisplayName only when setName is true. The interval contributes the
        // single pair built by CreateFieldValue.
        var values = LegacyEntityTextDataHelper.GetValuesFromTextData(activity.TextData)
                     .Append(new KeyValuePair<string, object?>("name", setName ? activity.DisplayName : null))
                     .Append(new KeyValuePair<string, object?>("groupId", activity.GroupId != null ? (int?)groups[activity.GroupId].EntityId : null))
                     .Append(new KeyValuePair<string, object?>("groupListId", activity.GroupListId != null ? (int?)groupLists[activity.GroupListId].EntityId : null))
                     .Append(new KeyValuePair<string, object?>("isActive", activity.IsActive))
                     .Append(timeInterval.CreateFieldValue())
                     .ToArray();
        return EntityValues.CreateNonNullValues(values);
    }
}
