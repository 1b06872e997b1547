/*
 * Contract for loading TestInfo records asynchronously and searching them by text.
 */
using ALDANIX.Business.Entity;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ALDANIX.Repository.quaroMex
{
    public interface ISearchEngine
    {
        Task AddData(List<TestInfo> data);
        List<string> Search(string text);
    }

}
