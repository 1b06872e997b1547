using System.Collections.Generic;
using System.Linq;

namespace ALDANIX.Business.Entity
{
    /// <summary>
    /// The results of a test order: its tests with their analytes. Also used flat, one analyte per
    /// row (the Test* and Analyte* fields), when results are listed.
    /// </summary>
    public class ResultInfo : EntityRecord
    {
        public string AccessioningKey { get; set; }
        public string SubmittingFacilityKey { get; set; }
        public string PatientKey { get; set; }
        public string PhysicianKey { get; set; }
        public string LabContactKey { get; set; }
        public string SpecimenId { get; set; }
        public string ExternalId { get; set; }
        public List<ResultTestInfo> Tests { get; set; } = new List<ResultTestInfo>();

        public string TestName { get; set; }
        public string TestDisplayName { get; set; }
        public string TestNumber { get; set; }
        public string AnalyteName { get; set; }
        public string AnalyteResult { get; set; }
        public string AnalyteResultValue { get; set; }
    }

    /// <summary>A test ordered, with the analytes it reports.</summary>
    public class ResultTestInfo
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string TestNumber { get; set; }
        public List<ResultAnalyteInfo> Analytes { get; set; } = new List<ResultAnalyteInfo>();

        /// <summary>A copy of the test and of its analytes.</summary>
        public ResultTestInfo Clone()
        {
            var copy = (ResultTestInfo)MemberwiseClone();
            copy.Analytes = Analytes?.Select(a => (ResultAnalyteInfo)a.Clone()).ToList();
            return copy;
        }
    }

    /// <summary>An analyte of a test: its code, name and result.</summary>
    public class ResultAnalyteInfo
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string Result { get; set; }
        public string ResultValue { get; set; }

        public ResultAnalyteInfo Clone() => (ResultAnalyteInfo)MemberwiseClone();
    }
}
