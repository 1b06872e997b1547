using System.Collections.Generic;

namespace ALDANIX.Business.Translation
{
    /// <summary>Looks up languages and translated texts.</summary>
    public interface ITranslationManager
    {
        IEnumerable<Language> GetLanguageList();

        /// <summary>The translation of the key in the language and namespace, or null.</summary>
        Translation GetTranslationByKey(string langKey, string translationKey, string nameSpaceKey);
    }
}
