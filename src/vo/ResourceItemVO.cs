using evranex.com.magic.enums;

namespace evranex.com.magic.vo
{
    /// <summary>An entry of the resource-type menu.</summary>
    public class ResourceItemVO
    {
        public string Name { get; set; }
        public bool Selected { get; set; }
        public ResourceType Type { get; set; }
    }
}
