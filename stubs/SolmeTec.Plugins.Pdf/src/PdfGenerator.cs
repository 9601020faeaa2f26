// Stand-in for the SolmeTec PDF plugin's generator (not served by any registry): draws the element tree with PdfSharpCore.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using SolmeTec.Plugins.Pdf.BatchModels;
using SolmeTec.Plugins.Pdf.Models;
using SolmeTec.Plugins.Pdf.Models.Attributes;
using SolmeTec.Plugins.Pdf.Models.Elements;

namespace SolmeTec.Plugins.Pdf
{
    /// <summary>
    /// Lays the elements out top to bottom inside the margins and starts a new page when one is full.
    /// An element with PosX/PosY is drawn there (origin at the bottom left) and leaves the flow as it
    /// was. Text is written in WinAnsi (the documents' Cp1252); imported PDF pages count from 0.
    /// </summary>
    public partial class PdfGenerator : IPdf
    {
        private PdfDocument pdf;
        private EODoc doc;
        private ContextModel root;
        private XGraphics gfx;
        private XGraphics measure;
        private double x, y, width, pageTop, bottom, pageHeight;
        private bool noBreak;
        private int[] chapters = new int[5];
        private readonly object sync = new object();

        public void GeneratePDFReport(string outFilePath, EODoc template, ContextModel context, bool flag)
        {
            lock (sync)
            {
                Generate(outFilePath, template, context);
            }
        }

        private void Generate(string outFilePath, EODoc template, ContextModel context)
        {
            doc = template;
            root = context ?? new ContextModel();
            pdf = new PdfDocument();
            pdf.Info.Title = root.ReplaceText(template.Title) ?? string.Empty;
            measure = XGraphics.FromPdfPage(new PdfDocument().AddPage());
            chapters = new int[5];
            foreach (var page in template.Pages ?? new List<EOPage>())
            {
                NewPage();
                Draw(page, template, root);
            }
            if (pdf.PageCount == 0)
                NewPage();
            gfx.Dispose();
            DrawFooters();
            pdf.Save(outFilePath);
        }

        private void NewPage()
        {
            gfx?.Dispose();
            var size = doc.PageSize != null && doc.PageSize.Width > 0 ? doc.PageSize : PageSizeModel.A4;
            var margin = doc.Margin ?? new SpacingModel();
            var page = pdf.AddPage();
            page.Width = size.Width;
            page.Height = size.Height;
            gfx = XGraphics.FromPdfPage(page);
            pageHeight = size.Height;
            x = margin.Left;
            width = size.Width - margin.Left - margin.Right;
            y = margin.Top;
            bottom = size.Height - margin.Bottom;
            if (doc.Header != null)
            {
                noBreak = true;
                Draw(doc.Header, doc, root);
                noBreak = false;
            }
            pageTop = y;
        }

        private void EnsureSpace(double height)
        {
            if (!noBreak && y + height > bottom && y > pageTop)
                NewPage();
        }

        private void Draw(EOElement el, EOElement parent, ContextModel ctx)
        {
            if (el == null)
                return;
            el.HeriteFromParent(parent);
            if (!el.Show || !ctx.IsShown(el.ShowKey))
                return;
            double oldX = x, oldY = y, oldWidth = width;
            bool placed = el.PositionX.HasValue || el.PositionY.HasValue;
            if (placed)
            {
                x = el.PositionX ?? x;
                y = el.PositionY.HasValue ? pageHeight - el.PositionY.Value - el.Height : y;
            }
            if (el.Width > 0 && !(el is EOImage))
                width = placed ? el.Width : Math.Min(el.Width, width);
            y += el.SpacingBefore;
            if (!placed && el.Height > 0)
                EnsureSpace(el.Height);
            double boxTop = y, contentX = x, contentWidth = width;
            var boxPage = gfx;
            if (el is EORectangle rect)
                gfx.DrawRectangle(new XPen(Color(rect.BorderColor), rect.BorderWidth), Brush(rect.BackgroundColor), x, y, width, el.Height);
            else if (el.BackgroundColor != null && el.Height > 0 && !(el is EOCercle))
                gfx.DrawRectangle(Brush(el.BackgroundColor), x, y, width, el.Height);

            switch (el)
            {
                case EOTable table:
                    DrawTable(table, ctx);
                    break;
                case EOForElement loop:
                    DrawLoop(loop, ctx);
                    break;
                case EOImage image:
                    DrawImage(image, ctx);
                    break;
                case EOImportedPdf imported:
                    DrawImportedPdf(imported, ctx);
                    break;
                case EOCercle circle:
                    double r = circle.Radius;
                    gfx.DrawEllipse(XPens.Black, Brush(circle.BackgroundColor), placed ? x - r : x, placed ? y - r : y, 2 * r, 2 * r);
                    y += placed ? 0 : 2 * r;
                    break;
                case EOTextBloc bloc:
                    foreach (var p in bloc.Paragraphes)
                        Draw(p, bloc, ctx);
                    break;
                case EOCell cell:
                    foreach (var p in cell.Paragraphes)
                        Draw(p, cell, ctx);
                    break;
                case EOParagraph paragraph:
                    var pad = paragraph.Padding ?? new SpacingModel();
                    var runs = new List<(string, EOElement)>();
                    if (!string.IsNullOrEmpty(paragraph.Text))
                        runs.Add((TextOf(paragraph, ctx), paragraph));
                    foreach (var label in paragraph.Labels)
                    {
                        label.HeriteFromParent(paragraph);
                        if (label.Show && ctx.IsShown(label.ShowKey))
                            runs.Add((TextOf(label, ctx), label));
                    }
                    x += pad.Left;
                    width -= pad.Left + pad.Right;
                    y += pad.Top;
                    WriteLines(runs, paragraph.HorizontAlignement, paragraph.Leading);
                    y += pad.Bottom;
                    break;
                case EOLabel label:
                    WriteLines(new List<(string, EOElement)> { (TextOf(label, ctx), label) }, TextAlignement.ALIGN_LEFT, 0);
                    break;
            }

            x = contentX;
            width = contentWidth;
            var children = new EOElement[] { el.ChildRectangle, el.ChildCercle, el.ChildLabel, el.ChildTextBloc, el.ChildColumnTextBloc,
                el.ChildTable, el.ChildImage, el.ChildImportedPDF, el.ChildForElement };
            foreach (var child in children.Concat(el.ChildElements ?? new List<EOElement>()))
                Draw(child, el, ctx);
            if (gfx == boxPage)
                y = Math.Max(y, boxTop + el.Height);
            y += el.SpacingAfter;
            x = oldX;
            width = oldWidth;
            if (placed)
                y = oldY;
        }

        /// <summary>
        /// The label's text with its #Key# tokens filled, its HTML tags dropped and its chapter number in front.
        /// </summary>
        private string TextOf(EOLabel label, ContextModel ctx)
        {
            string text = ctx.ReplaceText(label.Text) ?? string.Empty;
            if (label.IsHtmlTextContent)
                text = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(text, "<br\\s*/?>", "\n", RegexOptions.IgnoreCase), "<[^>]+>", string.Empty));
            int level = label.ChapterLevel;
            if (level < 1 || level > chapters.Length)
                return text;
            chapters[level - 1]++;
            for (int i = level; i < chapters.Length; i++)
                chapters[i] = 0;
            string separator = label.ChapterLevelSeparator ?? ".";
            return string.Join(separator, chapters.Take(level)) + separator + " " + text;
        }

        /// <summary>
        /// Writes the runs word by word at y, wrapping at the width and breaking the page between lines.
        /// </summary>
        private void WriteLines(List<(string Text, EOElement Style)> runs, TextAlignement align, double leading)
        {
            var line = new List<(string Text, XFont Font, EOElement Style)>();
            double lineWidth = 0;
            void Flush(XFont emptyFont)
            {
                double height = Math.Max(leading, line.Count == 0 ? emptyFont.GetHeight() : line.Max(s => s.Font.GetHeight()));
                EnsureSpace(height);
                double left = align == TextAlignement.ALIGN_CENTER ? x + (width - lineWidth) / 2
                    : align == TextAlignement.ALIGN_RIGHT ? x + width - lineWidth : x;
                foreach (var segment in line)
                {
                    gfx.DrawString(segment.Text, segment.Font, new XSolidBrush(Color(segment.Style.FontColor)), left, y, XStringFormats.TopLeft);
                    left += gfx.MeasureString(segment.Text, segment.Font).Width;
                }
                y += height;
                line.Clear();
                lineWidth = 0;
            }
            XFont font = null;
            foreach (var run in runs)
            {
                font = Font(run.Style);
                string[] pieces = run.Text.Split('\n');
                for (int i = 0; i < pieces.Length; i++)
                {
                    if (i > 0)
                        Flush(font);
                    foreach (Match word in Regex.Matches(pieces[i], "\\s*\\S+\\s*"))
                    {
                        string text = lineWidth == 0 ? word.Value.TrimStart() : word.Value;
                        if (lineWidth > 0 && lineWidth + gfx.MeasureString(text.TrimEnd(), font).Width > width)
                        {
                            Flush(font);
                            text = text.TrimStart();
                        }
                        if (line.Count > 0 && line[line.Count - 1].Style == run.Style)
                            line[line.Count - 1] = (line[line.Count - 1].Text + text, font, run.Style);
                        else
                            line.Add((text, font, run.Style));
                        lineWidth += gfx.MeasureString(text, font).Width;
                    }
                }
            }
            if (font != null)
                Flush(font);
        }

        private void DrawTable(EOTable table, ContextModel ctx)
        {
            var first = table.RowModel ?? table.HeaderRow ?? table.Rows.FirstOrDefault();
            int count = table.NumberOfColumns > 0 ? table.NumberOfColumns : Math.Max(1, first?.Cells.Sum(c => Math.Max(1, c.ColSpan)) ?? 1);
            float[] relative = table.ColsWidth?.Length == count ? table.ColsWidth : Enumerable.Repeat(1f, count).ToArray();
            double total = width * (table.WidthPercentage ?? 100) / 100;
            double[] cols = relative.Select(r => total * r / relative.Sum()).ToArray();
            double left = x + (width - total) / 2;
            var rows = (table.Rows ?? new List<EORow>()).Select(r => (Row: r, Ctx: ctx)).ToList();
            if (table.RowModel != null)
                rows.AddRange(ctx.GetDataSourceItems(table.DataSourceKey).Select(item => (table.RowModel, item)));
            DrawRow(table.HeaderRow, table, ctx, ctx, left, cols, true);
            foreach (var row in rows)
                DrawRow(row.Row, table, row.Ctx, ctx, left, cols, false);
            DrawRow(table.FooterRow, table, ctx, ctx, left, cols, false);
        }

        private void DrawRow(EORow row, EOTable table, ContextModel ctx, ContextModel tableCtx, double left, double[] cols, bool isHeader)
        {
            if (row == null)
                return;
            row.HeriteFromParent(table);
            if (!row.Show || !ctx.IsShown(row.ShowKey))
                return;
            var page = gfx;
            var savedChapters = (int[])chapters.Clone();
            gfx = measure;
            double height = RowCells(row, ctx, left, cols, -1);
            gfx = page;
            chapters = savedChapters;
            if (!noBreak && y + height > bottom && y > pageTop)
            {
                NewPage();
                if (!isHeader)
                    DrawRow(table.HeaderRow, table, tableCtx, tableCtx, left, cols, true);
            }
            RowCells(row, ctx, left, cols, height);
            y += height;
        }

        /// <summary>
        /// Draws the cells of the row at y (height given) or only measures them (height &lt; 0); returns the row height.
        /// </summary>
        private double RowCells(EORow row, ContextModel ctx, double left, double[] cols, double height)
        {
            double rowTop = y, oldX = x, oldWidth = width, max = 0;
            bool oldNoBreak = noBreak;
            noBreak = true;
            int col = 0;
            foreach (var cell in row.Cells)
            {
                int span = Math.Max(1, cell.ColSpan);
                double cellLeft = left + cols.Take(col).Sum(), cellWidth = cols.Skip(col).Take(span).Sum();
                col += span;
                if (height >= 0)
                    DrawCellBox(cell, cellLeft, rowTop, cellWidth, height);
                var pad = cell.Padding ?? new SpacingModel { Left = 2, Top = 2, Right = 2, Bottom = 2 };
                x = cellLeft + pad.Left;
                width = cellWidth - pad.Left - pad.Right;
                y = rowTop + pad.Top;
                Draw(cell, row, ctx);
                max = Math.Max(max, y + pad.Bottom - rowTop);
            }
            x = oldX;
            width = oldWidth;
            y = rowTop;
            noBreak = oldNoBreak;
            return max;
        }

        private void DrawCellBox(EOCell cell, double left, double top, double w, double h)
        {
            if (cell.BackgroundColor != null)
                gfx.DrawRectangle(Brush(cell.BackgroundColor), left, top, w, h);
            var border = cell.BorderModel;
            if (border == null)
                return;
            XPen Pen(float sideWidth) => new XPen(Color(border.BorderColor), border.UseVariableBorders ? sideWidth : border.BorderWidth);
            if (border.BorderPositions.HasFlag(BorderPositions.TOP))
                gfx.DrawLine(Pen(border.BorderWidthTop), left, top, left + w, top);
            if (border.BorderPositions.HasFlag(BorderPositions.BOTTOM))
                gfx.DrawLine(Pen(border.BorderWidthBottom), left, top + h, left + w, top + h);
            if (border.BorderPositions.HasFlag(BorderPositions.LEFT))
                gfx.DrawLine(Pen(border.BorderWidthLeft), left, top, left, top + h);
            if (border.BorderPositions.HasFlag(BorderPositions.RIGHT))
                gfx.DrawLine(Pen(border.BorderWidthRight), left + w, top, left + w, top + h);
        }

        private void DrawLoop(EOForElement loop, ContextModel ctx)
        {
            // EnsureSpace(bottom) starts a new page unless the current one is still empty.
            var items = ctx.GetDataSourceItems(loop.DataSourceKey);
            for (int i = 0; i < items.Count; i++)
            {
                if (loop.PageBreaks == IncludePageBreakType.Before || (loop.PageBreaks == IncludePageBreakType.Between && i > 0))
                    EnsureSpace(bottom);
                Draw(loop.TextBlocModel, loop, items[i]);
                if (loop.PageBreaks == IncludePageBreakType.After)
                    EnsureSpace(bottom);
            }
        }

        private void DrawImage(EOImage image, ContextModel ctx)
        {
            ctx.ReplaceItem(image);
            byte[] content = image.Content;
            XImage img = content != null ? XImage.FromStream(() => new MemoryStream(content))
                : File.Exists(image.Path) ? XImage.FromFile(image.Path) : null;
            if (img == null)
                return;
            double scale = image.Percent > 0 ? image.Percent / 100 : 1;
            if (image.Width > 0 && image.Height > 0)
                Place(img, image.Width, image.Height);
            else
                Place(img, img.PointWidth * scale, img.PointHeight * scale);
        }

        private void DrawImportedPdf(EOImportedPdf imported, ContextModel ctx)
        {
            ctx.ReplaceItem(imported);
            XPdfForm form = imported.Content != null ? XPdfForm.FromStream(new MemoryStream(imported.Content))
                : File.Exists(imported.Path) ? XPdfForm.FromFile(imported.Path) : null;
            if (form == null)
                return;
            form.PageIndex = Math.Min(Math.Max(imported.PageIndex, 0), form.PageCount - 1);
            Place(form, form.PointWidth * imported.ScaleX, form.PointHeight * imported.ScaleY);
        }

        /// <summary>
        /// Draws the image at x, y, shrunk to the available width, and moves y below it.
        /// </summary>
        private void Place(XImage img, double w, double h)
        {
            if (w > width)
            {
                h = h * width / w;
                w = width;
            }
            EnsureSpace(h);
            gfx.DrawImage(img, x, y, w, h);
            y += h;
        }

        private void DrawFooters()
        {
            var footer = doc.Footer;
            if (footer == null || !footer.Show)
                return;
            footer.HeriteFromParent(doc);
            for (int i = 0; i < pdf.PageCount; i++)
            {
                if (i == 0 && !footer.ShowOnFirstPage)
                    continue;
                var page = pdf.Pages[i];
                using (var g = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append))
                {
                    string text = string.Format(root.ReplaceText(footer.Label) ?? string.Empty, i + 1)
                        + (footer.ShowTotalPageNumer ? pdf.PageCount.ToString() : string.Empty);
                    var rect = new XRect(footer.TextPositionX, page.Height.Point - footer.TextPositionY - footer.TextHeight, footer.TextWidth, footer.TextHeight);
                    g.DrawString(text, Font(footer), new XSolidBrush(Color(footer.TextFontColor)), rect, XStringFormats.Center);
                }
            }
        }

        private static XFont Font(EOElement el)
        {
            var style = (XFontStyle)(int)el.FontStyle | (el.FontUnderline != null ? XFontStyle.Underline : XFontStyle.Regular);
            return new XFont(Family(el.FontName), el.FontSize > 0 ? el.FontSize : 12, style, new XPdfFontOptions(PdfFontEncoding.WinAnsi));
        }

        /// <summary>
        /// The PDF base font names are drawn with the DejaVu families installed on the system.
        /// </summary>
        private static string Family(string name)
        {
            name = name ?? "Helvetica";
            if (name.StartsWith("Times"))
                return "DejaVu Serif";
            if (name.StartsWith("Courier"))
                return "DejaVu Sans Mono";
            if (name.StartsWith("Helvetica") || name.StartsWith("Arial"))
                return "DejaVu Sans";
            return name;
        }

        private static XColor Color(PdfColor color)
        {
            return color == null ? XColors.Black : XColor.FromArgb(color.Alpha ?? 255, color.Red, color.Green, color.Blue);
        }

        private static XBrush Brush(PdfColor color)
        {
            return color == null ? null : new XSolidBrush(Color(color));
        }
    }
}
