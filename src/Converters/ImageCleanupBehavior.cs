using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace NetExamClient.Converters
{
    /// <summary>
    /// Attached behavior for Image controls: when EnableCleanup is true, the image drops its Source
    /// on unload or on any DataContext change.
    /// </summary>
    public static class ImageCleanupBehavior
    {
        public static readonly DependencyProperty EnableCleanupProperty = DependencyProperty.RegisterAttached("EnableCleanup",
            typeof(bool),
            typeof(ImageCleanupBehavior),
            new PropertyMetadata(false, OnEnableCleanupChanged));

        public static void SetEnableCleanup(DependencyObject element, bool value)
        {
            element.SetValue(EnableCleanupProperty, value);
        }

        public static bool GetEnableCleanup(DependencyObject element)
        {
            return (bool)element.GetValue(EnableCleanupProperty);
        }

        /// <summary>
        /// Only Image targets are wired; setting the property on other elements has no effect.
        /// </summary>
        private static void OnEnableCleanupChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is Image img)
            {
                if ((bool)e.NewValue)
                {
                    // Handlers are static, so no instance reference is held by the behavior
                    // itself.
                    img.Unloaded += OnImageUnloaded;
                    img.Loaded += OnImageLoaded;
                    img.DataContextChanged += OnDataContextChanged;
                }
                else
                {
                    img.Unloaded -= OnImageUnloaded;
                    img.Loaded -= OnImageLoaded;
                    img.DataContextChanged -= OnDataContextChanged;
                }
            }
        }

        private static void OnImageUnloaded(object sender, RoutedEventArgs e)
        {
            Clear((Image)sender);
        }

        /// <summary>
        /// A bound Source dropped at unload is read again when the image is shown again.
        /// </summary>
        private static void OnImageLoaded(object sender, RoutedEventArgs e)
        {
            var img = (Image)sender;
            if (img.Source == null)
                BindingOperations.GetBindingExpression(img, Image.SourceProperty)?.UpdateTarget();
        }

        /// <summary>
        /// Runs before the Source binding reads the new DataContext, which sets the new picture.
        /// </summary>
        private static void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Clear((Image)sender);
        }

        private static void Clear(Image img)
        {
            // Detaches the bitmap; a current value, unlike a local one, keeps the Source binding.
            img.SetCurrentValue(Image.SourceProperty, null);
        }
    }
}
