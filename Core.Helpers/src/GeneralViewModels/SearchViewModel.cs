namespace Core.Helpers.GeneralViewModels
{
    public class SearchViewModel
    {
        public bool UseScroll { get; set; }
        public string ScrollId { get; set; }
        public int PageNumber { get; set; }
        public int PageSize { get; set; }
        public string ScrollTimeOut { get; set; }

        /// <summary>
        /// Field name → value; an item matches when each of these fields holds exactly that value.
        /// </summary>
        public Dictionary<string, object> Filters { get; set; } = new Dictionary<string, object>();
    }
}
