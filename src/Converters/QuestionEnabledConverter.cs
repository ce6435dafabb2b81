/*
 * Decides whether a question's answers can still be chosen. In ViewErrors mode the result is
 * always true. Otherwise it is true only while no AnswerContract in the bound list has
 * IsUserSelected set, and true as well when the value is not such a list. Ticket is the fallback
 * mode passed to Return when there is no current page.
 */
using System;
using System.Linq;
using System.Windows.Data;
using SharedNetExam.WCF;
using Forward.Toolkit.Extensions;

namespace NetExamClient.Converters
{
    public class QuestionEnabledConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (LessonPage.Current.Return(x => x.LoadQuestionType, LoadQuestionType.Ticket) == LoadQuestionType.ViewErrors)
            {
                return true;
            }

            return (value as System.Collections.Generic.IEnumerable<AnswerContract>).Return(x => !x.Any(a => a.IsUserSelected), true);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
