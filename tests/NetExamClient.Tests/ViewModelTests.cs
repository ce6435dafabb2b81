/*
 * Checks that MainWindowViewModel opens on its default page. It also checks that TestViewModel
 * finishes once every visible question has an answer, only after Start, and stays finished after
 * that. Question builds a two-answer question whose first answer is the right one.
 */
using System.Collections.Generic;
using NetExamClient.ViewModels;
using SharedNetExam.WCF;
using Xunit;

namespace NetExamClient.Tests
{
    public class ViewModelTests
    {
        private static QuestionViewModel Question()
        {
            return new QuestionViewModel(new QuestionContract
            {
                Answers = new List<AnswerContract> { new AnswerContract { Num = 1, IsCurrect = true }, new AnswerContract { Num = 2 } }
            });
        }

        [Fact]
        public void WindowStartsOnTheIdlePage()
        {
            var window = new MainWindowViewModel();
            Assert.Same(window.DefaultPageViewModel, window.CurrentPage);
        }

        [Fact]
        public void TestEndsWhenEveryVisibleQuestionIsAnsweredAndOnlyWhileRunning()
        {
            var test = new TestViewModel(new MainWindowViewModel());
            var shown = Question();
            var hidden = Question();
            // A hidden question stays unanswered, yet it does not keep the test from finishing.
            hidden.IsVisible = false;
            test.Questions.Add(shown);
            test.Questions.Add(hidden);

            // Before Start a change decides nothing.
            test.MaxErrorCount = 1;
            Assert.Equal(TestStatus.NotStarted, test.Status);

            test.Start();
            // Choosing the right answer of the only visible question finishes the test.
            shown.SelectedAnswer = shown.Answers[0];
            Assert.Equal(TestStatus.Finished, test.Status);

            // A finished test is not reopened.
            shown.SelectedAnswer = null;
            Assert.Equal(TestStatus.Finished, test.Status);
        }
    }
}
