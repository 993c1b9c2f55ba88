/*
 * Decides how to fit an image into a clip area given in inches: whether to turn it a quarter turn
 * and by what factor to shrink it. Inch sizes are pixels divided by the image's DPI. The
 * constructor makes both decisions, and CreateResizedImage then builds the shrunken bitmap from
 * Scale.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace NormeVio.WebPrint.Handler.Image
{
    internal class ImageTransform
    {
        private readonly System.Drawing.Image _image;

        public ImageTransform(System.Drawing.Image imageIn, float clipHeight, float clipWidth)
        {
            _image = imageIn;
            Scale = 1;

            ClipHeight = clipHeight;
            ClipWidth = clipWidth;

            OrigHeight = imageIn.Height/imageIn.VerticalResolution;
            OrigWidth = imageIn.Width/imageIn.HorizontalResolution;
            // Images that already fit keep Rotate false and Scale 1; images are only shrunk, never
            // enlarged.
            if (OrigHeight > ClipHeight || OrigWidth > ClipWidth) //check to see if the image dimensions are bigger than paper size
            {
                // check if image dimensions are more landscape or portrait and rotate to fit better
                if ((OrigWidth > OrigHeight && ClipHeight > ClipWidth) ||
                    (OrigHeight > OrigWidth && ClipWidth > ClipHeight))
                {
                    // Rotation happens only when image and clip lean opposite ways, so square
                    // images or clips never rotate; swapping the clip sizes lets the next check
                    // compare the unturned image with the turned page.
                    Rotate = true;
                    //flip-flop output dimensions
                    float tmpHeight = ClipHeight;
                    ClipHeight = ClipWidth;
                    ClipWidth = tmpHeight;
                }

                //sets the scale ratio of how much the image needs to be resized to match the paper size
                if (OrigHeight > ClipHeight || OrigWidth > ClipWidth)
                {
                    // The larger ratio makes both sides fit: 4000 x 3000 px at 100 DPI (40 x 30
                    // in) against 10.5h x 8w rotates to a clip of 8h x 10.5w, and Scale =
                    // max(30/8, 40/10.5) ≈ 3.81.
                    Scale = Math.Max(OrigHeight / ClipHeight, OrigWidth / ClipWidth);
                }
            }
        }

        public float OrigHeight { get; private set; }

        public float OrigWidth { get; private set; }

        public bool Rotate { get; private set; }

        public float Scale { get; private set; }

        public float ClipHeight { get; private set; }

        public float ClipWidth { get; private set; }

        # region performance optimised image creation functions
        public Bitmap CreateResizedImage()
        {
            // Casting truncates, so the example gives 1050 x 787 px.
            int resizedWidth = (int) (_image.Width/Scale);
            int resizedHeight = (int) (_image.Height/Scale);

            Rectangle destRect = new Rectangle(0, 0, resizedWidth, resizedHeight);
            Bitmap destImage = new Bitmap(resizedWidth, resizedHeight);

            // Keeping the source DPI makes the copy measure the original inch size divided by
            // Scale, e.g. 1050 px at 100 DPI is 10.5 in.
            destImage.SetResolution(_image.HorizontalResolution, _image.VerticalResolution);

            using (Graphics g = Graphics.FromImage(destImage))
            {
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                using (ImageAttributes wrapMode = new ImageAttributes())
                {
                    // Mirrored wrapping makes the bicubic filter sample reflected pixels past the
                    // edges instead of blank ones, avoiding a faint border.
                    wrapMode.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                    g.DrawImage(_image, destRect, 0, 0, _image.Width, _image.Height, GraphicsUnit.Pixel, wrapMode);
                }
            }
            return destImage;
        }
        #endregion
    }
}
