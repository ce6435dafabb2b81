using SharedNetExam.WCF;
using System;
using System.Threading.Tasks;

namespace NetExamClient.Service
{
    /// <summary>
    /// Интерфейс сервиса управления работы клиента.
    /// Позволяет подключаться к серверу, управлять состоянием клиента, загружать и отправлять билет.
    /// </summary>
    internal interface ISrvClient : IServerEventHandlers
    {
        /// <summary>
        /// Свойство возвращaет доступность клиента
        /// </summary>
        bool IsOpen { get; }

        /// <summary>
        /// Возвращает запрошен ли тикет
        /// </summary>
        bool NewTicketRequested { get; }

        /// <summary>
        /// Свойство возвращает является ли текущий билет по выбору или выбранный системой.
        /// Если true, значит, билет был загружен в результате нажатия на билет. Если нет - балет импортирован системой в автоматическом режиме.
        /// </summary>
        bool ExplicitTicketMode { get; }

        /// <summary>
        /// Возвращает информацию о клиенте
        /// </summary>
        ClientInfo ClientInfo { get; }

        /// <summary>
        /// Возвращает номер рабочего места.
        /// </summary>
        int WorkPlaceNum { get; }

        /// <summary>
        /// Возвращает билет
        /// </summary>
        TicketContract Ticket { get; }

        /// <summary>
        /// Возвращает бонусный билет
        /// </summary>
        TicketContract TicketBonus { get; }

        /// <summary>
        /// Возвращает текущий статус клиента.
        /// </summary>
        ClientTestingStatus Status { get; }


        /// <summary>
        /// Connect and Close manage the server channel whose availability IsOpen reports. This
        /// interface also carries the server events from IServerEventHandlers.
        /// </summary>
        void Connect();
        void Close();
        void ItIsMe();

        /// <summary>
        /// isBonus tells whether the answers belong to Ticket or to TicketBonus.
        /// </summary>
        bool SendAnswer(System.Collections.Generic.IEnumerable<AnswerContract> answers, bool isBonus);

        bool SendActiveBlocks();

        /// <summary>
        /// Запрашивает у сервера загрузку билета.
        /// </summary>
        Task LoadTicket();

        /// <summary>
        /// Sets the ClientTestingStatus that Status returns.
        /// </summary>
        bool SetClientStatus(ClientTestingStatus status);
        void Reregister();

        /// <summary>
        /// questionId names a question in Ticket or, when isBonus is true, in TicketBonus. value is
        /// the flag to set for that question.
        /// </summary>
        bool SetViewQuestion(Guid questionId, bool isBonus, bool value);

        void ShutdownIncorrectData();

        /// <summary>
        /// Запрос выполнения процедуры перед сбором информации
        /// </summary>
        void OnExecuteInfo();

        /// <summary>
        /// Запрос выполнения процедуры после применения информации
        /// </summary>
        /// <param name="clientinfo"></param>
        void OnExecuteItIsYou(ClientInfo clientinfo);

        /// <summary>
        /// Запрос выполнения процедуры без условий
        /// </summary>
        /// <param name="text">Информация</param>
        void OnExecuteDefault(string text);

        /// <summary>
        /// Запрос выполнение процедуры сохранения состояния программы
        /// </summary>
        void OnSaveState();

        /// <summary>
        /// Запрос выполнение процедуры восстановелния состояния программы
        /// </summary>
        void OnRestoreStateEvent();

        /// <summary>
        /// Запрос на сокращения сохранения состояния при командлайн выполненения
        /// </summary>
        void OnShutdown();
        /// <summary>
        /// Returns a TimeSpan. Callers of this interface receive it as a duration, not as a number
        /// of seconds.
        /// </summary>
        TimeSpan GetTimeOut();
    }
}
