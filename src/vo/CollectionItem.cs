namespace evranex.com.magic.vo
{
    /// <summary>A user's collection of products (ID -2 is "all books").</summary>
    public class CollectionItem
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public bool IsEditable { get; set; }
        public bool InEditMode { get; set; }
        public bool InNewMode { get; set; }
        public bool Selected { get; set; }
    }
}
