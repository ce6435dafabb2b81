/*
 * Shows the lesson's questions one page at a time as a code-behind user control, and holds a
 * column-count converter. The questions come from the QuestionsListViewModel and LessonUtility in
 * the service locator. UpdateQuestions copies the questions that CustomFilter lets through for the
 * 1-based _page into QuestionsPage, then shows or hides each list container. In ticket procedures
 * a page holds 20 questions; otherwise it holds every question, so there is one page. The Back and
 * Next commands, Page Up and Page Down, collection changes and the control becoming visible all
 * change _page or re-run UpdateQuestions, and each raises LeftToAnswerCount where the count may
 * change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

using NetExamClient.Annotations;
using NetExamClient.ViewModels;
using NLog;

using Catel.IoC;
using Catel.MVVM;

using SharedNetExam;

namespace NetExamClient.View
{
    /// <summary>
    /// Логика взаимодействия для QuestionsList.xaml
    /// </summary>
    public partial class QuestionsList : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Resolved from the service locator, not taken from DataContext. Its
        /// Questions.CollectionChanged and PropertyChanged events drive every refresh of the page.
        /// </summary>
        private readonly QuestionsListViewModel _questionsListViewModel;
        /// <summary>
        /// Its TestProcedure decides the page size: 20 for the ticket procedures, otherwise the
        /// whole question count.
        /// </summary>
        private readonly LessonUtility _lessonUtility;

        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Identifies the <see cref="QuestionsOnPage"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty QuestionsOnPageProperty =
            DependencyProperty.Register("QuestionsOnPage", typeof(int), typeof(QuestionsList),
                new PropertyMetadata(default(int)));

        /// <summary>
        /// Identifies the <see cref="IsUseMouse"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsUseMouseProperty =
            DependencyProperty.Register("IsUseMouse", typeof(bool), typeof(QuestionsList), new PropertyMetadata(false));

        /// <summary>
        /// Identifies the <see cref="QuestionsPage"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty QuestionsPageProperty =
            DependencyProperty.Register("QuestionsPage", typeof(ObservableCollection<QuestionViewModel>), typeof(QuestionsList), new PropertyMetadata(new ObservableCollection<QuestionViewModel>()));

        /// <summary>
        /// These commands are static, so every new QuestionsList replaces the shared instances.
        /// </summary>
        public static RoutedUICommand ButtonBackCommand { get; set; }
        public static RoutedUICommand ButtonNextCommand { get; set; }

        /// <summary>
        /// QuestionsOnPage and QuestionsPage are set before InitializeComponent, so the XAML binds
        /// to this instance's values. _page must be known before the first UpdateQuestions.
        /// </summary>
        public QuestionsList()
        {
            s_logger.Debug("QuestionsList");
            ButtonBackCommand = new RoutedUICommand();
            ButtonNextCommand = new RoutedUICommand();
            QuestionsOnPage = 20;
            // Each list has its own page collection; the property's default is shared by all.
            QuestionsPage = new ObservableCollection<QuestionViewModel>();
            InitializeComponent();

            IViewModelManager viewModelManager = ServiceLocator.Default.ResolveType<IViewModelManager>();
            _questionsListViewModel =
                ServiceLocator.Default.ResolveType<QuestionsListViewModel>();
            // Определение типа экзамена
            _lessonUtility = ServiceLocator.Default.ResolveType<LessonUtility>();

            _questionsListViewModel.PropertyChanged += QuestionsListViewModelOnPropertyChanged;

            // Страница выбранного вопроса,
            _page = _questionsListViewModel.Questions.IndexOf(_questionsListViewModel.CurrentQuestion) / QuestionsOnPage + 1;
            UpdateQuestions();
            _questionsListViewModel.Questions.CollectionChanged += (sender, args) =>
            {
                UpdateQuestions();
            };
            
            IsVisibleChanged += (s, e) =>
            {
                if ((bool)e.NewValue)
                {
                    IViewModel currentQuestionModel = _questionsListViewModel.CurrentQuestion;
                    // This uses QuestionsOnPage as it was before the lines below change it. For
                    // example, the current question at index 25 with 20 per page gives page 2; a
                    // missing question gives IndexOf -1, and -1 / 20 truncates to 0, so page 1.
                    int newPage = _questionsListViewModel.Questions.IndexOf(_questionsListViewModel.CurrentQuestion) / QuestionsOnPage + 1;
                    if (_questionsListViewModel.CurrentQuestion != null)
                    {
                        // Страница выбранного вопроса,
                        if (_lessonUtility.TestProcedure != e_test_procedures.ticket &&
                            _lessonUtility.TestProcedure != e_test_procedures.ticketBilet)
                        {
                            QuestionsOnPage = _questionsListViewModel.Questions.Count();
                        }
                        else
                        {
                            QuestionsOnPage = 20;
                        }
                        // set current question
                        currentQuestionModel = _questionsListViewModel.CurrentQuestion;
                    }

                    // switch page
                    if (newPage != _page)
                    {
                        _page = newPage;
                        UpdateQuestions();
                    }
                    // The layout pass creates the containers, so ContainerFromItem can find the
                    // current question's item.
                    Questions.UpdateLayout();
                    ListBoxItem item =
                        (ListBoxItem) Questions.ItemContainerGenerator.ContainerFromItem(currentQuestionModel);
                    if (item != null)
                    {
                        // The current question is written back only when its container exists
                        // among the shown items.
                        _questionsListViewModel.CurrentQuestion = (QuestionViewModel) item.Content;
                    }

                    // Focus is queued at Render priority, so it runs after this handler and the
                    // layout work it started.
                    this.Dispatcher.BeginInvoke( new Action(() =>
                    {
                        // focus
                        if (item != null)
                            item.Focus();
                    }), System.Windows.Threading.DispatcherPriority.Render);

                    OnPropertyChanged("LeftToAnswerCount");
                }
            };
        }
        
        /// <summary>
        /// The page collection is filled in place: the first N slots get the N filtered questions,
        /// and any surplus slots beyond the page size are removed. Slots past N keep their old
        /// questions and are hidden by UpdateListBoxItem. For example, with 45 questions and 20 per
        /// page, page 3 yields questions 41–45 into slots 0–4, and slots 5–19 stay hidden.
        /// </summary>
        private void UpdateQuestions()
        {
            s_logger.Debug("UpdateQuestions");
            s_logger.Debug("_questionsListViewModel.Count == {0}", _questionsListViewModel.Questions.Count);
            s_logger.Debug("_questionsListViewModel.Count(Filter) == {0}", _questionsListViewModel.Questions.Count(CustomFilter));
            int index = 0;
            foreach (QuestionViewModel item in _questionsListViewModel.Questions.Where(CustomFilter))
            {
                if (QuestionsPage.Count <= index)
                {
                    QuestionsPage.Add(item);
                }
                else
                {
                    // необходимо для обновления Boolean.
                    // внутреннее состояние listbox не обновляется
                    QuestionsPage[index] = item;
                }

                ++index;
            }

            // The view is rebuilt so that items replaced by index are drawn again; the layout
            // pass makes its containers again, so the loop below can show or hide each one.
            Questions.Items.Refresh();
            Questions.UpdateLayout();

            // Number of questions that belong to the current page; every container at this index
            // or later is hidden.
            int totalCount = index;
            index = 0;
            foreach (QuestionViewModel item in Questions.Items)
            {
                // The same question is looked up in both lists; a list that has no container for
                // it is left as it is.
                UpdateListBoxItem(item, Questions, index, totalCount);
                UpdateListBoxItem(item, QuestionsListBox, index, totalCount);
                ++index;
            }

            // remove unused question
            while (QuestionsPage.Count > QuestionsOnPage)
            {
                QuestionsPage.Remove(QuestionsPage.Last());
            }
        }

        /// <summary>
        /// Hides a container instead of collapsing it, so the page keeps its full size. An item
        /// with no realized container is skipped.
        /// </summary>
        private void UpdateListBoxItem(QuestionViewModel questionItem, ListBox control, int index, int count)
        {
            var itemView = (ListBoxItem)control.ItemContainerGenerator.ContainerFromItem(questionItem);
            if(itemView != null)
            { 
                itemView.InvalidateVisual();
                itemView.Visibility = (index < count) ? Visibility.Visible : Visibility.Hidden;
            }
        }

        /// <summary>
        /// Besides filtering, each call resets QuestionsOnPage from the test procedure. Anything
        /// that enumerates with this filter therefore also changes the page size.
        /// </summary>
        private bool CustomFilter(object item)
        {
            if (_lessonUtility.TestProcedure != e_test_procedures.ticket &&
                _lessonUtility.TestProcedure != e_test_procedures.ticketBilet)
            {
                QuestionsOnPage = _questionsListViewModel.Questions.Count();
            }
            else
            {
                QuestionsOnPage = 20;
            }


            // A null item passes the cast and is rejected below; an item of another type throws
            // InvalidCastException here.
            QuestionViewModel question = (QuestionViewModel) item;
            if (question == null)
            {
                throw new ArgumentNullException("item");
            }

            // Keeps OrderNum in (size × (page−1), size × page]. For example, page 2 with 20 per
            // page accepts 21 to 40.
            return  question.OrderNum <= QuestionsOnPage * _page &&  question.OrderNum > QuestionsOnPage * (_page - 1);
        }


        private void Button_Back_OnCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Going back is only offered from page 2 onward.
            e.CanExecute = (_page > 1);
        }

        private void Button_Back_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            _page--;
            if (_page < 1)
            {
                // Keeps _page at 1 or more even when the command is run without checking
                // CanExecute first.
                _page = 1;
            }
            UpdateQuestions();
            OnPropertyChanged("LeftToAnswerCount");
            
            // After the page changes, the first shown question becomes the current one.
            ListBoxItem item = Questions.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem; 
            if (item != null)
            {
                _questionsListViewModel.CurrentQuestion = (QuestionViewModel)item.Content;
            }

        }

        private void Button_Next_OnCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Enabled only while questions remain past the current page and not during the bonus
            // ticket stage. For example, 45 questions at 20 per page allow Next on pages 1 and 2
            // only.
            e.CanExecute = 
                (Questions != null && Questions.ItemsSource != null) &&
                (_questionsListViewModel.Questions.Count() > (_page * QuestionsOnPage)) &&
                (_questionsListViewModel.LessonStatus != LessonStatus.ProcessingTicketBonus); // запрет на страницы для бонусного экзамена);
        }

        private void Button_Next_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // The same bound is checked again, because Page Down runs the command without checking
            // CanExecute.
            if (_questionsListViewModel.Questions.Count() > _page * QuestionsOnPage)
            {
                _page++;
            }
            UpdateQuestions();
            OnPropertyChanged("LeftToAnswerCount");
            ListBoxItem item = Questions.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem;
            if (item != null)
            {
                _questionsListViewModel.CurrentQuestion = (QuestionViewModel)item.Content;
            }
        }

        /// <summary>
        /// Written by the constructor, by CustomFilter and by the visibility handler.
        /// </summary>
        public int QuestionsOnPage
        {
            get { return (int)GetValue(QuestionsOnPageProperty); }
            set { SetValue(QuestionsOnPageProperty, value); }
        }

        /// <summary>
        /// Arrow keys set it to false, and the mouse entering a question border sets it to true.
        /// </summary>
        public bool IsUseMouse
        {
            get { return (bool) GetValue(IsUseMouseProperty); }
            set { SetValue(IsUseMouseProperty, value); }
        }

        public int LeftToAnswerCount
        {
            get
            {
                // _lessonUtility is assigned only after InitializeComponent, so a read before then
                // returns 0.
                if (_lessonUtility == null)
                {
                    return 0;
                }

                // In ticket procedures this counts the questions on the current page, and through
                // CustomFilter it resets QuestionsOnPage to 20. Otherwise it counts questions
                // with CanAnswered set, read from the DataContext.
                if (_lessonUtility.TestProcedure == e_test_procedures.ticket ||
                    _lessonUtility.TestProcedure == e_test_procedures.ticketBilet)
                {
                    return _questionsListViewModel.Questions.Count(CustomFilter);
                }

                QuestionsListViewModel questionsListViewModel = DataContext as QuestionsListViewModel;
                if (questionsListViewModel != null)
                {
                    return questionsListViewModel.Questions.Count(q => q.CanAnswered);
                }
                return 0;
            }

        }

        /// <summary>
        /// Each instance replaces the registered default in its constructor, so filled slots are
        /// never shared between controls.
        /// </summary>
        public ObservableCollection<QuestionViewModel> QuestionsPage
        {
            get { return (ObservableCollection<QuestionViewModel>) GetValue(QuestionsPageProperty); }
            set { SetValue(QuestionsPageProperty, value); }
        }



        /// <summary>
        /// A change to the remaining count or to the question set re-raises LeftToAnswerCount. A
        /// switch to ViewErrors refills the page.
        /// </summary>
        private void QuestionsListViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (propertyChangedEventArgs.PropertyName == QuestionsListViewModel.NotAnsweredCountProperty.Name ||
                propertyChangedEventArgs.PropertyName == QuestionsListViewModel.QuestionsProperty.Name)
            {
                OnPropertyChanged("LeftToAnswerCount");
            }

            if (propertyChangedEventArgs.PropertyName == QuestionsListViewModel.LessonStatusProperty.Name)
            {
                if (_questionsListViewModel.LessonStatus == LessonStatus.ViewErrors)
                {
                    UpdateQuestions();    
                }
            }
        }

        /// <summary>
        /// 1-based page number, changed by Back and Next, by the constructor and by the visibility
        /// handler.
        /// </summary>
        private int _page = 1;

        #region keydown

        /// <summary>
        /// Step for Left and Right, measured in positions of the full question list.
        /// </summary>
        private const int rowCount = 5;

        /// <summary>
        /// Arrow keys move the selection within the full question list, and Space opens the current
        /// question. Page Down and Page Up run the Next and Back commands.
        /// </summary>
        private void QuestionsList_OnKeyDown(object sender, KeyEventArgs e)
        {
            // Navigate
            if( e.Key == Key.Left || e.Key == Key.Up ||
                e.Key == Key.Down || e.Key == Key.Right )
            {
                // handled
                e.Handled = true;

                // отключить Мышь - пользватель использует клавиатуру
                IsUseMouse = false;
                if (Questions.SelectedItem == null)
                {
                    // With no selection, the first question of the whole list is selected before
                    // the move is worked out.
                    Questions.SelectedItem = _questionsListViewModel.Questions.First();
                }
                QuestionViewModel questionViewModel = null;
                if (e.Key == Key.Up)
                {
                    questionViewModel = _questionsListViewModel.PrevQuestion;
                }
                else if (e.Key == Key.Down)
                {
                    questionViewModel = _questionsListViewModel.NextQuestion;
                }
                else if (e.Key == Key.Right)
                {
                    // follow right
                    int index = _questionsListViewModel.Questions.IndexOf( 
                        _questionsListViewModel.Questions.First(q => q == _questionsListViewModel.CurrentQuestion)) + rowCount;
                    // Right moves five places forward; for example, index 3 becomes 8. Nothing is
                    // chosen if that passes the end of the list.
                    if (index < _questionsListViewModel.Questions.Count)
                    {
                        questionViewModel = _questionsListViewModel.Questions[index];
                    }
                }
                else if (e.Key == Key.Left)
                {
                    int index = _questionsListViewModel.Questions.IndexOf(
                        _questionsListViewModel.Questions.First(q => q == _questionsListViewModel.CurrentQuestion)) - rowCount;
                    // Left moves five places back; from index 3 the result is −2, so nothing is
                    // chosen.
                    if (index >= 0 )
                    {
                        questionViewModel = _questionsListViewModel.Questions[index];
                    }
                }
                if (questionViewModel != null)
                {
                    // Only a question shown on the page is selected and focused (a hidden slot
                    // holds one of another page), so the arrow keys never switch pages.
                    ListBoxItem item = (ListBoxItem)Questions.ItemContainerGenerator.ContainerFromItem(questionViewModel);
                    if (item != null && item.Visibility == Visibility.Visible)
                    {
                        Questions.SelectedItem = questionViewModel;
                        item.Focus();
                    }
                }
            }
            else if (e.Key == Key.Space)
            {
                // выбрать ответ
                QuestionsListViewModel viewModel = DataContext as QuestionsListViewModel;
                if (viewModel != null)
                {
                    // Unlike the mouse-up handler, this runs the command without checking
                    // CanExecute.
                    viewModel.ShowQuestionCommand.Execute();
                }
            }
            else
            {
                // Key.Next is Page Down and Key.Prior is Page Up. A null target sends the routed
                // command to the element that has keyboard focus.
                if (e.Key == Key.Next)
                    ButtonNextCommand.Execute(null, null);
                else if (e.Key == Key.Prior)
                    ButtonBackCommand.Execute(null, null);
            }
        }

        /// <summary>
        /// Focusing the hovered question's container makes mouse hover and keyboard selection
        /// follow the same item.
        /// </summary>
        private void QuestionBorder_OnMouseEnter(object sender, MouseEventArgs e)
        {
            // отключить Мышь - пользватель использует клавиатуру
            IsUseMouse = true;

            Border border = sender as Border;
            if (border != null)
            {

                // select item
                int index = Questions.Items.IndexOf( border.DataContext as QuestionViewModel );
                ListBoxItem item = Questions.ItemContainerGenerator.ContainerFromIndex(index) as ListBoxItem;
                if (item != null)
                {
                    item.Focus();
                }
            }            
        }

        /// <summary>
        /// Any element using this handler takes keyboard focus when it becomes visible, so the
        /// arrow keys work at once.
        /// </summary>
        private void UIElement_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
                Keyboard.Focus(sender as IInputElement);
        }

        #endregion

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling member's name when no name is passed.
        /// </summary>
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        /// <summary>
        /// Releasing the left button over the list opens the current question, but only when the
        /// view model's command allows it.
        /// </summary>
        private void Questions_OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            QuestionsListViewModel viewModel = DataContext as QuestionsListViewModel;
            if (viewModel == null)
            {
                return;
            }
            if (viewModel.ShowQuestionCommand.CanExecute())
            {
                viewModel.ShowQuestionCommand.Execute();    
            }

        } 
    }


    /// <summary>
    /// Вычисляет количество столбцов для отображения вопросов
    /// </summary>
    public class QuestionsToColumsConverter : IValueConverter
    {
        /// <summary>
        /// Resolved once for all converters; it stays null in the designer.
        /// </summary>
        private static readonly LessonUtility LessonUtility;
        static QuestionsToColumsConverter()
        {
            if (Catel.CatelEnvironment.IsInDesignMode)
            {
                return;
            }
            LessonUtility = ServiceLocator.Default.ResolveType<LessonUtility>();
        }
        /// <summary>
        /// Returns 4 in every case except a non-empty question list in a non-ticket procedure. That
        /// includes design mode, null, an empty list, ticket procedures and any exception, such as
        /// a value of another collection type.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                if (Catel.CatelEnvironment.IsInDesignMode || value == null)
                {
                    return 4;
                }

                var questions = (Catel.Collections.FastObservableCollection<QuestionViewModel>)value;
                if (questions.Count == 0)
                {
                    return 4;
                }
                else
                {
                    // Integer division gives one column per five questions. For example, 40
                    // questions give 8 columns, 7 give 1, and 3 give 0.
                    if (LessonUtility.TestProcedure != e_test_procedures.ticket &&
                        LessonUtility.TestProcedure != e_test_procedures.ticketBilet)
                        return questions.Count / 5;
                }
            }
            catch
            {
                return 4;
            }
            return 4;
        }

        /// <summary>
        /// Returns the value unchanged.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value;
        }
    }
}
