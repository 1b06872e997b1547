/*
 * Answers two MediatR queries about batch upload templates, limited to what the requesting user's
 * default role permits. The list query keeps each repository template whose Key matches a
 * permission UniqueId and sorts the result by Name. The single-template query checks the same
 * permission list first and only then reads from the repository.
 */
using ALDANIX.Business.Entity;
using ALDANIX.Business.SupportClasses;
using ALDANIX.Repository.quaroMex;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using ALDANIX.Business.Request;
using System.Collections.Generic;
using System.Linq;

namespace LabWebPortalCore.Handlers
{
    public class BatchUploadProgramHandler : IRequestHandler<GetBatchTemplatesRequest, IEnumerable<BatchUploadInfo>>, IRequestHandler<GetBatchTemplateRequest, BatchUploadInfo>
    {
        private BatchUploadRepository Repo { get; }

        public BatchUploadProgramHandler(BatchUploadRepository repo)
        {
            Repo = repo;
        }

        public Task<IEnumerable<BatchUploadInfo>> Handle(GetBatchTemplatesRequest request, CancellationToken cancellationToken)
        {
            var permissions = request.User.DefaultRole.BatchUploadPermissions;
            // A template with no matching permission is dropped, so a role with an empty
            // permission list gets an empty sequence.
            var templates = Repo.GetAll()
                    .Where(i => permissions.Any(x => x.UniqueId == i.Key))
                    ?.OrderBy(b => b.Name);

            return Task.FromResult(templates.AsEnumerable());
        }

        public Task<BatchUploadInfo> Handle(GetBatchTemplateRequest request, CancellationToken cancellationToken)
        {
            // An unpermitted key yields a completed task holding null rather than an exception, so
            // callers must check for null.
            if (!request.User.DefaultRole.BatchUploadPermissions.Any(x => x.UniqueId == request.TemplateKey))
                return Task.FromResult<BatchUploadInfo>(null);
            // Returns the repository's task as is, with no extra wrapping.
            return Repo.GetBatch(request.TemplateKey);
        }
    }
}
