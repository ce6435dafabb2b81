/*
 * Five window states, numbered 0 to 4 in declared order.
 */
namespace NetExamClient.ViewModels
{
    enum MainWindowMode
    {
        WaitingForServer,
        UserApprove,
        BeforeTest,
        Test,
        AfterTest
    }
}
