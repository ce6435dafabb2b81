/*
 * Shows one question with its answer list and lets the user pick and confirm an answer, by mouse,
 * command or keyboard. A handler on the bound QuestionContract keeps SelectedAnswer in step with
 * the answer the user flagged, so a repeated click or select command on it confirms it. Confirming
 * sends the answers through SrvClient, hides the preview and asks LessonPage.Current to validate
 * the lesson. While LessonPage is in ViewErrors mode the select and accept commands are disabled
 * and only the return command works. Setting TestQuestionPreviewMode drives the read-only
 * ViewErrorsMode flag that the view reads.
 */
using Forward.Toolkit.Extensions;
using Forward.Toolkit.WPF.Extensions;
using NetExamClient.Service;
using SharedNetExam.WCF;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.ComponentModel;
using System.Linq;

namespace NetExamClient
{
    /// <summary>
    /// Логика взаимодействия для TestQuestionPreview.xaml
    /// </summary>
    public partial class TestQuestionPreview : INotifyPropertyChanged
    {
        /// <summary>
        /// Режим работы страницы
        /// </summary>
        private TestQuestionPreviewMode _testQuestionPreviewMode;
        /// <summary>
        /// The setter acts only on a real change: Preview mode turns ViewErrorsMode on, and any
        /// other mode turns it off.
        /// </summary>
        public TestQuestionPreviewMode TestQuestionPreviewMode
        {
            get { return _testQuestionPreviewMode; }
            set
            {
                if (_testQuestionPreviewMode != value)
                {
                    _testQuestionPreviewMode = value;
                    // Установить параметры интерфейса
                    ViewErrorsMode = _testQuestionPreviewMode == TestQuestionPreviewMode.Preview;
                }
            }
        }

        /// <summary>
        /// Конструктор страницы
        /// </summary>
        public TestQuestionPreview()
        {
            InitializeComponent();

            // The handler moves from the old question to the new one, so a question that is no
            // longer shown stops updating SelectedAnswer.
            DataContextChanged += (s, e) =>
            {
                // Отписка от предыдущего контекста
                (e.OldValue as QuestionContract)?.Do(x => x.PropertyChanged -= ContextPropertyChanged);
                // Подписка на новый контекст
                (e.NewValue as QuestionContract)?.Do(x => x.PropertyChanged += ContextPropertyChanged);
            };
        }

        #region ViewErrorsMode

        /// <summary>
        /// The value is written through this key and read through its DependencyProperty, as the
        /// ViewErrorsMode accessors below do.
        /// </summary>
        public static readonly DependencyPropertyKey ViewErrorsModeProperty = DependencyProperty.RegisterReadOnly(
            "ViewErrorsMode", typeof(bool), typeof(TestQuestionPreview), new UIPropertyMetadata(false));

        /// <summary>
        /// Режим просмотра прошедшего теста
        /// </summary>
        public bool ViewErrorsMode
        {
            get { return (bool)GetValue(ViewErrorsModeProperty.DependencyProperty); }
            private set { SetValue(ViewErrorsModeProperty, value); }
        }

        #endregion


        /// <summary>
        /// Изменение видимости списка ответов
        /// </summary>
        private void TestQuestionPreview_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                LbAnswers.Focus();
            }
        }

        /// <summary>
        /// Выбранный ответ
        /// </summary>
        private AnswerContract SelectedAnswer { get; set; }

        private void ContextPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // When IsAnswered changes, SelectedAnswer becomes the first answer flagged
            // IsUserSelected, or null if there is none.
            if (Property.Equals<QuestionContract>(e, x => x.IsAnswered))
            {
                SelectedAnswer = Answers.FirstOrDefault(x => x.IsUserSelected);
            }
        }

        /// <summary>
        /// Модель представления
        /// </summary>
        public QuestionContract ViewModel => DataContext as QuestionContract;

        /// <summary>
        /// Список ответов
        /// </summary>
        public IEnumerable<AnswerContract> Answers => ViewModel?.Answers ?? Enumerable.Empty<AnswerContract>();

        #region Implementation of INotifyPropertyChanged
        /// <summary>
        /// Событие влкючения уведомления свыойства
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        /// <summary>
        /// Команда принятия ответа
        /// </summary>
        private void AcceptAnswer_OnCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Accepting is blocked while LessonPage shows errors for review, and it is always
            // allowed in the designer.
            e.CanExecute = this.IsInDesignMode() || LessonPage.Current.LoadQuestionType != LoadQuestionType.ViewErrors;
        }

        private void AcceptAnswer_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Фиксация выбранных ответов
            var answers = Answers.ToList();
            // With no answer selected the command does nothing: nothing is sent and the preview
            // stays open.
            if (answers.Any(a => a.IsUserSelected))
            {
                // The whole answer list is sent, including the unselected answers with their
                // flags, before the preview is hidden and the lesson is validated.
                SrvClient.SendAnswer(answers);
                LessonPage.Current.QuestionPreviewHide();
                LessonPage.Current.ValidateLesson();
            }
        }

        /// <summary>
        /// Команда выбора ответа
        /// </summary>
        private void SelectAnswer_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // The parameter is a zero-based answer index. For example, "2" picks the third answer,
            // and an index past the end of the list is ignored.
            var index = Convert.ToInt32(e.Parameter);
            var answers = Answers.ToList();
            if (answers.Count > index)
            {
                // BeginInit and EndInit bracket the change so the list box takes it as one batch.
                LbAnswers.BeginInit();
                // Choosing an answer that is already selected confirms it through the accept
                // command. Choosing any other answer only marks it as selected.
                if (answers[index].IsUserSelected)
                {
                    UICommands.AcceptAnswerCommand.Execute(e.Parameter, sender as IInputElement);
                }
                else
                {
                    answers[index].IsUserSelected = true;
                }
                LbAnswers.EndInit();
            }
        }

        private void SelectAnswer_OnCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // This uses the same rule as accepting, so during error review the answers can't be
            // changed.
            e.CanExecute = this.IsInDesignMode() || LessonPage.Current.LoadQuestionType != LoadQuestionType.ViewErrors;
        }

        /// <summary>
        /// Команда возврата к списку вопросов
        /// </summary>
        private void ReturnToQuestionList_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Leaving without confirming clears the choice only in answering mode. In other modes
            // the answers are left as they are.
            if (TestQuestionPreviewMode == TestQuestionPreviewMode.Testing)
            {
                // Every answer of the question is unflagged, so an unconfirmed choice is not kept.
                Answers.ForEach(x => x.IsUserSelected = false);
            }
            LessonPage.Current.QuestionPreviewHide();
        }

        private void ReturnToQuestionList_OnCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Returning is always allowed, so the user can leave the preview in error review too.
            e.CanExecute = true;
        }

        /// <summary>
        /// Повторный щелчок мышью по выбранному ответу - команда прнятия ответа
        /// </summary>
        private void UIElement_OnPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // A click on the answer already tracked as SelectedAnswer confirms it. If both sides
            // are null, the accept command still runs but sends nothing, because no answer is
            // selected.
            if ((sender as FrameworkElement).Return(x => x.DataContext as AnswerContract) == SelectedAnswer)
            {
                UICommands.AcceptAnswerCommand.Execute(null, sender as IInputElement);
            }
        }

        /// <summary>
        /// Обработка навигации с помощью клавиатуры
        /// </summary>
        private void TestQuestionPreview_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Right)
            {
                MoveFocus(new TraversalRequest(FocusNavigationDirection.Right));
            }
            if (e.Key == Key.Left)
            {
                MoveFocus(new TraversalRequest(FocusNavigationDirection.Left));
            }
            // The numeric keypad multiply key moves focus back to the previous element.
            if (e.Key == Key.Multiply)
            {
                MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous));
            }
        }

        /// <summary>
        /// Изменения видимости окна
        /// </summary>
        private void TestQuestionPreview_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Focus is set later at Render priority rather than inside the visibility change
            // itself.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if ((bool)e.NewValue)
                {
                    // In error review the accept button is disabled, so focus goes to the back
                    // button instead.
                    if (LessonPage.Current.LoadQuestionType != LoadQuestionType.ViewErrors)
                    {
                        BtnAccept.Focus();
                        Keyboard.Focus(BtnAccept);
                    }
                    else
                    {
                        BtnGoBack.Focus();
                        Keyboard.Focus(BtnGoBack);
                    }
                }
            }), DispatcherPriority.Render);
        }
    }
}
