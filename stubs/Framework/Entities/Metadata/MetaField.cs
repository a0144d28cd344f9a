// Stand-in for GALREVAN.Framework (the maker's framework, not served by any registry):
// one named metadata value of a record, and its lookup by name.
namespace GALREVAN.Framework.Entities.Metadata
{
    public class MetaField
    {
        public Guid Id { get; set; }
        public string? FieldName { get; set; }
        public string? FieldValues { get; set; }
        public string? FieldValueTexts { get; set; }
    }
}

namespace GALREVAN.Framework.Entities.Metadata.Extensions
{
    public static class MetaFieldExtensions
    {
        /// <summary>
        /// The value of the first field with that name; null when there is none.
        /// </summary>
        public static string? GetMetaFieldValue(this List<MetaField>? fields, string fieldName)
        {
            return fields?.FirstOrDefault(x => x.FieldName == fieldName)?.FieldValues;
        }
    }
}
