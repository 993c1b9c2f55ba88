/*
 * Converts one image file into a single-page Letter PDF. Render loads the image and lets
 * ResizeOrRotateImageToFit turn it in place and shrink it to an 8 by 10.5 inch area. The result is
 * re-encoded as PNG in memory and drawn near the page's top-left corner before the document is
 * saved to the output path.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System.Drawing.Printing;

namespace NormeVio.WebPrint.Handler.Image
{
    internal class ImageToPdf : IDocumentProcessor
    {
        private string _imageFile;
        private string _outFile;
        private WebPrintJobMetadata _metaData;
        private Logger _logger;

        public ImageToPdf(string imageFile, string convertedDataFile, WebPrintJobMetadata metaData, Logger logger)
        {
            _imageFile = imageFile;
            _outFile = convertedDataFile;
            _metaData = metaData;
            _logger = logger;
        }
        
        public void Render()
        {
            using (PdfDocument pdfDoc = new PdfDocument())
            {
                PdfPage pdfPage = pdfDoc.AddPage();
                pdfPage.Size = PageSize.Letter;
                XGraphics xGraphics = XGraphics.FromPdfPage(pdfPage);
                using (var sourceImage = System.Drawing.Image.FromFile(_imageFile))
                {
                    var img = sourceImage;
                    var imageToPrint = ResizeOrRotateImageToFit(img);
                    if (imageToPrint != img)
                    {
                        img.Dispose();
                        img = imageToPrint;
                    }

                    using (var png = new MemoryStream())
                    {
                        img.Save(png, ImageFormat.Png);
                        png.Position = 0;
                        // The PNG carries no resolution, so the size in points comes from the
                        // image's own DPI.
                        using (XImage pdfImg = XImage.FromStream(png))
                        {
                            // Units are points, so 15 is about 0.21 in from each edge; a 1050 px
                            // wide image at 100 DPI is drawn 756 pt, or 10.5 in, wide.
                            xGraphics.DrawImage(pdfImg, 15, 15,
                                img.Width * 72 / img.HorizontalResolution, img.Height * 72 / img.VerticalResolution);
                        }
                    }
                }
                pdfDoc.Save(_outFile);
            }
        }


        private System.Drawing.Image ResizeOrRotateImageToFit(System.Drawing.Image imageIn)
        {
            // The page size is fixed to Letter (11" * 8.5"),
            // leaving a margin around the image.
            var tf = new ImageTransform(imageIn, 10.5f, 8f);
            _logger.Debug("Converting image {0}: {1}h x {2}w constrained to {3}h x {4}w",
                _imageFile, tf.OrigHeight, tf.OrigWidth, 10.5f, 8f);

            System.Drawing.Image outputImage = imageIn;

            if (tf.Rotate)
            {
                _logger.Debug("Rotating image 90 degrees to better fit page");
                // RotateFlip changes imageIn in place and runs before CreateResizedImage, which
                // reads the same object, so the scaled copy is made from the turned pixels;
                // ImageTransform has already swapped its clip sizes to match.
                imageIn.RotateFlip(RotateFlipType.Rotate90FlipNone);
            }

            if (tf.Scale != 1)
            {
                _logger.Debug("Scaling image by {0} to fit page", tf.Scale);
                outputImage = tf.CreateResizedImage();       //create scale image
            }
            // When no scaling was needed, imageIn itself is returned, possibly rotated, so Render
            // can tell by reference whether a new bitmap was made.
            return outputImage;
        }
    }
}
