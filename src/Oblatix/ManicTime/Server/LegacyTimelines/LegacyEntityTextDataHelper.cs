/*
 * Converts between legacy XML text data and name/value pairs. GetValuesFromTextData parses an XML
 * string and yields each non-empty child of the root under a camel-cased key. The two GetTextData
 * entry points go the other way. They merge extra values with an optional related activity id and
 * notes, pascal-case the keys, and wrap them in a root element named from the schema's prefix, the
 * entity type name and "TextData". Empty input or an unknown schema produces null.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Xml.Linq;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Server.LegacyTimelines;

public static class LegacyEntityTextDataHelper
{
    public static IEnumerable<KeyValuePair<string, object?>> GetValuesFromTextData(string? textData)
    {
        // A leading U+FEFF byte order mark is removed before parsing.
        if (!string.IsNullOrEmpty(textData) && textData[0] == '\ufeff')
        {
            textData = textData.Substring(1);
        }

        // Null or empty text, including text that was only the mark, ends the iterator without
        // parsing.
        var root = string.IsNullOrEmpty(textData) ? null : XDocument.Parse(textData).Root;
        if (root == null) yield break;

        foreach (var element in root.Elements())
        {
            // Self-closing elements and IsOvernightActivity never produce a pair.
            if (element.IsEmpty || element.Name.LocalName == "IsOvernightActivity") continue;
            // RelatedActivityId becomes an int only when it parses: "42" gives 42, while "x" stays
            // the string "x". All other values stay strings.
            var value = element.Name.LocalName == "RelatedActivityId" && int.TryParse(element.Value, out var i) ? (object)i : element.Value;
            yield return new KeyValuePair<string, object?>(element.Name.LocalName.ToCamelCase(), value);
        }
    }

    public static string? GetTextDataFromActivity(string schemaName, string entityTypeName, int? relatedActivityId, string? activityNotes, ExpandoObject? other)
    {
        return GetTextData(schemaName, entityTypeName, relatedActivityId, activityNotes, other);
    }

    public static string? GetTextDataFromGroup(string schemaName, string entityTypeName, ExpandoObject? other)
    {
        return GetTextData(schemaName, entityTypeName, null, null, other);
    }

    /// <summary>
    /// Returns null when there is nothing to write (no other values, id or notes) or when the
    /// schema has no root prefix.
    /// </summary>
    private static string? GetTextData(string schemaName, string entityTypeName, int? relatedActivityId, string? activityNotes, ExpandoObject? other)
    {
        if (other == null || !other.Any())
        {
            if (relatedActivityId == null && activityNotes == null)
            {
                return null;
            }
        }

        if (!TextDataRootPrefixBySchemaName.ContainsKey(schemaName))
        {
            return null;
        }

        // The ExpandoObject's members come first; the id and then the notes are appended after
        // them, so they become the last elements.
        var allValues = other ?? Enumerable.Empty<KeyValuePair<string, object?>>();
        if (relatedActivityId != null)
        {
            allValues = allValues.Append(new KeyValuePair<string, object?>("RelatedActivityId", relatedActivityId.Value));
        }

        if (activityNotes != null)
        {
            allValues = allValues.Append(new KeyValuePair<string, object?>("Notes", activityNotes));
        }

        // Keys are pascal-cased here, the reverse of the camel-casing applied when reading.
        var elements = allValues.Select(x => new XElement(x.Key.ToPascalCase(), x.Value)).ToArray();
        if (!elements.Any()) return null;

        var rootName = GetTextDataRootName(schemaName, entityTypeName);
        // The output is written as one unindented line. For example, prefix "Tag" with entity type
        // "Group" gives the root TagGroupTextData.
        return new XElement(rootName, elements).ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// The throw is reachable only from callers other than GetTextData, which checks the schema
    /// first.
    /// </summary>
    private static XName GetTextDataRootName(string schemaName, string entityTypeName)
    {
        var rootPrefix = TextDataRootPrefixBySchemaName.GetValueOrDefault(schemaName);
        if (rootPrefix == null)
        {
            throw new InvalidOperationException($"Unknown text data schema name: {schemaName}");
        }

        return rootPrefix + entityTypeName + "TextData";
    }

    /// <summary>
    /// Maps change-log schema type names to root element prefixes. A schema missing here makes
    /// GetTextData return null.
    /// </summary>
    private static readonly Dictionary<string, string> TextDataRootPrefixBySchemaName = new()
    {
        { ChangeLogSchemas.Application.Type.Name, "Application" },
        { ChangeLogSchemas.Document.Type.Name, "Document" },
        { ChangeLogSchemas.ComputerUsage.Type.Name, "ComputerUsage" },
        { ChangeLogSchemas.Tag.Type.Name, "Tag" }
    };
}
