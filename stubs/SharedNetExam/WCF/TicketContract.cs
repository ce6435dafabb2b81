// Stand-in for the shared exam-server contract (SharedNetExam): a ticket, its questions and answers.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;

namespace SharedNetExam.WCF
{
    [DataContract]
    public class TicketContract
    {
        [DataMember] public List<QuestionContract> Questions { get; set; } = new List<QuestionContract>();
    }

    [DataContract]
    public class QuestionContract : INotifyPropertyChanged
    {
        private List<AnswerContract> _answers = new List<AnswerContract>();

        [DataMember] public Guid Id { get; set; }
        [DataMember] public int BlockNum { get; set; }
        [DataMember] public string QuestionText { get; set; }
        [DataMember] public string Comments { get; set; }
        /// <summary>Hash of the question's picture; Guid.Empty when it has none.</summary>
        [DataMember] public Guid ImageId { get; set; }

        [DataMember]
        public List<AnswerContract> Answers
        {
            get { return _answers; }
            set { _answers = value ?? new List<AnswerContract>(); Attach(); }
        }

        /// <summary>The student has chosen an answer.</summary>
        public bool IsAnswered => Answers.Any(a => a.IsUserSelected);

        /// <summary>Answered, and exactly the right answers are chosen.</summary>
        public bool IsAnswerCorrect => IsAnswered && Answers.All(a => a.IsUserSelected == a.IsCurrect);

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Tells the views that the answered state may have changed.</summary>
        public void UpdateState()
        {
            OnPropertyChanged(nameof(Answers));
            OnPropertyChanged(nameof(IsAnswered));
            OnPropertyChanged(nameof(IsAnswerCorrect));
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context) => Attach();

        private void Attach()
        {
            foreach (var answer in _answers)
            {
                answer.PropertyChanged -= AnswerChanged;
                answer.PropertyChanged += AnswerChanged;
            }
        }

        /// <summary>One answer a question: choosing one clears the others.</summary>
        private void AnswerChanged(object sender, PropertyChangedEventArgs e)
        {
            var chosen = (AnswerContract)sender;
            if (chosen.IsUserSelected)
            {
                foreach (var other in _answers.Where(a => a != chosen))
                    other.IsUserSelected = false;
            }
            OnPropertyChanged(nameof(IsAnswered));
            OnPropertyChanged(nameof(IsAnswerCorrect));
        }

        private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    [DataContract]
    public class AnswerContract : INotifyPropertyChanged
    {
        private bool _isUserSelected;

        /// <summary>The question the answer belongs to, so the server can record it.</summary>
        [DataMember] public Guid QuestionId { get; set; }
        [DataMember] public int Num { get; set; }
        [DataMember] public string AnswerText { get; set; }
        /// <summary>This is a right answer.</summary>
        [DataMember] public bool IsCurrect { get; set; }

        [DataMember]
        public bool IsUserSelected
        {
            get { return _isUserSelected; }
            set
            {
                if (_isUserSelected == value) return;
                _isUserSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsUserSelected)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    [DataContract]
    public class ImageContract
    {
        [DataMember] public Guid ImageHash { get; set; }
        [DataMember] public byte[] SmallImage { get; set; }
        [DataMember] public byte[] LargeImage { get; set; }
    }
}
