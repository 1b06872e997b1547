using System.Collections.Generic;

namespace ALDANIX.Business
{
    /// <summary>The help page: its documents and frequently asked questions.</summary>
    public class HelpPageInfo
    {
        /// <summary>
        /// Both lists start empty, so a page with no entries gives empty lists, never null.
        /// </summary>
        public List<HelpDocumentInfo> Documents { get; set; } = new List<HelpDocumentInfo>();
        public List<HelpQuestionInfo> FAQ { get; set; } = new List<HelpQuestionInfo>();
    }

    public class HelpDocumentInfo
    {
        public string Key { get; set; }
        public string Title { get; set; }
    }

    public class HelpQuestionInfo
    {
        public string Key { get; set; }
        public string Question { get; set; }
        public string Answer { get; set; }
    }
}
