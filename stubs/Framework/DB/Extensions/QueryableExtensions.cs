// Stand-in for GALREVAN.Framework (the maker's framework, not served by any registry):
// pages an EF Core query, ordered by a sort string such as "Name,-Code" ('-' for descending).
using System.Linq.Dynamic.Core;
using GALREVAN.Framework.Common;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.Framework.DB.Extensions
{
    public static class QueryableExtensions
    {
        public static Task<Pagination<T>> GetPagedAsync<T>(this IQueryable<T> query, int page, int pageSize, string sort) where T : class
        {
            return SortBy(query, sort).ToPageAsync(page, pageSize);
        }

        public static Task<Pagination<Guid>> GetIdsPagedAsync<T>(this IQueryable<T> query, int page, int pageSize, string sort) where T : class
        {
            return SortBy(query, sort).Select(x => EF.Property<Guid>(x, "Id")).ToPageAsync(page, pageSize);
        }

        private static IQueryable<T> SortBy<T>(IQueryable<T> query, string sort)
        {
            if (string.IsNullOrWhiteSpace(sort))
            {
                return query;
            }
            var ordering = sort.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(x => x.StartsWith('-') ? x.Substring(1) + " desc" : x.TrimStart('+') + " asc");
            return query.OrderBy(string.Join(", ", ordering));
        }

        private static async Task<Pagination<T>> ToPageAsync<T>(this IQueryable<T> query, int page, int pageSize)
        {
            var total = await query.CountAsync();
            var content = await query.Skip((page - 1) * pageSize).Take(pageSize).ToListAsync();
            return new Pagination<T>(content, total, page, pageSize);
        }
    }
}
