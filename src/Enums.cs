/*
 * Three plain int enums numbered from 0; the converters test LoadQuestionType for ViewErrors and
 * use Ticket as a fallback.
 */
namespace NetExamClient
{
    public enum ResultPageType
    {
        TimeOut,
        AnswerErrors,
        AnswersCorrect
    }

    public enum TestQuestionPreviewMode
    {
        Testing,
        Preview
    }

    public enum LoadQuestionType
    {
        Ticket,
        TicketBonus,
        ViewErrors,
        Debug
    }
}
