/*
 * Three answer states, where None is 0 and the default value.
 */
namespace NetExamClient.ViewModels
{
    enum UserAnswerState
    {
        None,
        Valid,
        Invalid
    }
}
