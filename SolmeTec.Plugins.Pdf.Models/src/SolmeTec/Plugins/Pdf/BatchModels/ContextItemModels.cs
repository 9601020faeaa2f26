using System.Collections.Generic;

namespace SolmeTec.Plugins.Pdf.BatchModels
{
    /// <summary>
    /// Base of every value a ContextModel holds under a "#Key#".
    /// </summary>
    public abstract class ContextItemModel
    {
    }

    /// <summary>
    /// Text put in place of its "#Key#" token.
    /// </summary>
    public class StringModel : ContextItemModel
    {
        public string Value { get; set; }

        public StringModel(string value)
        {
            Value = value;
        }
    }

    /// <summary>
    /// Shows (true) or hides (false) the elements whose ShowKey names it.
    /// </summary>
    public class BoolModel : ContextItemModel
    {
        public bool Value { get; set; }

        public BoolModel(bool value)
        {
            Value = value;
        }
    }

    /// <summary>
    /// Bytes of an image or a PDF; null when there is nothing to draw.
    /// </summary>
    public class ByteContentModel : ContextItemModel
    {
        public byte[] Content { get; set; }

        public ByteContentModel(byte[] content)
        {
            Content = content;
        }
    }

    /// <summary>
    /// Path of an image or a PDF file on disk.
    /// </summary>
    public class FileLinkModel : ContextItemModel
    {
        public string Path { get; set; }

        public FileLinkModel(string path)
        {
            Path = path;
        }
    }

    /// <summary>
    /// The item contexts of a table or a loop, one per row or pass.
    /// </summary>
    public class DataSourceModel : ContextItemModel
    {
        public IList<ContextModel> Items { get; set; } = new List<ContextModel>();
    }
}
