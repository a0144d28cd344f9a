// Stand-in for GALREVAN.Framework (the maker's framework, not served by any registry):
// helpers for the query models that API callers send.
namespace GALREVAN.Framework.Business
{
    public static class QueryUtils
    {
        /// <summary>
        /// Normalises a sort such as " name, -createdOnDate" to the property names "Name,-CreatedOnDate".
        /// </summary>
        public static string FormatSortInput(string sort)
        {
            var fields = sort.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(x =>
                {
                    var prefix = x.StartsWith('-') || x.StartsWith('+') ? x.Substring(0, 1) : string.Empty;
                    var name = x.Substring(prefix.Length).Trim();
                    return name.Length == 0 ? string.Empty : prefix + char.ToUpperInvariant(name[0]) + name.Substring(1);
                })
                .Where(x => x.Length > 0);
            return string.Join(",", fields);
        }
    }

    /// <summary>
    /// The user on whose behalf a request runs.
    /// </summary>
    public class RequestUser
    {
        public Guid UserId { get; set; }
    }
}
