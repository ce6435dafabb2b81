/*
 * Five test outcome states, numbered 0 to 4 in declared order.
 */
namespace NetExamClient.ViewModels
{
    enum TestStatus
    {
        NotStarted,
        InProcess,
        Failed,
        Success,
        Finished
    }
}
