using Catel.Windows.Threading;
using Forward.Toolkit.WPF;
using NetExamClient.Database;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace NetExamClient.Converters
{
    /// <summary>
    /// Конвертер данных Guid из БД в формат данных рисунка
    /// </summary>
    internal class ImageGuidToImageSourceConverter : IValueConverter
    {
        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

        // Словарь кэша эскизов
        private static readonly IDictionary<Guid, BitmapImage> Cache = new Dictionary<Guid, BitmapImage>();

        /// <summary>
        /// Thumbnails records which kind of image the cache holds. Convert uses a cached entry only
        /// when the request is of the same kind.
        /// </summary>
        private static bool Thumbnails = false;
        private static bool IsCaching = false;

        /// <summary>
        /// Runs once, on the first use of the converter. Outside the designer, ISrvClient must be
        /// registered in the ServiceLocator by then. Errors in the designer check are ignored, and
        /// the subscription still runs.
        /// </summary>
        static ImageGuidToImageSourceConverter()
        {
            // Необходимо для работы в режиме дизайнера.
            try
            {
                if (DesignerProperties.GetIsInDesignMode(Application.Current.MainWindow))
                    return;
            }
            catch { }

            Service.ISrvClient srv = Catel.IoC.ServiceLocator.Default.ResolveType<Service.ISrvClient>();
            // The cache is emptied on these server events, so images cached before the event are
            // not reused.
            srv.ExecuteInterrupt += ClearCache;
            srv.ExecuteDefaut += (text) => ClearCache();
        }

        private static void ClearCache()
        {
            // Setting IsCaching to false stops a running Caching loop before its next item.
            IsCaching = false;
            lock (Cache)
                Cache.Clear();
        }

        /// <summary>
        /// Bytes are read on the calling thread. Decoding and the cache insert are queued to the UI
        /// dispatcher, so entries appear later. Each call also resets Thumbnails for the whole
        /// cache.
        /// </summary>
        public static void Caching(IEnumerable<Guid> imageGuids, bool thumbnail = false)
        {
            IsCaching = true;
            Thumbnails = thumbnail;

            // Формируем кэш с использованием отложенного, приоритетного выполнения.
            foreach (Guid guid in imageGuids)
            {
                if (!IsCaching)
                    return;
                var bytes = ImageService.Instance.GetImageByHash(guid, thumbnail);
                Guid id = guid;
                Application.Current.Dispatcher.BeginInvoke(() =>
                {
                    var image = ConvertBytesToImage(bytes);
                    lock (Cache)
                    {
                        Cache[id] = image;
                    }
                });
            }
        }

        #region Convert implementation

        /// <summary>
        /// Переводит данные из БД в формат данных рисунка
        /// </summary>
        /// <param name="value"> значение из БД (в нашем случае Guid)</param>
        /// <param name="targetType">требуемый объект (в нашем случае BitmapImage)</param>
        /// <param name="parameter">параметр(в нашем слкчае null)</param>
        /// <param name="culture">нужен для кодировки( в нашем случаем будет системная)</param>
        /// <returns>в нашем случае изображение BitmapImage</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return null;

            lock (Cache)
            {
                Guid guid = (Guid)value;

                // A null parameter is passed on as the thumbnail flag, so it requests a thumbnail.
                // The cache is used only when it holds the same kind of image.
                if (((Thumbnails) == (parameter == null)) && Cache.ContainsKey(guid))
                {
                    return Cache[guid];
                }
                var image = ConvertBytesToImage(ImageService.Instance.GetImageByHash(guid, parameter == null));
                // Only thumbnail requests are stored, and the cache is marked as holding
                // thumbnails, so a full-size request does not take one. A failed decode stores
                // null, and later hits for that Guid return null without loading it again.
                if (parameter == null)
                {
                    Cache[guid] = image;
                    Thumbnails = true;
                }

                if (image != null)
                    return image;
            }

            return null;
        }

        /// <summary>
        /// Конвертирование массива байтов изображения в объект BitmapImage.
        /// </summary>
        /// <param name="bytes">Байты изображения.</param>
        /// <returns></returns>
        private static BitmapImage ConvertBytesToImage(byte[] bytes)
        {
            // Для использования требуется добавить зависимости WindowsBase и PresentationCore.
            if (bytes == null)
                return null;

            try
            {
                var img = new BitmapImage();

                using (var ms = new MemoryStream(bytes))
                {
                    // Загрузка рисунка должна обязательно находиться в блоке BeginInit(); ... EndInit();
                    img.BeginInit();
                    img.StreamSource = ms;
                    // OnLoad decodes the whole image during EndInit, so the stream can be disposed
                    // when the using block ends.
                    img.CacheOption = BitmapCacheOption.OnLoad;
                    img.EndInit();
                }

                return img;
            }
            catch (Exception ex)
            {
                // A decode failure is logged and returns null, so the binding shows no image.
                s_logger.Error(ex, "ImageGuidToImageSourceConverter:");
            }
            return null;
        }

        /// <summary>
        /// не применяется
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
