/*
 * Serves batch upload templates through MediatR and defines the request and field types around
 * them. Both handlers check template Keys against the UniqueIds of the batch upload permissions on
 * the user's default role. The list handler returns the permitted templates from the repository,
 * sorted by Name. The request types carry a template or form model key with an EntityManager,
 * whose current user and local time they expose. ModelFieldInfoTemplate describes one field with
 * its nested fields, grid column and search data.
 */
using ALDANIX.Business;
using ALDANIX.Business.Entity;
using ALDANIX.Repository.quaroMex;
using MediatR;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace LabWebPortalCore.Requests.BatchUpload
{
	public class BatchUploadProgramHandler :	IRequestHandler<GetBatchTemplatesRequest, System.Collections.Generic.IEnumerable<BatchUploadInfo>>,
												 IRequestHandler<GetBatchTemplateRequest, BatchUploadInfo>
	{

		BatchUploadRepository Repo { get; }

		public BatchUploadProgramHandler(BatchUploadRepository repo)
		{
			Repo = repo;
		}

		public Task<System.Collections.Generic.IEnumerable<BatchUploadInfo>> Handle(GetBatchTemplatesRequest request, CancellationToken cancellationToken)
		{
			var permissions = request.User.DefaultRole.BatchUploadPermissions;
			// A template is kept if any permission matches its Key, so duplicate permissions never
			// duplicate a template.
			var list = Repo.GetAll().Where(i =>
				permissions.Any(x => x.UniqueId == i.Key))?.OrderBy(b => b.Name);

			// OrderBy and AsEnumerable are deferred, so the filter runs when the caller enumerates
			// the result, not when the task completes.
			return Task.FromResult(list.AsEnumerable());
		}

		public Task<BatchUploadInfo> Handle(GetBatchTemplateRequest request, CancellationToken cancellationToken)
		{
			// As in the list, only a template whose Key matches a batch upload permission of the
			// user's default role is given; any other key gives null, as a missing one does.
			if (!request.User.DefaultRole.BatchUploadPermissions.Any(x => x.UniqueId == request.TemplateKey))
				return Task.FromResult<BatchUploadInfo>(null);
			return Repo.GetBatch(request.TemplateKey);
		}

	}

	public class GenerateSpreadsheetRequest : IRequest<byte[]>
	{
		public string TemplateKey { get; set; }
		public string FormModelKey { get; set; }
		public EntityManager Manager { get; set; }
		/// <summary>
		/// Both properties read through Manager on each access, so Manager must be set first or
		/// they throw NullReferenceException.
		/// </summary>
		public string LocalUserTime => Manager.UserLocalTime;
		public UserInfo User => Manager.CurrentUser;

	}

	public class ImportExcelFileRequest : IRequest<List<Dictionary<string, object>>>
	{
		public string TemplateKey { get; set; }
		public string FilePath { get; set; }
		public EntityManager Manager { get; set; }
		public string LocalUserTime => Manager.UserLocalTime;
		public UserInfo User => Manager.CurrentUser;

	}

	public class GetBatchTemplatesRequest : IRequest<System.Collections.Generic.IEnumerable<BatchUploadInfo>>
	{
		public UserInfo User { get; set; }
	}

	public class GetBatchTemplateRequest : IRequest<BatchUploadInfo>
	{
		public string TemplateKey { get; set; }
		public UserInfo User { get; set; }
	}

	public class SubmitBatchRequest : IRequest<List<object>>
	{
		public string FormModelKey { get; set; }
		public List<Newtonsoft.Json.Linq.JObject> Items { get; set; }
		public EntityManager Manager { get; set; }
		public string LocalUserTime => Manager.UserLocalTime;
		public UserInfo User => Manager.CurrentUser;
	}

	public class ModelFieldInfoTemplate : ModelFieldInfo
	{
		public override string ToString()
		{
			return $"{Caption} ({FieldName}) Required: {IsRequired}";
		}

		/// <summary>
		/// Keys compare case-insensitively, so "Code" and "code" name the same nested field.
		/// </summary>
		public Dictionary<string, ModelFieldInfoTemplate> ModelFields { get; set; } = new Dictionary<string, ModelFieldInfoTemplate>(StringComparer.OrdinalIgnoreCase);

		public BatchUploadField GridColumn { get; set; }

		public string FieldName { get; set; }

		public string Caption { get; set; }

		public ALDANIX.Business.DataRequest.DataRequest DataRequest { get; set; }

		public IEnumerable<object> SearchData { get; set; }

		public Type SearchRecordType { get; set; }

		/// <summary>
		/// This hides the base IsRequired, so a caller holding a ModelFieldInfo reference gets the
		/// base value instead.
		/// </summary>
		new public bool IsRequired
		{
			get
			{
				// Null rules mean not required; otherwise a rule Type must equal "required"
				// exactly, since == is case-sensitive.
				if (ValidationRules == null)
					return false;
				if (ValidationRules.Any(rule => rule.Type == "required"))
					return true;
				return false;
			}
		}
	}
}
