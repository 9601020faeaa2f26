using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SolmeTec.Plugins.Pdf.Models.Elements;

namespace SolmeTec.Plugins.Pdf.BatchModels
{
    /// <summary>
    /// The values of a document or of one data-source item, by "#Key#". A key missing here is
    /// looked up in the parent context, so an item's values shadow the outer ones.
    /// </summary>
    public class ContextModel
    {
        private readonly Dictionary<string, ContextItemModel> items = new Dictionary<string, ContextItemModel>();

        /// <summary>
        /// The enclosing context; set by GetDataSourceItems when the items are rendered.
        /// </summary>
        public ContextModel Parent { get; set; }

        public IEnumerable<string> Keys => items.Keys;

        /// <summary>
        /// Adds the value, or replaces the one already under this key.
        /// </summary>
        public void AddItem(string key, ContextItemModel item)
        {
            items[key] = item;
        }

        /// <summary>
        /// The value of the key in this context, else in the nearest parent holding it; null if none.
        /// </summary>
        public ContextItemModel GetItem(string key)
        {
            if (key == null)
                return null;
            for (ContextModel ctx = this; ctx != null; ctx = ctx.Parent)
            {
                if (ctx.items.TryGetValue(key, out var item))
                    return item;
            }
            return null;
        }

        /// <summary>
        /// Replaces each "#Key#" token that names a StringModel with its value (a null value gives
        /// an empty text); other tokens stay as they are.
        /// </summary>
        public string ReplaceText(string text)
        {
            if (text == null)
                return null;
            return Regex.Replace(text, "#[a-zA-Z0-9\\.]+#", m => GetItem(m.Value) is StringModel s ? s.Value ?? string.Empty : m.Value);
        }

        /// <summary>
        /// False only when the key names a BoolModel whose value is false.
        /// </summary>
        public bool IsShown(string showKey)
        {
            return !(GetItem(showKey) is BoolModel b) || b.Value;
        }

        /// <summary>
        /// The items of the DataSourceModel under the key in this context, each given this context
        /// as parent; empty when this context holds no data source under the key, so an item with
        /// no children of its own loops over none, not over its parent's list that holds it.
        /// </summary>
        public IList<ContextModel> GetDataSourceItems(string key)
        {
            if (key == null || !items.TryGetValue(key, out var found) || !(found is DataSourceModel source))
                return new List<ContextModel>();
            foreach (var item in source.Items)
                item.Parent = this;
            return source.Items.ToList();
        }

        /// <summary>
        /// Fills the image's Content (ByteContentModel) or Path (FileLinkModel) from its ContextKey.
        /// </summary>
        public void ReplaceItem(EOImage image)
        {
            var item = GetItem(image.ContextKey);
            if (item is ByteContentModel bytes)
                image.Content = bytes.Content;
            else if (item is FileLinkModel link)
                image.Path = link.Path;
        }

        /// <summary>
        /// Fills the imported PDF's Content (ByteContentModel) or Path (FileLinkModel) from its ContextKey.
        /// </summary>
        public void ReplaceItem(EOImportedPdf pdf)
        {
            var item = GetItem(pdf.ContextKey);
            if (item is ByteContentModel bytes)
                pdf.Content = bytes.Content;
            else if (item is FileLinkModel link)
                pdf.Path = link.Path;
        }
    }
}
