using evranex.com.magic.enums;

namespace evranex.com.magic.vo
{
    /// <summary>An entry of the sort menu.</summary>
    public class SortItemVO
    {
        public string Name { get; set; }
        public bool Selected { get; set; }
        public SortType Type { get; set; }
    }
}
