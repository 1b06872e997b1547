/*
 * Gathers batch validation errors so that separate checks can be merged and then tagged with the
 * field they concern.
 */
using System.Collections.Generic;
using System.Linq;

namespace LabWebPortalCore.Handlers
{
    public class BatchValidationContext
    {
        public List<BatchValidationError> Errors { get; protected set; }

        public BatchValidationContext()
        {
            Errors = new List<BatchValidationError>();
        }

        public void Add(BatchValidationError error)
        {
            Errors.Add(error);
        }

        /// <summary>
        /// Copies the other context's error references, so a later ForField call here also changes
        /// FieldName on those same objects.
        /// </summary>
        public void Include(BatchValidationContext context)
        {
            Errors.AddRange(context.Errors);
        }

        public bool HasErrors()
        {
            return Errors.Any();
        }

        /// <summary>
        /// Overwrites FieldName on every error gathered so far, including merged ones, and returns
        /// this for chaining.
        /// </summary>
        public BatchValidationContext ForField(string fieldName)
        {
            if (HasErrors())
            {
                Errors.ForEach(e =>
                {
                    e.ForField(fieldName);
                });
            }
            return this;
        }

    }
}
