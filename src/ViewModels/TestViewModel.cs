/*
 * Runs one timed exam over a collection of question view models. Each added question is hooked so
 * that a change to its visibility or answer state recounts the invalid answers and re-decides the
 * status; ResetExam clears all answers with that hook suppressed and recounts once. Status moves
 * from NotStarted to InProcess through Start. It moves to Failed or Finished through End, which is
 * called on too many errors, when all visible questions are answered, or from a one-second timer
 * once Timeout has passed since StartTime.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Forward.Toolkit.Extensions;
using Forward.NetExam.Common;
using SharedNetExam.WCF;

#pragma warning disable CS1591

namespace NetExamClient.ViewModels {
    internal class TestViewModel : PageViewModel {
        private int _maxErrorCount;
        private int _errCount;
        private readonly ObservableCollection<QuestionViewModel> _questions = new ObservableCollection<QuestionViewModel>();
        private bool _ignoreQuestionsChange;
        private TestStatus _status;
        /// <summary>
        /// MinValue and MaxValue mark a start and an end that have not happened yet.
        /// </summary>
        private DateTime _startTime = DateTime.MinValue;
        private DateTime _endTime = DateTime.MaxValue;
        /// <summary>
        /// Twenty minutes unless changed; the setter is private.
        /// </summary>
        private TimeSpan _timeout = TimeSpan.FromMinutes(20.0);
        private readonly Timer _timer;

        public TestViewModel(MainWindowViewModel mainWindowViewModel)
            : base(mainWindowViewModel) {
            // First tick after one second, then every second; System.Threading.Timer calls
            // TimerClick on a thread pool thread, not the UI thread.
            _timer = new Timer(TimerClick, null, 1000, 1000);
            // With a limit of 2 the test fails at the third invalid answer, since End(true) needs
            // ErrorCount above the limit.
            _maxErrorCount = 2;
            _questions.CollectionChanged += this._questions_CollectionChanged;
        }

        private void TimerClick(object state) {
            // With the 20-minute timeout, the first tick more than 20 minutes after Start ends the
            // test as failed; before Start or after the end the tick does nothing.
            if (IsStarted && DateTime.Now - _startTime > Timeout) {
                End(true);
            }
        }

        private void _questions_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            // Added questions are subscribed and removed ones unsubscribed, so only questions in
            // the collection drive the counter.
            e.NewItems.Do(x => x.OfType<QuestionViewModel>().ForEach(t => t.PropertyChanged += this.QuestionPropertyChanged));
            e.OldItems.Do(x => x.OfType<QuestionViewModel>().ForEach(t => t.PropertyChanged -= this.QuestionPropertyChanged));
        }

        private void QuestionPropertyChanged(object sender, PropertyChangedEventArgs e) {
            // Set during ResetExam so clearing each answer does not trigger a recount per
            // question.
            if (_ignoreQuestionsChange) return;
            if (e.Equals<QuestionViewModel>(x => x.IsVisible) || e.Equals<QuestionViewModel>(x => x.UserAnswerState)) {
                InvalidateAnswersCounter();
            }
        }

        public DateTime StartTime {
            // Before Start the sentinel is hidden and the current time is returned.
            get { return _startTime == DateTime.MinValue ? DateTime.Now : _startTime; }
            private set { UpdateProperty(() => StartTime, ref _startTime, value); }
        }

        public TimeSpan Timeout {
            get { return _timeout; }
            private set { UpdateProperty(() => Timeout, ref _timeout, value); }
        }

        public TestStatus Status {
            get { return _status; }
            private set { UpdateProperty(() => Status, ref _status, value, OnStatusChanged); }
        }

        public int MaxErrorCount {
            get { return _maxErrorCount; }
            // Changing the limit clears every answer through ResetExam.
            set { UpdateProperty(() => MaxErrorCount, ref _maxErrorCount, value, ResetExam); }
        }

        public int ErrorCount {
            get { return _errCount; }
            private set { UpdateProperty(() => ErrorCount, ref _errCount, value); }
        }

        public ObservableCollection<QuestionViewModel> Questions { get { return _questions; } }

        /// <summary>
        /// Only a failed test whose run lasted longer than Timeout counts as timed out; a failure
        /// from errors within the time does not.
        /// </summary>
        public bool IsTimedOut { get { return Status == TestStatus.Failed && _endTime - _startTime > Timeout; } }

        public bool IsStarted { get { return Status == TestStatus.InProcess; } }

        /// <summary>
        /// Both Failed and Finished count; NotStarted, a test never started, does not.
        /// </summary>
        public bool IsFinished { get { return Status != TestStatus.InProcess && Status != TestStatus.NotStarted; } }

        /// <summary>
        /// A finished test is interrupted when it went over the error limit or still has a visible
        /// unanswered question: timed out with one question open gives true, all answered with 1
        /// error and limit 2 gives false.
        /// </summary>
        public bool IsInterrupted {
            get {
                if (IsFinished) {
                    if (ErrorCount <= MaxErrorCount)
                        return Questions.Any(x => x.IsVisible && x.UserAnswerState == UserAnswerState.None);
                    return true;
                }
                return false;
            }
        }

        public void Init(TicketContract ticket, bool force = true) {
            // Only a running test is affected: with force its questions are detached and cleared,
            // without it InvalidOperationException is thrown; in any other status the call does
            // nothing.
            if (Status == TestStatus.InProcess) {
                if (force) {
                    // Clear raises Reset without the old items, so their handlers go first.
                    Questions.ForEach(t => t.PropertyChanged -= this.QuestionPropertyChanged);
                    Questions.Clear();
                    return;
                }
                throw new InvalidOperationException();
            }
        }

        public void Start() {
            StartTime = DateTime.Now;
            Status = TestStatus.InProcess;
        }

        /// <summary>
        /// A failure sets Failed, which already counts as finished, so the second check only
        /// applies when fail is false and the test was not yet finished.
        /// </summary>
        public void End(bool fail) {
            _endTime = DateTime.Now;
            if (fail) {
                Status = TestStatus.Failed;
            }
            if (!IsFinished) {
                Status = TestStatus.Finished;
            }
        }

        public void ResetExam() {
            // The finally restores the flag even if clearing an answer throws, so question changes
            // are not left ignored.
            try {
                _ignoreQuestionsChange = true;
                Questions.ForEach(x => x.SelectedAnswer = null);
                InvalidateAnswersCounter();
            } finally {
                _ignoreQuestionsChange = false;
            }
        }

        private void OnStatusChanged() {
            // The derived flags read Status, so each status change re-announces them.
            OnPropertyChanged(() => IsTimedOut);
            OnPropertyChanged(() => IsStarted);
            OnPropertyChanged(() => IsFinished);
        }

        private void InvalidateAnswersCounter() {
            var vis = Questions.Where(x => x.IsVisible).ToList();
            // Only visible questions count; hidden ones with invalid answers add nothing.
            ErrorCount = vis.Count(x => x.IsVisible && x.UserAnswerState == UserAnswerState.Invalid);
            InvalidateTestStatus();
        }

        /// <summary>
        /// Only a running test is decided: before Start and after the end the status stays. The
        /// error limit is checked first, so a fully answered test with too many errors fails; the
        /// test is complete when there are visible questions and none of them is unanswered.
        /// </summary>
        private void InvalidateTestStatus() {
            if (!IsStarted) return;
            if (ErrorCount > MaxErrorCount) {
                End(true);
                return;
            }
            // Three visible questions, all answered, one invalid and a limit of 2 give End(false),
            // so Finished.
            if (Questions.Any(x => x.IsVisible) && !Questions.Any(x => x.IsVisible && x.UserAnswerState == UserAnswerState.None)) {
                End(false);
                return;
            }
            // Otherwise the test stays running.
            Status = TestStatus.InProcess;
        }
    }
}
