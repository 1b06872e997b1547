/*
 * Gives repositories twelve events around adding, deleting and updating a record. Each action has
 * a before and an after form, and each of those comes in a plain and an Async-named form. A
 * derived repository calls the matching protected Raise method at each stage. Each Raise method
 * packs the session user, the entity name and the record into one EntityEventArg and hands it to
 * the subscribers. Any exception from building that argument or from a handler is caught and
 * dropped, so raising an event in these methods never stops the calling operation.
 */
using System;
using System.Threading.Tasks;
using ALDANIX.Business;
using ALDANIX.Business.Entity;
using ALDANIX.Business.EventArgs;


namespace ALDANIX.Repository.quaroMex
{
	public abstract class RepositoryEvents
	{
		/// <summary>
		/// Read again on every access, so each event carries the session user at the moment of
		/// raising, not at construction.
		/// </summary>
		private UserInfo CurrentUser => SessionManager.CurrentUser;

		public event EventHandler<EntityEventArg>? BeforeAdd;
		public event EventHandler<EntityEventArg>? AfterAdd;
		/// <summary>
		/// Despite the name, only AfterAddAsync is dispatched to the thread pool; the other
		/// Async-named events are invoked synchronously on the caller's thread like the plain ones.
		/// </summary>
		public event EventHandler<EntityEventArg>? BeforeAddAsync;
		public event EventHandler<EntityEventArg>? AfterAddAsync;

		public event EventHandler<EntityEventArg>? BeforeDelete;
		public event EventHandler<EntityEventArg>? AfterDelete;
		public event EventHandler<EntityEventArg>? BeforeDeleteAsync;
		public event EventHandler<EntityEventArg>? AfterDeleteAsync;

		public event EventHandler<EntityEventArg>? BeforeUpdate;
		public event EventHandler<EntityEventArg>? AfterUpdate;
		public event EventHandler<EntityEventArg>? BeforeUpdateAsync;
		public event EventHandler<EntityEventArg>? AfterUpdateAsync;

		protected virtual void RaiseBeforeAddEvent(string entityName, Business.Entity.EntityRecord item)
		{
			// Handlers run in subscription order on the caller's thread; a handler that throws
			// ends the invocation for the handlers after it, and the exception goes no further
			// than this catch.
			try
			{
				EntityEventArg entityEvents = new EntityEventArg(CurrentUser, entityName, item);
				BeforeAdd?.Invoke(this, entityEvents);
			}
			catch
			{
			}
		}

		protected virtual void RaiseAfterAddEvent(string entityName, Business.Entity.EntityRecord item)
		{
			try
			{
				EntityEventArg entityEvents = new EntityEventArg(CurrentUser, entityName, item);
				AfterAdd?.Invoke(this, entityEvents);
			}
			catch
			{
			}
		}

		protected virtual void RaiseBeforeAddAsyncEvent(string entityName, Business.Entity.EntityRecord item)
		{
			try
			{
				EntityEventArg entityEvents = new EntityEventArg(CurrentUser, entityName, item);
				BeforeAddAsync?.Invoke(this, entityEvents);
			}
			catch
			{
			}
		}

		protected virtual void RaiseAfterAddAsyncEvent(string entityName, Business.Entity.EntityRecord item)
		{
			try
			{
				// The argument, user included, is built on the calling thread before dispatch, so
				// it reflects the session at raise time even though handlers run later.
				var user = SessionManager.CurrentUser;
				EntityEventArg entityEvents = new EntityEventArg(user, entityName, item);
				if (AfterAddAsync != null)
				{
					// The task is not awaited: this method returns before handlers finish, and an
					// exception from a handler lands on the task rather than in the catch below.
					Task.Run(() =>
					{
						AfterAddAsync(this, entityEvents);
					});
				}
			}
			catch
			{
			}
		}

		protected virtual void RaiseBeforeDeleteEvent(string entityName, Business.Entity.EntityRecord item)
		{
			try
			{
				EntityEventArg entityEvents = new EntityEventArg(CurrentUser, entityName, item);
				BeforeDelete?.Invoke(this, entityEvents);
			}
			catch
			{
			}
		}

		protected virtual void RaiseAfterDeleteEvent(string entityName, Business.Entity.EntityRecord item)
		{
			try
			{
				EntityEventArg entityEvents = new EntityEventArg(CurrentUser, entityName, item);
				AfterDelete?.Invoke(this, entityEvents);
			}
			catch
			{
			}
		}

		protected virtual void RaiseBeforeDeleteAsyncEvent(string entityName, Business.Entity.EntityRecord item)
		{
			try
			{
				EntityEventArg entityEvents = new EntityEventArg(CurrentUser, entityName, item);
				BeforeDeleteAsync?.Invoke(this, entityEvents);
			}
			catch
			{
			}
		}

		protected virtual void RaiseAfterDeleteAsyncEvent(string entityName, Business.Entity.EntityRecord item)
		{
			try
			{
				EntityEventArg entityEvents = new EntityEventArg(CurrentUser, entityName, item);
				AfterDeleteAsync?.Invoke(this, entityEvents);
			}
			catch
			{
			}
		}

		protected virtual void RaiseBeforeUpdateEvent(string entityName, Business.Entity.EntityRecord item)
		{
			try
			{
				EntityEventArg entityEvents = new EntityEventArg(CurrentUser, entityName, item);
				BeforeUpdate?.Invoke(this, entityEvents);
			}
			catch
			{
			}
		}

		protected virtual void RaiseAfterUpdateEvent(string entityName, Business.Entity.EntityRecord item)
		{
			try
			{
				EntityEventArg entityEvents = new EntityEventArg(CurrentUser, entityName, item);
				AfterUpdate?.Invoke(this, entityEvents);
			}
			catch
			{
			}
		}

		protected virtual void RaiseBeforeUpdateAsyncEvent(string entityName, Business.Entity.EntityRecord item)
		{
			try
			{
				EntityEventArg entityEvents = new EntityEventArg(CurrentUser, entityName, item);
				BeforeUpdateAsync?.Invoke(this, entityEvents);
			}
			catch
			{
			}
		}

		protected virtual void RaiseAfterUpdateAsyncEvent(string entityName, Business.Entity.EntityRecord item)
		{
			try
			{
				EntityEventArg entityEvents = new EntityEventArg(CurrentUser, entityName, item);
				AfterUpdateAsync?.Invoke(this, entityEvents);
			}
			catch
			{
			}
		}



	}
}
