/*
 * Stores comments attached to other entities by entity name and key, indexed on both. Before each
 * save it stamps the modified time on existing comments and rewrites the attached entity without
 * journaling. After each save it recounts that entity's comments and, in the background, emails
 * the configured notification address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using ALDANIX.Business;
using ALDANIX.Business.DataRequest;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Request;
using ALDANIX.Repository.quaroMex.Extension;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace ALDANIX.Repository.quaroMex
{
	public class CommentRepository : Repository<CommentInfo>
	{
		protected override int PriorityOfSync => 900;

		private LoginPageRepository LoginPageRepo => Services.GetRequiredService<LoginPageRepository>();
		private ExtensionService Extensions => Services.GetService<ExtensionService>();

		protected override void AfterStartup()
		{
			AddIndex(nameof(CommentInfo.AttachedToEntity));
			AddIndex(nameof(CommentInfo.AttachedToKey));
		}

		protected override void BeforeAddOrUpdate(CommentInfo item, UserInfo user, out bool cancel)
		{
			// A non-empty key marks an update, so new comments get no modified time here.
			if (!string.IsNullOrEmpty(item.Key))
				item.LastModified = DateTime.UtcNow;

			if (!string.IsNullOrEmpty(item.AttachedToEntity) && !string.IsNullOrEmpty(item.AttachedToKey))
			{
				var entity = Entities.Get(item.AttachedToEntity, item.AttachedToKey);
				//TestOrder e' cached in PendingOrder, so if I would like to audit TestOrder i have to call pendingOrder repository instance. So this change is for this special case only.
				if (entity == null && item.AttachedToEntity == "TestOrder")
					entity = Entities.Get("PendingOrder", item.AttachedToKey);
				Entities.AddOrUpdateNoJournal(item.AttachedToEntity, entity);
			}
			cancel = false;
		}

		protected override void AfterAddOrUpdate(CommentInfo item, UserInfo user, out bool canJournalize)
		{
			// Runs after the save, so the new comment is included in the count.
			AdjustCommentCount(item);

			// Fire and forget: the save and journaling go ahead without waiting for the email.
			Task.Run(() => SendNotification(item, user));

			canJournalize = true;
		}

		private async Task SendNotification(CommentInfo comment, UserInfo user)
		{
			var login = LoginPageRepo.Get();

			if (string.IsNullOrEmpty(login.CommentNotificationEmail)) return;
			if (user == null) return;

			var jo = new JObject();
			if (user != null) jo = JObject.FromObject(user);

			// The template sees the user's properties at the top level plus the full comment and
			// user as nested objects.
			jo.Add("comment", JObject.FromObject(comment));
			jo.Add("user", JObject.FromObject(user));

			var request = new EmailSendRequest()
			{
				Subject = Settings.ClientCode + ": New Comment",
				Template = "NewCommentEmail." + Settings.ClientCode + ".txt",
				ToEmail = login.CommentNotificationEmail,
				ToFull = login.CommentNotificationEmail,
				Parameters = jo.ToObject<Dictionary<string, object>>()
			};

			await Extensions.SendEmail(request, default).ConfigureAwait(false);
		}

		/// <summary>
		///  Update entities with comment count.
		/// </summary>
		private void AdjustCommentCount(CommentInfo item)
		{
			var entity = Entities.Get(item.AttachedToEntity, item.AttachedToKey);
			if (entity == null)
				return;
			// Counts every comment with the same attached key, whatever the entity name; e.g.
			// three stored comments on key K set CommentsCount to 3.
			entity.CommentsCount = Where(x => x.AttachedToKey == item.AttachedToKey).Count();
			Entities.AddOrUpdateNoJournal(item.AttachedToEntity, entity);
		}
	}
}
