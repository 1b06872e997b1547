using System;
using System.Collections.Generic;
using System.Linq;
using ALDANIX.Business.Enums;
using ALDANIX.Business.Helpers;

namespace ALDANIX.Business.Entity
{
    /// <summary>An epidemiology question, and on an order the submitter's answer to it.</summary>
    public class EpiQuestionInfo : EntityRecord
    {
        public string StateCode { get; set; }
        public string QuestionText { get; set; }
        public QuestionType Type { get; set; }
        /// <summary>Where the choices of a select question come from.</summary>
        public string SelectDataSource { get; set; }
        /// <summary>The position of the question on the order form (question1, question2, ...).</summary>
        public int Index { get; set; }
        /// <summary>The batch column the answer is read from; 0 takes the next one.</summary>
        public int BatchFieldIndex { get; set; }
        public bool IsRequired { get; set; }
        public bool IsHidden { get; set; }
        /// <summary>The answer; null while unanswered.</summary>
        public string UserAnswer { get; set; }

        /// <summary>
        /// Sets the answer; an empty one leaves the question unanswered. A date and time answer
        /// entered in the user's zone (userLocalTime: the user's local time text or zone id) is
        /// stored in UTC, as the other date and times of orders are.
        /// </summary>
        public void SetAnswer(string answer, string userLocalTime = null)
        {
            if (string.IsNullOrEmpty(answer))
            {
                UserAnswer = null;
                return;
            }

            if (Type == QuestionType.DateTime && !string.IsNullOrEmpty(userLocalTime) && DateTime.TryParse(answer, out var local))
                answer = local.AdjustUserTimeZone(userLocalTime).ToString();

            UserAnswer = answer;
        }

        /// <summary>Sets several selected values as one answer, joined with commas ("A,B").</summary>
        public void SetAnswer(IEnumerable<string> answers)
        {
            SetAnswer(answers == null ? null : string.Join(",", answers.Where(a => !string.IsNullOrEmpty(a))));
        }
    }

    /// <summary>An epidemiology program: the tests it reviews and the questions it asks.</summary>
    public class EpiProgramInfo : EntityRecord
    {
        public string Name { get; set; }
        public string EpiStateCode { get; set; }
        /// <summary>Whether orders with a flagged test wait for a reviewer's approval.</summary>
        public bool RequireApproval { get; set; }
        /// <summary>Test name to how it is flagged.</summary>
        public Dictionary<string, FlaggedForReview> Tests { get; set; }
        /// <summary>The older form of EpiQuestions: question key to whether it is required.</summary>
        public Dictionary<string, bool> Questions { get; set; }
        public List<ProgramQuestionInfo> EpiQuestions { get; set; }
        /// <summary>Keys of the review statuses the program uses.</summary>
        public List<string> Statuses { get; set; }
    }

    /// <summary>A question as a program asks it.</summary>
    public class ProgramQuestionInfo
    {
        public string QuestionKey { get; set; }
        public int Index { get; set; }
        public int BatchFieldIndex { get; set; }
        public bool IsRequired { get; set; }
        public bool IsHidden { get; set; }
        public bool IsDisabled { get; set; }
    }

    /// <summary>A review outcome a reviewer can give an order.</summary>
    public class EpiStatusInfo : EntityRecord
    {
        public string Name { get; set; }
        public string StateCode { get; set; }
        public EpiReviewStatus Status { get; set; }
    }

    public class EpiStateInfo : EntityRecord
    {
        public string Code { get; set; }
        public string Name { get; set; }
    }

    public class EpiPriorityInfo : EntityRecord
    {
        public string Name { get; set; }
        public string StateCode { get; set; }
    }
}
