/*
 * Repository of order results that, with sync priority 900, indexes client, order, test and
 * analyte names at startup and fills each result's received date before it is saved. The date
 * comes from the environmental sample whose key equals the result's OrderKey and, when that gives
 * no value, from the test order with the same key.
 */
using ALDANIX.Business;
using ALDANIX.Business.DataRequest;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Entity.Environmental;
using ALDANIX.Repository.quaroMex.Environmental;
using Microsoft.Extensions.DependencyInjection;

namespace ALDANIX.Repository.quaroMex
{
    public class OrderResultRepository : Repository<OrderResultInfo>
    {
        protected override int PriorityOfSync => 900;

        /// <summary>
        /// Resolved from the service provider on each access rather than held in a field.
        /// </summary>
        private ALDANIX.Repository.quaroMex.Environmental.SampleRepository Samples
        {
            get => Services.GetRequiredService<ALDANIX.Repository.quaroMex.Environmental.SampleRepository>();
        }

        private TestOrderRepository Orders
        {
            get => Services.GetRequiredService<TestOrderRepository>();
        }

        protected override void AfterStartup()
        {
            AddIndex("ClientKey", false, false);
            AddIndex("OrderKey", false, false);
            AddIndex("TestName", false, false);
            AddIndex("AnalyteName", false, false);
        }

        protected override void BeforeAddOrUpdate(OrderResultInfo info, UserInfo user, out bool cancel)
        {
            Repo_BeforeAddOrUpdate(info, user, out cancel);
        }

        private void Repo_BeforeAddOrUpdate(OrderResultInfo item, UserInfo user, out bool cancel)
        {
            var sample = Samples.Find(item.OrderKey);
            if (sample != null)
            {
                // A found sample always overwrites the date, even with null, which lets the order
                // lookup below fill it.
                item.DateReceived = sample.DateReceived;
            }

            var order = Orders.Find(item.OrderKey);
            if (order != null)
            {
                // The order only fills a missing date; for example, a sample date of the 3rd wins
                // over an order date of the 5th, while a missing sample gives the 5th.
                if (!item.DateReceived.HasValue)
                {
                    item.DateReceived = order.DateReceived;
                }
            }

            cancel = false;
        }
    }
}
