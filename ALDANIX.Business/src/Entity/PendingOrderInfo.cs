using System;

namespace ALDANIX.Business.Entity
{
    /// <summary>A test order kept aside until it is complete; it moves to the test orders once no longer pending.</summary>
    public class PendingOrderInfo : TestOrderInfo
    {
        /// <summary>When the order was first saved as errored.</summary>
        public DateTime? DateErrored { get; set; }
    }
}
