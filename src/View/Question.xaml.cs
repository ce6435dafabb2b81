/*
 * Question page that keeps keyboard focus on the answer list when the page is shown and maps keys
 * and double clicks to the question view model's commands.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NetExamClient.Json;
using NetExamClient.ViewModels;

namespace NetExamClient.View {
  /// <summary>
  /// Interaction logic for Question.xaml
  /// </summary>
  public partial class Question : UserControl {
    public Question() {
      this.InitializeComponent();
      // When the answer list is disabled, focus falls back to the page itself, so its preview key
      // handler still receives keys.
      this.IsVisibleChanged += (s, e) => {
        if ((bool)e.NewValue) {
          if (LbAnswers.IsEnabled) {
            Keyboard.Focus(LbAnswers);
          }
          else {
            Keyboard.Focus(this);
          }
        }
      };
    }

    private void LbAnswers_OnKeyDown(object sender, KeyEventArgs e) {
      // Arrow keys are swallowed so the list does not move its selection, while Left and Right
      // still act through the page's preview handler.
      if (e.Key == Key.Left || e.Key == Key.Right || e.Key == Key.Up || e.Key == Key.Down) {
        e.Handled = true;
      }
    }

    private void Question_OnPreviewKeyDown(object sender, KeyEventArgs e) {
      var model = (QuestionViewModel)DataContext;

      if (e.Key == Key.Right) {
        model.GoToNextQuestionCommand.Execute();
      }
      else if (e.Key == Key.Left) {
        model.GoToPreviewQuestionCommand.Execute();
      }
      else if (e.Key == Key.Space) {
        model.AnswerCommand.Execute();
      }
    }

    private void LbAnswers_OnMouseDoubleClick(object sender, MouseButtonEventArgs e) {
      var model = (QuestionViewModel)DataContext;
      model.AnswerCommand.Execute();
    }
  }
}
