/*
 * Holds one patient's two numeric results with collection date, age and ethnicity.
 */
namespace LabWebPortalCore.Controllers
{
    class PatientChart
    {
        public double CreatininaResult { get; set; }
        public double CdmaResult { get; set; }
        public int DateCollected { get; set; }
        public int PatientAge { get; set; }

        public string PatientEthnicity { get; set; }
    }
}
