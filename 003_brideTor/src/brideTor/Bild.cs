using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Web;

namespace brideTor
{
    /// <summary>
    /// Image helpers for scaling and saving.
    /// </summary>
    public static class Bild
    {
        /// <summary>
        /// Fits inside the box keeping the aspect ratio, and may enlarge too. E.g. 800x600 into
        /// 400x400: factors 0.5 and 0.667, min 0.5, result 400x300. Sizes truncate, so a factor
        /// that rounds a side to 0 makes the Bitmap constructor throw.
        /// </summary>
        public static Image SkaliereBild(Image bild, int maxWidth, int maxHeight)
        {
            double widthFactor = (double)maxWidth / (double)bild.Width;
            double heightFactor = (double)maxHeight / (double)bild.Height;
            double aspValue = Math.Min(widthFactor, heightFactor);
            int newWidth = (int)(bild.Width * aspValue);
            int newHeight = (int)(bild.Height * aspValue);
            Bitmap result = new Bitmap(newWidth, newHeight);

            using (Graphics g = Graphics.FromImage(result))
            {
                g.DrawImage(bild, 0, 0, newWidth, newHeight);
            }
            return result;
        }

        // save an Image as jpg, png, bmp or gif depending on the file name extension 
        public static bool SpeichereBild(Image bild, String dateiname, long qualitaet = 80)
        {
            // The encoder is chosen from the MIME type guessed from the file extension; an unknown
            // extension returns false.
            ImageCodecInfo encoder = GetEncoder(System.Web.MimeMapping.GetMimeMapping(dateiname));

            // bail if we can't find the encoder.
            if (encoder == null)
            {
                return false;
            }

            // Create an EncoderParameters object.
            // An EncoderParameters object has an array of EncoderParameter
            // objects. In this case, there is only one
            // EncoderParameter object in the array.
            Encoder myEncoder = Encoder.Quality;

            using (EncoderParameters myEncoderParameters = new EncoderParameters(1))
            {
                // The quality value is passed as a long, so the long overload is used.
                EncoderParameter myEncoderParameter = new EncoderParameter(myEncoder, qualitaet);
                myEncoderParameters.Param[0] = myEncoderParameter;
                try
                {
                    bild.Save(dateiname, encoder, myEncoderParameters);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns the first encoder whose MIME type matches exactly, or null.
        /// </summary>
        private static ImageCodecInfo GetEncoder(string mimeType)
        {
            ImageCodecInfo[] encoders;
            encoders = ImageCodecInfo.GetImageEncoders();
            for (int j = 0; j < encoders.Length; ++j)
            {
                if (encoders[j].MimeType == mimeType)
                    return encoders[j];
            }
            return null;
        }
    }
}
