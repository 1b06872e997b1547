using ALDANIX.Business.Entity;

namespace ALDANIX.Business.Translation
{
    /// <summary>A language translations are kept in; its Key is the language key.</summary>
    public class Language : EntityRecord
    {
    }

    /// <summary>A group of translation keys.</summary>
    public class NameSpace : EntityRecord
    {
    }

    /// <summary>The translated name of a namespace.</summary>
    public class NamespaceTranslatedName : EntityRecord
    {
    }
}
