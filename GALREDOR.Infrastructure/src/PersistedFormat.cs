/*
 * Reads and decodes persisted state while checking its JSON against the target type's shape.
 * Unknown fields are rejected at every level, and a missing field is allowed only where it is
 * explicitly listed. ReadOwned loads the file as a raw property dictionary and re-encodes it.
 * Decode then converts it with Wire and walks the same bytes through RequireShape. Parse and
 * binding errors become one InvalidDataException.
 */
using System.Reflection;
using System.Text.Json;
using GALREDOR.Admin;
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

//Persisted mutable facts must be understandable either as the current format
//or as a same-major prior one with fields missing for newer code to infer.
//Reject fields this executable cannot govern instead of treating leftovers as current.
static class PersistedFormat
{
    /// <summary>
    /// A missing file is an IOException rather than a null, so callers never get an absent value.
    /// </summary>
    internal static T ReadOwned<T>(string root, string name, OverlayPins pins) where T : class { return Decode<T>(Wire.Encode(ReadOnlyFilePin.ReadOwned<Dictionary<string, JsonElement>>(root,name,pins)??throw new IOException("Missing persisted state")));}
    internal static T Decode<T>(byte[] bytes)
    {
        try
        {
            var value = Wire.DecodeMetadata<T>(bytes);
            // A document nested deeper than 32 levels fails to parse, and that error is reported
            // as an unknown format.
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 32 });
            RequireShape(document.RootElement, typeof(T));
            return value;
        }
        catch(Exception error) when(error is JsonException or ArgumentException or InvalidOperationException)
        {
            throw new InvalidDataException("Unknown persisted format");
        }
    }
    static void RequireShape(JsonElement json, Type type)
    {
        // A JSON null passes for any type; this method checks only structure, not whether a value
        // may be null.
        if(json.ValueKind is JsonValueKind.Null) return;
        type = Nullable.GetUnderlyingType(type) ?? type;
        if(type == typeof(string) || type.IsPrimitive || type.IsEnum || type == typeof(decimal)) return;
        // Only dictionary values are checked. Keys can be any JSON property names.
        if(type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
        {
            foreach(var pair in json.EnumerateObject()) RequireShape(pair.Value, type.GetGenericArguments()[1]);
            return;
        }
        if(typeof(System.Collections.IEnumerable).IsAssignableFrom(type))
        {
            // A collection type without exactly one generic argument makes Single throw, and
            // Decode reports that as an unknown format.
            var item = type.IsArray ? type.GetElementType()! : type.GetGenericArguments().Single();
            foreach(var element in json.EnumerateArray()) RequireShape(element, item);
            return;
        }
        // Only public properties with both a getter and a setter make up the shape. Names are
        // matched exactly, including case.
        var properties = type.GetProperties(BindingFlags.Instance|BindingFlags.Public).Where(static p => p.CanRead && p.CanWrite).ToArray();
        if(json.ValueKind is not JsonValueKind.Object || json.EnumerateObject().Any(p => !properties.Any(known => known.Name == p.Name)))
            throw new InvalidDataException("Unknown persisted fields");
        foreach(var property in properties)
        {
            if(!json.TryGetProperty(property.Name, out var child))
            {
                // These pairs of type and property are the only fields that older persisted data
                // may leave out. Every other missing field fails.
                if(!(type==typeof(ContentManifest)&&property.Name=="Rights")
                    &&!(type==typeof(ContentManifest)&&property.Name=="Pack")
                    &&!(type==typeof(ContentPack)&&property.Name is "Kind" or "RolloutEnabled" or "PreviewSubject")
                    &&!(type==typeof(ClientContentPolicy)&&property.Name=="DcsLocations")
                    &&!(type==typeof(ClientContentPolicy)&&property.Name=="LastDcsSession")
                    &&!(type==typeof(BatchJob)&&property.Name is "SupersededRequest" or "DeferredDraft")
                    &&!(type==typeof(LocalContentRecord)&&property.Name is "ActiveGroup" or "TargetChange")
                    &&!(type==typeof(SupportOperation)&&property.Name is "DcsPathDetection" or "DcsPathChangePending" or "ActiveInstallationTargets" or "ActiveSavedGamesTargets")
                    &&!(type==typeof(Publication)&&property.Name is "Pack" or "Name" or "Type")
                    &&!(type==typeof(ClientStatus)&&property.Name is "Rollout" or "Modules" or "RolloutObservedUtc")
                    &&!(type==typeof(DraftRequest)&&property.Name=="RightsEvidence")
                    &&!(type==typeof(DistributionDraftRequest)&&property.Name=="RightsEvidence"))
                    throw new InvalidDataException($"Missing persisted field: {type.Name}.{property.Name}");
            }
            else RequireShape(child,property.PropertyType);
        }
    }
}
