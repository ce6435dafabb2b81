using System;

namespace NetExamClient
{
    /// <summary>
    /// Handler signatures for client events. StatusChangedHandler receives the new
    /// ClientTestingStatus.
    /// </summary>
    public delegate void StatusChangedHandler(SharedNetExam.WCF.ClientTestingStatus state);
    public delegate void ExecutedEventHandler();
    /// <summary>
    /// Receives the ClientInfo that comes with the it-is-you notification.
    /// </summary>
    public delegate void ExecutedItIsYouEventHandler(SharedNetExam.WCF.ClientInfo clientInfo);
    public delegate void TicketLoadedHandler();
    public delegate void SaveStateHandler();
    public delegate void RestoreStateHandler();
    public delegate void ShutdownHandler();
    /// <summary>
    /// text is the information string passed with the default-execution request.
    /// </summary>
    public delegate void ExecuteDefaultHandler(string text);
    /// <summary>
    /// guid identifies a question, and value is the flag applied to it.
    /// </summary>
    public delegate void ExecuteQuestionHandler(Guid guid, bool value);

    /// <summary>
    /// Статус тестируемого для оповещения.
    /// </summary>
    public enum LessonStatus
    {
        /// <summary>
        /// Не определен.
        /// </summary>
        None,

        /// <summary>
        /// Просмотр информации.
        /// </summary>
        ViewInfo,
        /// <summary>
        /// Обработка билета.
        /// </summary>
        ProcessingTicket,
        /// <summary>
        /// Успех.
        /// </summary>
        Success,

        /// <summary>
        /// Провал.
        /// </summary>
        Fail,
        /// <summary>
        /// Попробовать ещё раз.
        /// </summary>
        TryAgain,

        /// <summary>
        /// Обработка бонусного блока.
        /// </summary>
        ProcessingTicketBonus,
        /// <summary>
        /// Просмотр ошибок.
        /// </summary>
        ViewErrors
    }
}
