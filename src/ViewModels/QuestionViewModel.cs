/*
 * Wraps a QuestionContract for binding, building one AnswerViewModel per answer and keeping a
 * single selection. Choosing an answer, from either the question or the answer, unselects the
 * others and sets UserAnswerState from that answer's correctness. IsReadonly and IsVisible are
 * plain bindable flags.
 */
using Forward.Toolkit.Extensions;
using Forward.Toolkit.MVVM;
using SharedNetExam.WCF;
using System.Collections.ObjectModel;
using System.Linq;

namespace NetExamClient.ViewModels
{
    internal class QuestionViewModel : ViewModelBase
    {
        readonly ObservableCollection<AnswerViewModel> _answers;
        readonly string _text;
        readonly string _description;
        bool _isReadonly;
        bool _isVisible = true;
        UserAnswerState _userAnswerState;
        AnswerViewModel _selectedAnswer;

        public QuestionViewModel(QuestionContract question)
        {
            // Each answer receives this question. Their contract selection is copied without
            // setting SelectedAnswer, so UserAnswerState keeps its default.
            _answers = new ObservableCollection<AnswerViewModel>(question.Answers.Select(t => new AnswerViewModel(t, this)));
            
            _text = question.QuestionText;
            _description = question.Comments;
        }

        public string Text
        {
            get { return _text; }
        }

        public string Description
        {
            get { return _description; }
        }

        public bool IsReadonly
        {
            get { return _isReadonly; }
            set { UpdateProperty(()=>IsReadonly, ref _isReadonly, value); }
        }

        public bool IsVisible
        {
            get { return _isVisible; }
            set { UpdateProperty(() => IsVisible, ref _isVisible, value); }
        }

        public UserAnswerState UserAnswerState
        {
            get { return _userAnswerState; }
            set { UpdateProperty(()=>UserAnswerState, ref _userAnswerState, value); }
        }

        public ObservableCollection<AnswerViewModel> Answers
        {
            get { return _answers; }
        }

        public AnswerViewModel SelectedAnswer
        {
            get { return _selectedAnswer; }
            set { UpdateProperty(() => SelectedAnswer, ref _selectedAnswer, value, InvalidateAnswers); }
        }

        void InvalidateAnswers()
        {
            // Each answer is set to whether it is the selected one; the selected answer's setter
            // then assigns the same SelectedAnswer again.
            Answers.ForEach(x => x.IsSelected = x == SelectedAnswer);
            // A correct selection gives Valid and an incorrect one Invalid; None, the second
            // argument, is the fallback when SelectedAnswer is null.
            UserAnswerState = SelectedAnswer.Return(x => x.IsValid ? UserAnswerState.Valid : UserAnswerState.Invalid, UserAnswerState.None);
        }
    }
}
