using System;
using System.Drawing.Printing;

namespace NormeVio.WebPrint.Handler.Image
{
    /// <summary>
    /// Sends one image file to a printer, turned and shrunk to the printable area when needed.
    /// </summary>
    internal class ImagePrinter : IDocumentProcessor
    {
        private readonly string _printFile;
        private readonly WebPrintJobMetadata _metaData;
        private readonly Logger _logger;
        private System.Drawing.Image _image;

        public ImagePrinter(string printFile, WebPrintJobMetadata metaData, Logger logger)
        {
            _printFile = printFile;
            _metaData = metaData;
            _logger = logger;
        }

        public void Render()
        {
            PrintDocument pd = new PrintDocument();
            var printerSettings = new PrinterSettings();
            printerSettings.PrintFileName = _printFile;
            // The printer name must be resolved before the page area can be measured in
            // ResizeOrRotateImageToFit.
            if (!FindPrinter(printerSettings))
            {
                throw new InvalidOperationException(string.Format("Printer {0} not found", _metaData.Printer));
            }
            
            //Set the number of copies on the printer settings
            printerSettings.Copies = (short)_metaData.Copies;

            //Default to landscape - it is flipped later if the image fits better the other way
            pd.DefaultPageSettings.Landscape = true;
            pd.PrinterSettings = printerSettings;
            pd.DocumentName = _metaData.PrintAsName;
            pd.PrintPage += PrintPageEvent;
            
            _logger.Debug("ImagePrinter printing document {0} to printer {1}, copies {2}",
                _printFile, printerSettings.PrinterName, printerSettings.Copies);
            // The image is loaded after the page settings are fixed, because the fit is measured
            // on those settings.
            _image = System.Drawing.Image.FromFile(_printFile);
            System.Drawing.Image loadedImage = _image;
                        
            try
            {
                var imageToPrint = ResizeOrRotateImageToFit(pd, _image);
                // When a resized copy is made the loaded image is disposed here and again in
                // finally, where the copy is disposed too.
                if (imageToPrint != _image)
                {
                    _image.Dispose();
                    _image = imageToPrint;
                }
                pd.Print();
            }
            finally
            {
                _image.Dispose();
                loadedImage.Dispose();
            }
        }

        /// <summary>
        /// Draws at the page origin at the image's own DPI (the page unit is hundredths of an
        /// inch), so the scaled copy lands at its fitted size.
        /// </summary>
        private void PrintPageEvent(object o, PrintPageEventArgs e)
        {
            _logger.Debug("PrintPageEvent drawing image for: {0}", _printFile);
            e.Graphics.DrawImage(_image, 0, 0,
                _image.Width * 100f / _image.HorizontalResolution, _image.Height * 100f / _image.VerticalResolution);
        }

        private System.Drawing.Image ResizeOrRotateImageToFit(PrintDocument pd, System.Drawing.Image imageIn)
        {

            // Measured in inches so the values match ImageTransform's pixel/DPI sizes: the paper
            // size is in hundredths of an inch, taken in the page's current orientation.
            var paperSize = pd.DefaultPageSettings.PaperSize;
            bool isLandscape = pd.DefaultPageSettings.Landscape;
            float height = (isLandscape ? paperSize.Width : paperSize.Height) / 100f;
            float width = (isLandscape ? paperSize.Height : paperSize.Width) / 100f;

            var tf = new ImageTransform(imageIn, height, width);
            
            _logger.Debug("Printing image {0}: {1}h x {2}w on document {3}h x {4}w",
                _printFile, tf.OrigHeight, tf.OrigWidth, height, width);

            System.Drawing.Image outputImage = imageIn;

            // Rotation here only flips page orientation; the image pixels are left unturned.
            if (tf.Rotate)
            {
                _logger.Debug("Setting landscape={0} to better fit image", !isLandscape);
                pd.DefaultPageSettings.Landscape = !isLandscape;
            }

            if (tf.Scale != 1)
            {
                _logger.Debug("Scaling image by {0} to fit page", tf.Scale);
                outputImage = tf.CreateResizedImage();       //create scale image
            }
            return outputImage;
        }



        /// <summary>
        /// Tries \\server\printer first, then the bare name, then the first installed printer
        /// ending in \printer, with spaces also tried as underscores.
        /// </summary>
        private bool FindPrinter(PrinterSettings settings)
        {
            // if server name is not NULL then try \\server\printer
            if (!string.IsNullOrEmpty(_metaData.Server))
            {
                settings.PrinterName = "\\\\" + _metaData.Server + "\\" + _metaData.Printer;
                if (settings.IsValid)
                    return true;
            }

            // unable to navigate to \\server\printer
            // or server was NULL, so try \\printer
            settings.PrinterName = _metaData.Printer;
            if (settings.IsValid) return true;

            // \\printer didn't work, either, so search all printers
            // for a "\\*\printer" match 
            // OR 
            // a "\\*\printer" match with spaces converted to underscores
            _logger.Debug("Printer {0} not found - searching printers for {1}",
                settings.PrinterName, _metaData.Printer);
            foreach (string pr in PrinterSettings.InstalledPrinters)
            {
                if (pr.EndsWith("\\" + _metaData.Printer) || 
                    pr.EndsWith("\\" + _metaData.Printer.Replace(" ", "_")))
                {
                    settings.PrinterName = pr;
                    // The first suffix match decides the result even if it turns out invalid.
                    return settings.IsValid;
                }
            }

            // printer not found, give up.
            return false;
        }
    }
}
