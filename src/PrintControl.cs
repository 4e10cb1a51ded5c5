/*
 * Reads a JSON object whose "barcodes" array becomes one label per item, and prints those labels
 * on the default printer, one page each. PrintBarCode drives a PrintDocument whose page handler
 * draws the next label on each PrintPage event. PrintLabel stacks a header line, a Code 128 image
 * of Docno, and then the Docno, Useorgnam and Date lines down the page. DrawText returns where the
 * next line starts. AlignLeft picks the left edge from the label's alignment.
 */
namespace TorradorBarCodePrint
{
    using JalvaLin;
    using Newtonsoft.Json;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Printing;
    using ZXing;
    using ZXing.Common;

    public class PrintControl
    {
        [JsonProperty("barcodes")]
        public List<BarCodeDto> BarCodes { get; set; }

        /// <summary>
        /// 列印條碼：每張標籤一頁，送往預設印表機
        /// </summary>
        /// <returns>已列印為 true；沒有標籤或預設印表機無效為 false</returns>
        public bool PrintBarCode()
        {
            if (BarCodes == null || BarCodes.Count == 0) return false;
            using (PrintDocument document = new PrintDocument())
            {
                // The printer check happens before the handler is attached, so an invalid default
                // printer prints nothing and returns false.
                if (!document.PrinterSettings.IsValid) return false;
                // The closure captures this counter and advances it once per PrintPage event. With
                // two labels, the first event draws index 0 and sets page to 1, so more pages
                // follow; the second draws index 1 and sets page to 2, which ends the job.
                int page = 0;
                document.PrintPage += (sender, e) =>
                {
                    PrintLabel(e.Graphics, e.MarginBounds, BarCodes[page++]);
                    e.HasMorePages = page < BarCodes.Count;
                };
                document.Print();
            }
            // True means only that Print returned; an exception from printing escapes this method
            // instead.
            return true;
        }

        /// <summary>
        /// 畫一張標籤：標頭、docno 的 Code 128 條碼，再來是 docno、useorgnam、date
        /// </summary>
        private static void PrintLabel(Graphics graphics, Rectangle bounds, BarCodeDto barCode)
        {
            // The image is drawn at its pixel size taken as points, so this writer's output sets
            // the barcode's width and height on the label.
            BarcodeWriter writer = new BarcodeWriter
            {
                Format = BarcodeFormat.CODE_128,
                Options = new EncodingOptions { Width = 300, Height = 80, PureBarcode = true },
            };
            using (Font font = new Font(FontFamily.GenericSansSerif, 12))
            using (Bitmap image = writer.Write(barCode.Docno))
            {
                // Mono's printing places text where drawings go only when the page unit is points,
                // so the label is laid out in points; the margin bounds come in 1/100 inch.
                graphics.PageUnit = GraphicsUnit.Point;
                // Multiplying by 0.72 turns hundredths of an inch into points (72 per inch): a
                // margin of 100 becomes 72.
                RectangleF area = new RectangleF(bounds.X * 0.72f, bounds.Y * 0.72f, bounds.Width * 0.72f, bounds.Height * 0.72f);
                float top = DrawText(graphics, area, area.Top, font, barCode.Customformatheadertext, barCode.TextAlign);
                graphics.DrawImage(image, AlignLeft(area, image.Width, barCode.TextAlign), top, image.Width, image.Height);
                // The Docno text line starts directly under the barcode, with no gap.
                top += image.Height;
                foreach (string text in new[] { barCode.Docno, barCode.Useorgnam, barCode.Date })
                {
                    top = DrawText(graphics, area, top, font, text, barCode.TextAlign);
                }
            }
        }

        /// <summary>
        /// 畫一行字，回傳下一行的位置
        /// </summary>
        private static float DrawText(Graphics graphics, RectangleF area, float top, Font font, string text, string textAlign)
        {
            // The text is measured first, so both its alignment and the returned next top use its
            // real size in points.
            SizeF size = graphics.MeasureString(text, font);
            graphics.DrawString(text, font, Brushes.Black, AlignLeft(area, size.Width, textAlign), top);
            return top + size.Height;
        }

        /// <summary>
        /// 依 textAlign（left、center、right，其他視為 left）算出左緣
        /// </summary>
        private static float AlignLeft(RectangleF area, float width, string textAlign)
        {
            // Matching is exact and case-sensitive, so "Center" or null falls to the left edge.
            // For center with a left edge of 72, an area width of 400 and a width of 300: 72 +
            // (400 - 300) / 2 = 122. Anything wider than the area starts left of it when centered
            // or right-aligned.
            switch (textAlign)
            {
                case "center":
                    return area.Left + (area.Width - width) / 2;
                case "right":
                    return area.Right - width;
                default:
                    return area.Left;
            }
        }
    }
}
