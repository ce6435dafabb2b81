/*
 * Chooses the picture a WPF multi-binding shows for a question image, always returning a
 * BitmapImage. When the second binding value is true, a fixed "answered" preview is shown.
 * Otherwise a Guid in the first value is looked up through ImageService, which returns the
 * thumbnail when no converter parameter is given and the large image when one is. If there is no
 * Guid or no bytes are found, a themed default is returned: the big default when a parameter is
 * set, the preview default when not. All pack URIs are built from
 * CommonConfiguration.ThemeStyleName.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using Forward.NetExam.Common;
using NetExamClient.Database;
using SharedNetExam.WCF;

namespace NetExamClient.Converters
{
    internal class ImageContractToImageSourceConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // The second value is cast straight to bool, so when it is non-null it must be a bool.
            if (values.Length > 1 && values[1] != null && (bool) values[1])
            {
                // User has already provided the answer on the test. This image will be shown on him all the time
                return new BitmapImage(new Uri("pack://application:,,,/Pics/" + CommonConfiguration.ThemeStyleName + "/answered_pic_preview.png"));
            }

            if (values[0] != null && values[0] is Guid)
            {
                // A null parameter asks for the thumbnail; any non-null parameter, whatever its
                // value, asks for the large image.
                var image = ConvertBytesToImage(ImageService.Instance.GetImageByHash((Guid) values[0], parameter == null));
                if (image != null)
                {
                    return image;
                }
            }

            // This is reached on a lookup miss or when values[0] is not a Guid; the parameter
            // again decides big versus preview.
            if (parameter != null)
            {
                return new BitmapImage(new Uri("pack://application:,,,/Pics/" + CommonConfiguration.ThemeStyleName + "/default_pic_big.png"));
            }

            return new BitmapImage(
                new Uri("pack://application:,,,/Pics/" + CommonConfiguration.ThemeStyleName + "/default_pic_preview.png"));
        }

        /// <summary>
        /// Returns null for null bytes so the caller falls through to a default picture; otherwise
        /// the bytes are wrapped in a MemoryStream and decoded between BeginInit and EndInit.
        /// </summary>
        public static BitmapImage ConvertBytesToImage(byte[] bytes)
        {
            if (bytes == null) return null;
            var stream = new MemoryStream(bytes);
            var image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = stream;
            image.EndInit();
            return image;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
