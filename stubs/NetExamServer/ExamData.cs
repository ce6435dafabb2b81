// Part of the stand-in exam server (it stands in for the real exam server, which cannot be had here):
// the tickets and images read from exam.xml and the image files beside it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml.Linq;
using SharedNetExam.WCF;

namespace NetExamServer
{
    /// <summary>The exam data; every ticket handed out is a fresh copy.</summary>
    internal sealed class ExamData
    {
        private readonly XElement _main;
        private readonly XElement _bonus;
        private readonly Dictionary<string, Guid> _hashByFile = new Dictionary<string, Guid>();
        private readonly Dictionary<Guid, byte[]> _images = new Dictionary<Guid, byte[]>();

        public ExamData()
        {
            // The folder this assembly was loaded from (its code base, not a shadow copy's), so that
            // a test hosting the server from elsewhere finds the data.
            var folder = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
            var exam = XDocument.Load(Path.Combine(folder, "exam.xml")).Root;
            _main = exam.Elements("ticket").Single(t => (string)t.Attribute("kind") == "main");
            _bonus = exam.Elements("ticket").Single(t => (string)t.Attribute("kind") == "bonus");

            var files = exam.Descendants("question").Select(q => (string)q.Attribute("image"))
                .Where(f => !string.IsNullOrEmpty(f)).Distinct();
            foreach (var file in files)
            {
                var bytes = File.ReadAllBytes(Path.Combine(folder, file));
                Guid hash;
                using (var md5 = MD5.Create())
                    hash = new Guid(md5.ComputeHash(bytes));
                _hashByFile[file] = hash;
                _images[hash] = bytes;
            }
        }

        public TicketContract Ticket(bool bonus)
        {
            var ticket = new TicketContract();
            foreach (var q in (bonus ? _bonus : _main).Elements("question"))
            {
                var id = Guid.Parse((string)q.Attribute("id"));
                var image = (string)q.Attribute("image");
                ticket.Questions.Add(new QuestionContract
                {
                    Id = id,
                    BlockNum = (int)q.Attribute("block"),
                    QuestionText = (string)q.Element("text"),
                    Comments = (string)q.Element("comment"),
                    ImageId = string.IsNullOrEmpty(image) ? Guid.Empty : _hashByFile[image],
                    Answers = q.Elements("answer").Select((a, i) => new AnswerContract
                    {
                        QuestionId = id,
                        Num = i + 1,
                        AnswerText = a.Value,
                        IsCurrect = (bool?)a.Attribute("right") ?? false
                    }).ToList()
                });
            }
            return ticket;
        }

        public List<Guid> ImageHashes(bool bonus) =>
            Ticket(bonus).Questions.Select(q => q.ImageId).Where(h => h != Guid.Empty).Distinct().ToList();

        /// <summary>The images the server has among these hashes; unknown ones are skipped.</summary>
        public List<ImageContract> Images(IEnumerable<Guid> hashes) =>
            (hashes ?? Enumerable.Empty<Guid>()).Distinct().Where(_images.ContainsKey)
                .Select(h => new ImageContract { ImageHash = h, SmallImage = _images[h], LargeImage = _images[h] })
                .ToList();
    }
}
