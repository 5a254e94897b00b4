using evranex.com.magic.enums;

namespace evranex.com.magic.vo
{
    /// <summary>An entry of the language menu.</summary>
    public class LanguageItemVO
    {
        public string Name { get; set; }
        public bool Selected { get; set; }
        public Languages Language { get; set; }
    }
}
