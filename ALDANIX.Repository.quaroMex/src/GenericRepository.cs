using ALDANIX.Business.Entity;

namespace ALDANIX.Repository.quaroMex
{
	/// <summary>
	/// A repository as the plug-ins see it: its adds and updates raise the RepositoryEvents events.
	/// </summary>
	public abstract class GenericRepository<T> : RepositoryEvents where T : EntityRecord
	{
		public abstract T Update(T item);
	}
}
