/*
 * Holds four shared routed commands, each created once in a static readonly field and exposed
 * through a get-only property, so every binding and handler sees the same instance.
 */
using System.Windows.Input;

namespace NetExamClient
{
    static class UICommands
    {
        public static RoutedUICommand AcceptAnswerCommand { get { return _acceptAnswerCommand; } }

        public static RoutedUICommand SelectAnswerCommand { get { return _selectAnswerCommand; } }

        public static RoutedUICommand QuestionPreviewCommand { get { return _questionPreviewCommand; } }

        public static RoutedUICommand ReturnToQuestionListCommand { get { return _returnToQuestionListCommand; } }

        /// <summary>
        /// The parameterless constructor leaves each command with no text, name or input gestures
        /// of its own.
        /// </summary>
        static readonly RoutedUICommand _acceptAnswerCommand = new RoutedUICommand();

        static readonly RoutedUICommand _selectAnswerCommand = new RoutedUICommand();

        static readonly RoutedUICommand _returnToQuestionListCommand = new RoutedUICommand();

        static readonly RoutedUICommand _questionPreviewCommand = new RoutedUICommand();
    }
}
