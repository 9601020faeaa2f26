namespace dorvefen.crossplatform.core.Catalog
{
    /// <summary>
    /// One property value of a catalogue reference: a row of a device type's catalogue database.
    /// </summary>
    public class CatalogueItem
    {
        public string Reference { get; set; }
        public string PropertyDefcode { get; set; }
        public string Value { get; set; }
        public string Translation { get; set; }
    }

    /// <summary>
    /// A catalogue value with its translation (query row). Two with the same value and translation are equal.
    /// </summary>
    public class CatalogProperty
    {
        public string Value { get; set; }
        public string Translation { get; set; }

        public override bool Equals(object obj) => obj is CatalogProperty other && Value == other.Value && Translation == other.Translation;

        public override int GetHashCode() => (Value, Translation).GetHashCode();
    }

    /// <summary>
    /// A property code and the value a catalogue search asks for.
    /// </summary>
    public class SearchProperty
    {
        public SearchProperty()
        {
        }

        public SearchProperty(string propertyCode)
        {
            PropertyCode = propertyCode;
        }

        public SearchProperty(string propertyCode, string value)
        {
            PropertyCode = propertyCode;
            Value = value;
        }

        public string PropertyCode { get; set; }
        public string Value { get; set; }
    }

    public class StringValue
    {
        public string Value { get; set; }
    }

    public class BooleanValue
    {
        public bool Value { get; set; }
    }
}
