using System;

namespace ALDANIX.Business.Entity
{
    /// <summary>One analyte result of an order (a test order or a sample), as the lab reports it.</summary>
    public class OrderResultInfo : EntityRecord
    {
        public string OrderKey { get; set; }
        public string TestName { get; set; }
        public string AnalyteName { get; set; }
        public string ResultCode { get; set; }
        public string ResultText { get; set; }
        public DateTime? DateCollected { get; set; }
        public DateTime? DateReceived { get; set; }
    }
}
