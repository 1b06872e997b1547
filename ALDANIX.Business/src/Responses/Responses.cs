using System.Collections.Generic;
using ALDANIX.Business.Enums;

namespace ALDANIX.Business.Responses
{
    /// <summary>One page of records and the count of all that matched.</summary>
    public class DataResults
    {
        /// <summary>
        /// Can be larger than Data.Count, which holds only the page returned.
        /// </summary>
        public long TotalItems { get; set; }
        public List<object> Data { get; set; } = new List<object>();
    }

    public class MessageResponse
    {
        public bool Result { get; set; }
        public string Message { get; set; }
    }

    public class LoginResponse
    {
        public LoginResult Result { get; set; }
        public UserInfo User { get; set; }
        /// <summary>
        /// 0 unless set.
        /// </summary>
        public int FailedLoginAttempts { get; set; }
        public bool MustChangePassword { get; set; }
    }

    public class RedirectResponse
    {
        public string RedirectURL { get; set; }
        public bool AddTab { get; set; }
    }
}
