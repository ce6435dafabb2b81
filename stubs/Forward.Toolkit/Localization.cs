// Stand-in for Forward.Toolkit: localised texts. No translation file ships, so every text is the
// default the caller gives.
namespace Forward.Toolkit.Localization
{
    public class Language
    {
        public static Language Instance { get; } = new Language();

        public string Get(string key, string defaultText)
        {
            return defaultText;
        }
    }

    public sealed class LocalizableString
    {
        private readonly string _key;
        private readonly string _defaultText;

        private LocalizableString(string key, string defaultText)
        {
            _key = key;
            _defaultText = defaultText;
        }

        public static LocalizableString Create(string key, string defaultText)
        {
            return new LocalizableString(key, defaultText);
        }

        public override string ToString()
        {
            return Language.Instance.Get(_key, _defaultText);
        }

        public static implicit operator string(LocalizableString value)
        {
            return value?.ToString();
        }
    }
}
