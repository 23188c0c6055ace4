namespace Oblatix.ManicTime.Server.Resources;

// Timeline entities as older clients sent them; ids are the client's keys.

public record FolderResource(string DisplayName, string Color, string DisplayKey);

public record GroupResource(string TextData, string DisplayName, string Color, bool? SkipColor, string Icon16, string Icon32, string FolderId, string DisplayKey);

public record GroupListResource(string Color, string[] GroupIds);

public record ActivityResource(DateTime? StartTime, DateTime? EndTime, string TextData, string DisplayName, string GroupId, string GroupListId, bool? IsActive);
