// Stand-in for GALREVAN.Framework (the maker's framework, not served by any registry):
// copies the same-named, assignable properties of one type onto a new object of another.
namespace GALREVAN.Framework.Common
{
    public static class AutoMapExtensions
    {
        public static TDest AutoMap<TSource, TDest>(this TSource source) where TDest : new()
        {
            if (source == null)
            {
                return default!;
            }
            var dest = new TDest();
            foreach (var sourceProperty in source.GetType().GetProperties())
            {
                var destProperty = typeof(TDest).GetProperty(sourceProperty.Name);
                if (sourceProperty.CanRead && destProperty != null && destProperty.CanWrite
                    && destProperty.PropertyType.IsAssignableFrom(sourceProperty.PropertyType))
                {
                    destProperty.SetValue(dest, sourceProperty.GetValue(source));
                }
            }
            return dest;
        }

        public static IEnumerable<TDest> AutoMap<TSource, TDest>(this IEnumerable<TSource> source) where TDest : new()
        {
            return source?.Select(x => x.AutoMap<TSource, TDest>()).ToList()!;
        }

        public static Pagination<TDest> AutoMap<TSource, TDest>(this Pagination<TSource> source) where TDest : new()
        {
            if (source == null)
            {
                return null!;
            }
            return new Pagination<TDest>(source.Content.AutoMap<TSource, TDest>(), source.TotalRecords, source.CurrentPage, source.PageSize);
        }
    }
}
