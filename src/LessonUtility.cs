using NetExamClient.Database;
using NetExamClient.Service;
using SharedNetExam.WCF;
using System.Collections.Generic;
using System.Linq;
using Forward.Toolkit.Extensions;

namespace NetExamClient
{
    /// <summary>
    /// Holds static state for the current lesson, which NewLesson resets.
    /// </summary>
    public class LessonUtility
    {
        #region Variables

        /// <summary>
        /// Признак продолжения теста из-за повторной неудачной сдачи
        /// </summary>
        private static bool _tryAgain;

        /// <summary>
        /// Список блоков с бонусными вопросами
        /// </summary>
        private static readonly List<int> _bonusBlocks = new List<int>();
        #endregion

        /// <summary>
        /// Сброс параметров для начала нового теста
        /// </summary>
        public static void NewLesson()
        {
            _tryAgain = false;
            _bonusBlocks.Clear();
            // инвалидация кеша изображений
            ImageService.Instance.ClearCache();
        }

        /// <summary>
        /// Признак продолжения теста из-за повторной сдачи
        /// </summary>
        public static bool TryAgain => _tryAgain;

        /// <summary>
        /// Список блоков с бонусными вопросами
        /// </summary>
        public static List<int> BonusBlocks => _bonusBlocks;

        /// <summary>
        /// Возможность перехода к следующему блоку
        /// </summary>
        public static bool CanNext()
        {
            var info = SrvClient.ClientInfo;
            if (info == null)
            {
                return false;
            }
            // When AllowAnswerAllQuestion is set, the examinee may go on regardless of errors.
            if (info.AllowAnswerAllQuestion)
            {
                return true;
            }
            // In a retry, only answered questions from the bonus blocks count. Otherwise every
            // answered question of the main ticket counts. Unanswered questions are never counted
            // as errors here.
            var questions = TryAgain
                ? SrvClient.TicketBonus
                    .Return(x => x.Questions.Where(q => BonusBlocks.Contains(q.BlockNum) && q.Answers.Any(a => a.IsUserSelected)))
                : SrvClient.Ticket
                    .Return(x => x.Questions.Where(q => q.Answers.Any(a => a.IsUserSelected)));

            // A missing ticket gives an empty sequence, which means zero errors.
            questions = questions ?? Enumerable.Empty<QuestionContract>();
            var errorCount = 0;
            foreach (var question in questions)
            {
                if (question.IsAnswerCorrect)
                {
                    continue;
                }
                errorCount++;
            }
            // A retry allows no errors, while the main ticket allows up to ClientInfo.ErrorCount.
            // For example, with ErrorCount 2, two wrong answers pass and a third fails.
            return TryAgain ? errorCount == 0 : errorCount <= info.ErrorCount;
        }

        /// <summary>
        /// Correctly answered
        /// </summary>
        public static bool IsCorrect
        {
            get
            {
                // Unlike CanNext, every question in the set is counted, answered or not.
                var errorCount = (TryAgain ? SrvClient.TicketBonus.Questions.Where(q => BonusBlocks.Contains(q.BlockNum)) : SrvClient.Ticket.Questions.AsEnumerable())
                    .Count(q => !q.IsAnswerCorrect);
                return TryAgain ? errorCount == 0 : errorCount <= SrvClient.ClientInfo.ErrorCount;
            }
        }

        /// <summary>
        /// Decides the bonus round once a ticket is over. After the main ticket it is due when the
        /// ticket has wrong answers but no more than ClientInfo.ErrorCount (as IsCorrect counts
        /// them), for the blocks that hold the wrong answers; after the bonus round it is over and
        /// its blocks stay for the error review.
        /// </summary>
        public static void InvalidateTryAgain()
        {
            if (_tryAgain)
            {
                _tryAgain = false;
                return;
            }

            _bonusBlocks.Clear();
            if (IsCorrect)
            {
                _bonusBlocks.AddRange(SrvClient.Ticket.Questions.Where(q => !q.IsAnswerCorrect).Select(q => q.BlockNum).Distinct());
            }
            _tryAgain = _bonusBlocks.Any();
        }

        /// <summary>
        /// Доставлен ли билет в законченом состоянии
        /// </summary>
        public static bool IsEnd()
        {
            // The ticket is finished when no question in the set is left without a user-selected
            // answer. A missing ticket or question list gives false.
            return
                TryAgain
                    ? SrvClient.TicketBonus.With(x => x.Questions)
                        .Return(x => x.Where(q => _bonusBlocks.Contains(q.BlockNum)).Count(q => !q.Answers.Any(a => a.IsUserSelected)) == 0, false)
                    : SrvClient.Ticket.With(x => x.Questions)
                        .Return(x => x.Count(q => !q.Answers.Any(a => a.IsUserSelected)) == 0, false);
        }

        public static bool LessonDelivered()
        {
            var isDelivered = false;
            if (SrvClient.Ticket != null && SrvClient.Ticket.Questions != null)
            {
                // Only the main ticket is checked, with no regard to bonus blocks or TryAgain.
                // With no ticket the result is false.
                isDelivered = SrvClient.Ticket.Questions.Count(e => !e.IsAnswerCorrect) <= SrvClient.ClientInfo.ErrorCount;
            }
            return isDelivered;
        }

    }
}
