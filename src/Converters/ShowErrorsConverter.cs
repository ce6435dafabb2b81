/*
 * Maps the converter parameter to an integer mode and returns a bool about showing errors. A null
 * parameter means mode 0, and a non-numeric one makes int.Parse throw. Mode 1 returns false
 * outside ViewErrors, mode 0 returns true inside ViewErrors, and mode 3 reports whether the page's
 * question preview is in Preview mode. Every other case falls back to the connected client's
 * ShowErrors flag, with false as the fallback passed to Return. For example, parameter "1" on a
 * Ticket page gives false, while the same parameter in ViewErrors falls through to ShowErrors.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using SharedNetExam.WCF;
using Forward.Toolkit.Extensions;
using NetExamClient.Service;

namespace NetExamClient.Converters
{
    public class ShowErrorsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            int mode = int.Parse((parameter ?? "0").ToString());
            LessonPage page = LessonPage.Current;
            if (mode == 1 && page != null && page.LoadQuestionType != LoadQuestionType.ViewErrors)
            {
                return false;
            }
            if (mode == 0 && page != null && page.LoadQuestionType == LoadQuestionType.ViewErrors)
            {
                return true;
            }
            if (mode == 3 && page != null)
            {
                return page.QuestionPreview.TestQuestionPreviewMode == TestQuestionPreviewMode.Preview;
            }

            return SrvClient.ClientInfo.Return(client => client.ShowErrors, false);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
