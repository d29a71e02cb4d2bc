using System;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace SimplDeploy.Drawing
{
    public static class ImageSerializer
    {

        public static string ImageToBase64(System.Drawing.Image image)
        {
            if (image == null)
            {
                return null;
            }

            using (MemoryStream msStream = new MemoryStream())
            {
                image.Save(msStream, ImageFormat.Png);
                return Convert.ToBase64String(msStream.ToArray(), Base64FormattingOptions.InsertLineBreaks);
            }
        }

        public static System.Drawing.Image BitmapFromBase64(string base64)
        {
            if (base64 == null)
            {
                return null;
            }

            // The image reads from its stream for as long as it lives, so the stream is not
            // disposed here; a MemoryStream holds no unmanaged resource.
            MemoryStream toStream = new MemoryStream(Convert.FromBase64String(base64));
            return System.Drawing.Image.FromStream(toStream);
        }

    }
}
