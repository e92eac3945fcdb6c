namespace PELBEZA.Models
{
    /// <summary>
    /// A category (or a filter's category list) inside the category picker.
    /// </summary>
    public class CategoryFilterItem : CheckFilterItem
    {
        /// <summary>
        /// Name, Count and IsSelected, which starts true, come from CheckFilterItem.
        /// </summary>
        public bool IsAnnotation { get; set; }
        public bool IsPattern { get; set; }
    }
}
