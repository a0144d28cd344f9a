// Stand-in for GALREVAN.Framework (the maker's framework, not served by any registry):
// one page of a query's results.
namespace GALREVAN.Framework.Common
{
    public class Pagination<T>
    {
        public Pagination(IEnumerable<T> content, int totalRecords, int currentPage, int pageSize)
        {
            Content = content;
            TotalRecords = totalRecords;
            CurrentPage = currentPage;
            PageSize = pageSize;
        }

        public IEnumerable<T> Content { get; set; }
        public int TotalRecords { get; set; }
        public int CurrentPage { get; set; }
        public int PageSize { get; set; }
    }
}
