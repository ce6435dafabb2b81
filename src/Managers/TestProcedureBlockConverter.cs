/*
 * Value converter whose Convert ignores its input and returns true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace NetExamClient.Managers
{
    class TestProcedureBlockConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return true;
        }

        /// <summary>
        /// Reverse conversion throws, so a two-way binding through it cannot write back.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
