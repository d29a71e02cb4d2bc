using System;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace simplDeploy.Mayor
{
    /// <summary>
    /// Loads images into WPF controls.
    /// </summary>
    public static class ImageHelper
    {
        /// <summary>
        /// Tries to load a Base64 encoded PNG into the image.
        /// </summary>
        /// <param name="base64">The Base64 encoded PNG.</param>
        /// <param name="image">The image.</param>
        /// <returns><c>true</c> if the image was loaded; otherwise, <c>false</c>, and the image shows nothing.</returns>
        public static bool TryBase64LoadPng(string base64, Image image)
        {
            try
            {
                // OnLoad reads the whole stream in EndInit, so the stream can be disposed after.
                using var stream = new MemoryStream(Convert.FromBase64String(base64));
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                image.Source = bitmap;
                return true;
            }
            catch (Exception)
            {
                // A blank or broken icon leaves the image empty.
                return false;
            }
        }
    }
}
