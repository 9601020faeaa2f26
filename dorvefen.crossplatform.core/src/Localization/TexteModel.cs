/*
 * Stored text row holding culture, key and value. In JSON these properties use the short names C,
 * K and V.
 */
using Newtonsoft.Json;
using SQLite;

namespace dorvefen.crossplatform.core.Localization
{
    public class TexteModel : BaseSqlItem
    {
        [JsonProperty(PropertyName = "C")]
        public string Culture { get; set; }

        [JsonProperty(PropertyName = "K")]
        public string Key { get; set; }

        [JsonProperty(PropertyName = "V")]
        public string Value { get; set; }
    }
}
