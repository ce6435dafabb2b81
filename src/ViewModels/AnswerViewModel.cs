/*
 * Wraps one answer from an AnswerContract for binding. Number, text and correctness are fixed, and
 * only the selection can change, which it reports to the owning question.
 */
using Forward.NetExam.Common;
using Forward.Toolkit.MVVM;
using SharedNetExam.WCF;

namespace NetExamClient.ViewModels
{
    internal class AnswerViewModel : ViewModelBase
    {
        readonly QuestionViewModel _question;

        bool _isSelected;
        readonly string _text;
        readonly bool _isValid;
        readonly int _id;

        public AnswerViewModel(AnswerContract answer, QuestionViewModel question)
        {
            _question = question;

            _id = answer.Num;
            _text = answer.AnswerText;
            // Assigned straight to the field, so an answer already selected in the contract does
            // not set the question's SelectedAnswer.
            _isSelected = answer.IsUserSelected;
            _isValid = answer.IsCurrect;
        }

        public int Id
        {
            get { return _id; }
        }

        public string Text
        {
            get { return _text; }
        }

        public bool IsValid
        {
            get { return _isValid; }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                // Only turning the selection on pushes this answer to the question, which then
                // unselects the others; turning it off leaves SelectedAnswer unchanged.
                UpdateProperty(() => IsSelected, ref _isSelected, value, () =>
                {
                    if (_isSelected)
                    {
                        _question.SelectedAnswer = this;
                    }
                });
            }
        }
    }
}
