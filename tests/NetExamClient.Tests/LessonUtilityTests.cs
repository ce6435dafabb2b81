/*
 * Checks LessonUtility's rules for the main ticket and the bonus round against a six-question
 * ticket kept in SrvClient. LessonUtility and SrvClient are used through static members, so their
 * state outlives a test: the constructor resets it, and the assembly runs tests one at a time.
 * Each test marks answers through Answer and calls InvalidateTryAgain where the round should be
 * decided. It then reads TryAgain, BonusBlocks, CanNext and IsEnd.
 */
using System.Collections.Generic;
using System.Linq;
using NetExamClient.Service;
using SharedNetExam.WCF;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NetExamClient.Tests
{
    /// <summary>
    /// LessonUtility's rules over the ticket state SrvClient holds. NewLesson clears the image
    /// cache, whose class names the WPF App, so the state is reset through InvalidateTryAgain.
    /// </summary>
    public class LessonUtilityTests
    {
        public LessonUtilityTests()
        {
            // The loop runs until TryAgain is false, so a bonus round left open by an earlier test
            // does not carry into this one.
            while (LessonUtility.TryAgain)
                LessonUtility.InvalidateTryAgain();
            // Two allowed errors: the tests answer two questions wrong to stay within the limit
            // and three to go past it.
            SrvClient.ClientInfo = new ClientInfo { ErrorCount = 2 };
            // Blocks 1 to 3, two questions each; the right answer of every question is the first.
            SrvClient.Ticket = Ticket(1, 1, 2, 2, 3, 3);
            // The bonus ticket has the same layout, so its indexes 4 and 5 are block 3's
            // questions, as on the main ticket.
            SrvClient.TicketBonus = Ticket(1, 1, 2, 2, 3, 3);
        }

        private static TicketContract Ticket(params int[] blocks)
        {
            // Answers is set in the initializer, which runs QuestionContract's Attach, so choosing
            // one answer later clears the other.
            return new TicketContract
            {
                Questions = blocks.Select(block => new QuestionContract
                {
                    BlockNum = block,
                    Answers = new List<AnswerContract>
                    {
                        new AnswerContract { Num = 1, IsCurrect = true },
                        new AnswerContract { Num = 2 }
                    }
                }).ToList()
            };
        }

        /// <summary>Answers the questions at these indexes, right or wrong.</summary>
        private static void Answer(TicketContract ticket, bool right, params int[] indexes)
        {
            // Index 0 is the right answer and index 1 the wrong one. Selecting the other answer
            // afterwards would switch the choice, not add to it.
            foreach (var index in indexes)
                ticket.Questions[index].Answers[right ? 0 : 1].IsUserSelected = true;
        }

        [Fact]
        public void BonusRoundIsDueForTheBlocksWithErrors()
        {
            // Wrong answers at indexes 2 and 4 fall in blocks 2 and 3. That is two errors, within
            // the allowed two, so a bonus round is due for exactly those blocks.
            Answer(SrvClient.Ticket, true, 0, 1, 3, 5);
            Answer(SrvClient.Ticket, false, 2, 4);

            LessonUtility.InvalidateTryAgain();

            Assert.True(LessonUtility.TryAgain);
            Assert.Equal(new[] { 2, 3 }, LessonUtility.BonusBlocks.OrderBy(b => b));
        }

        [Fact]
        public void BonusRoundIsNotDueWithoutErrorsOrPastTheAllowedCount()
        {
            Answer(SrvClient.Ticket, true, 0, 1, 2, 3, 4, 5);
            LessonUtility.InvalidateTryAgain();
            Assert.False(LessonUtility.TryAgain);
            Assert.Empty(LessonUtility.BonusBlocks);

            // A fresh ticket replaces the all-right one, because Answer would only switch the
            // choices already made there.
            SrvClient.Ticket = Ticket(1, 1, 2, 2, 3, 3);
            // Indexes 0, 2 and 4 are one wrong answer in each of blocks 1 to 3. Three errors are
            // past the allowed two, so no bonus round is due.
            Answer(SrvClient.Ticket, false, 0, 2, 4);
            LessonUtility.InvalidateTryAgain();
            Assert.False(LessonUtility.TryAgain);
            Assert.Empty(LessonUtility.BonusBlocks);
        }

        [Fact]
        public void BonusRoundIsOverAfterItAndKeepsItsBlocksForTheReview()
        {
            Answer(SrvClient.Ticket, true, 0, 1, 2, 3, 5);
            Answer(SrvClient.Ticket, false, 4);
            // This first call opens the bonus round for block 3, the block of the one wrong answer
            // at index 4.
            LessonUtility.InvalidateTryAgain();
            // Indexes 4 and 5 are block 3's two bonus questions, both answered right. The next
            // call closes the round, while BonusBlocks still holds 3.
            Answer(SrvClient.TicketBonus, true, 4, 5);

            LessonUtility.InvalidateTryAgain();

            Assert.False(LessonUtility.TryAgain);
            Assert.Equal(new[] { 3 }, LessonUtility.BonusBlocks);
        }

        [Fact]
        public void MainTicketGoesOnUpToTheAllowedErrorsAndEndsWhenAllAreAnswered()
        {
            // Two wrong answers match ErrorCount 2, so the test may go on; the third wrong answer,
            // at index 4, goes past the limit.
            Answer(SrvClient.Ticket, false, 0, 2);
            Assert.True(LessonUtility.CanNext());
            Assert.False(LessonUtility.IsEnd());

            Answer(SrvClient.Ticket, false, 4);
            Assert.False(LessonUtility.CanNext());

            // Indexes 1, 3 and 5 make all six questions answered, which ends the ticket despite
            // its three errors.
            Answer(SrvClient.Ticket, true, 1, 3, 5);
            Assert.True(LessonUtility.IsEnd());
        }

        [Fact]
        public void BonusRoundAllowsNoErrorAndEndsWithItsOwnBlocks()
        {
            Answer(SrvClient.Ticket, true, 0, 1, 2, 3, 5);
            Answer(SrvClient.Ticket, false, 4);
            LessonUtility.InvalidateTryAgain();

            // One right answer in bonus block 3 leaves its second question, index 5, still to
            // answer.
            Answer(SrvClient.TicketBonus, true, 4);
            Assert.True(LessonUtility.CanNext());
            Assert.False(LessonUtility.IsEnd());

            // A single wrong bonus answer stops the round. Because both of block 3's questions are
            // now answered, the round is also over, though blocks 1 and 2 on the bonus ticket stay
            // unanswered.
            Answer(SrvClient.TicketBonus, false, 5);
            Assert.False(LessonUtility.CanNext());
            Assert.True(LessonUtility.IsEnd());
        }
    }
}
