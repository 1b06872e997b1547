using ALDANIX.Business.Entity;

namespace ALDANIX.Business.Translation
{
    /// <summary>
    /// The text of one key in one language and namespace. Its Key is made from those three, so
    /// there is one record per combination.
    /// </summary>
    public class Translation : EntityRecord
    {
        public string LangKey { get; set; }
        public string NameSpaceKey { get; set; }
        public string TranslationKey { get; set; }
        public string TranslationValue { get; set; }

        public Translation()
        {
        }

        public Translation(string langKey, string nameSpaceKey, string translationKey, string translationValue)
        {
            LangKey = langKey;
            NameSpaceKey = nameSpaceKey;
            TranslationKey = translationKey;
            TranslationValue = translationValue;
            Key = GenerateKey(langKey, nameSpaceKey, translationKey);
        }

        /// <summary>The record key of a translation, e.g. ("en", "default", "Reported") gives "EN.DEFAULT.REPORTED".</summary>
        public static string GenerateKey(string langKey, string nameSpaceKey, string translationKey)
        {
            return $"{langKey}.{nameSpaceKey}.{translationKey}".ToUpperInvariant();
        }
    }
}
