using SolmeTec.Plugins.Pdf.BatchModels;
using SolmeTec.Plugins.Pdf.Models.Attributes;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SolmeTec.Plugins.Pdf.Models.Elements
{
    /// <summary>
    /// Base of every element. The font values sit in private fields so that HeriteFromParent can
    /// tell unset values (null, or zero for size) from set ones.
    /// </summary>
    [DataContract]
    public class EOElement
    {
        private string fontName;
        private string fontEncoding;
        private float fontSize;
        private PdfColor fontColor;
        private FontStyle? fontStyle;
        private UnderlineModel fontUnderline;

        #region Spacing

        /// <summary>
        /// Element Spacing after
        /// </summary>
        [DataMember(Name = "SpAf")]
        public float SpacingAfter { get; set; }  = 0;

        /// <summary>
        /// Element Spacing before
        /// </summary>
        [DataMember(Name = "SpBf")]
        public float SpacingBefore { get; set; } = 0;

        #endregion Spacing

        /// <summary>
        /// Display or not the element
        /// </summary>
        [DataMember(Name = "Sh")]
        public bool Show { get; set; } = true;


        /// <summary>
        /// This is the key of the property of the datacontext object
        /// The one you want to render
        /// </summary>
        [DataMember(Name = "Shk")]
        public string ShowKey { get; set; }

        /// <summary>
        /// The Position X of this element
        /// </summary>
        [DataMember(Name = "PosX")]
        public float? PositionX { get; set; }

        /// <summary>
        /// The Position Y of this element
        /// </summary>
        [DataMember(Name = "PosY")]
        public float? PositionY { get; set; }

        /// <summary>
        /// THe width of the element
        /// </summary>
        [DataMember(Name = "W")]
        public float Width { get; set; } = 0;

        /// <summary>
        /// The height of the element
        /// </summary>
        [DataMember(Name = "H")]
        public float Height { get; set; } = 0;

        /// <summary>
        /// The background color
        /// </summary>
        [DataMember(Name = "BgCo")]
        public PdfColor BackgroundColor { get; set; }

        /// <summary>
        /// Child Rectangle element
        /// </summary>
        [DataMember(Name = "ChRct")]
        public EORectangle ChildRectangle { get; set; }

        /// <summary>
        /// Cercle element
        /// </summary>
        [DataMember(Name = "ChCrl")]
        public EOCercle ChildCercle { get; set; }

        /// <summary>
        /// The child Table in to this element
        /// </summary>
        [DataMember(Name = "ChTab")]
        public EOTable ChildTable { get; set; }

        /// <summary>
        /// The text bloc
        /// </summary>
        [DataMember(Name = "ChTB")]
        public EOTextBloc ChildTextBloc { get; set; }

        /// <summary>
        /// This is a column structured text bloc.
        /// Each Element is a column
        /// </summary>
        [DataMember(Name = "ChCTB")]
        public EOColumnTextBloc ChildColumnTextBloc { get; set; }

        /// <summary>
        /// This is a simple label (containing no block. a one line text)
        /// </summary>
        [DataMember(Name = "ChLb")]
        public EOLabel ChildLabel { get; set; }

        /// <summary>
        /// A for element
        /// </summary>
        [DataMember(Name = "ChFE")]
        public EOForElement ChildForElement { get; set; }

        /// <summary>
        /// An image
        /// </summary>
        [DataMember(Name = "ChIm")]
        public EOImage ChildImage { get; set; }

        /// <summary>
        /// An Imported Pdf
        /// </summary>
        [DataMember(Name = "ChImPdf")]
        public EOImportedPdf ChildImportedPDF { get; set; }

        /// <summary>
        /// A child element list
        /// </summary>
        [DataMember(Name = "ChEls")]
        public IList<EOElement> ChildElements { get; set; } = new List<EOElement>();

        #region Text fields

        /// <summary>
        /// The text content. For text Label and Footer label only
        /// this is an html text
        /// </summary>
        [DataMember(Name = "Tx")]
        public string Text { get; set; }

        /// <summary>
        /// Is the Text property contains and html text content?
        /// </summary>
        [DataMember(Name = "TxHtml")]
        public bool IsHtmlTextContent { get; set; }

        #endregion Text fields

        #region Font

        /// <summary>
        /// The Font Name to use
        /// </summary>
        [DataMember(Name = "FtNa")]
        public string FontName
        {
            // The getter returns the raw field with no fallback; a missing value is only filled
            // through HeriteFromParent.
            get => fontName;
            set => fontName = value;
        }

        /// <summary>
        /// Font Encoding a pdf font whose encoding can be the string "WinAnsiEncoding",
        /// the string "MacRomanEncoding", or null for the font's default encoding.
        /// </summary>
        [DataMember(Name = "FtEn")]
        public string FontEncoding
        {
            get => fontEncoding;
            set => fontEncoding = value;
        }

        /// <summary>
        /// Font size to use
        /// </summary>
        [DataMember(Name = "FtSi")]
        public float FontSize
        {
            get => fontSize;
            set => fontSize = value;
        }

        /// <summary>
        /// Font color
        /// </summary>
        [DataMember(Name = "FtCo")]
        public PdfColor FontColor
        {
            get => fontColor;
            set => fontColor = value;
        }

        /// <summary>
        /// Font Style
        /// </summary>
        [DataMember(Name = "FtSt")]
        public FontStyle FontStyle
        {
            // An unset style reads as NORMAL, but the field stays null, so it can still be
            // inherited.
            get
            {
                if (!fontStyle.HasValue)
                    return FontStyle.NORMAL;
                return fontStyle.Value;
            }
            set
            {
                fontStyle = value;
            }
        }

        /// <summary>
        /// Set this property if you want an underlined font
        /// </summary>
        [DataMember(Name = "FtUn")]
        public UnderlineModel FontUnderline
        {
            get => fontUnderline;
            set => fontUnderline = value;
        }

        #endregion Font

        /// <summary>
        /// Helper to set Font Color uing R G B components values (|0,255|)
        /// </summary>
        /// <param name="red">Red value (|0, 255|)</param>
        /// <param name="green">Green value (|0, 255|)</param>
        /// <param name="blue">Blue value (|0, 255|)</param>
        public void SetFontColor(int red, int green, int blue, int? alpha = null)
        {
            FontColor = new PdfColor { Red = red, Green = green, Blue = blue, Alpha = alpha };
        }

        /// <summary>
        /// Herite fields from upper element
        /// </summary>
        /// <param name="parent">parent field</param>
        public void HeriteFromParent(EOElement parent)
        {
            // Copies only values that are unset; values already set on this element always win. A
            // null parent is ignored. Copying is one level deep, so parents must inherit before
            // children.
            if (parent != null)
            {
                if (fontColor == null) fontColor = parent.FontColor;
                if(fontEncoding == null) fontEncoding = parent.FontEncoding;
                if(fontName == null) fontName = parent.FontName;
                // Zero means unset, so an explicit size of 0 is replaced by the parent's size.
                if (fontSize == 0) fontSize = parent.FontSize;
                // The property setter is used here, which gives the field a value, so a later call
                // will not overwrite it.
                if (!fontStyle.HasValue) FontStyle = parent.FontStyle;
            }
        }

        /// <summary>
        /// Left empty on purpose: the font fields must stay unset so they can be inherited.
        /// </summary>
        public EOElement()
        {
        }

        /// <summary>
        /// Fills only this element's own text and its image or imported-PDF child; other children
        /// are not visited. Blank text is skipped, so ctx is not used for it.
        /// </summary>
        public void SetContextData(ContextModel ctx)
        {
            if(!string.IsNullOrWhiteSpace(Text))
                Text = ctx.ReplaceText(Text);

            if (ChildImage != null)
            {
                ctx.ReplaceItem(ChildImage);
            }

            if (ChildImportedPDF != null)
            {
                ctx.ReplaceItem(ChildImportedPDF);
            }
        }
    }
}
