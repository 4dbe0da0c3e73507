namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Results pile up across validations until Reset clears them.
    /// </summary>
    public abstract class ValidatorBase : IValidator
    {
        protected readonly List<ValidationResult> validationResults;

        protected ValidatorBase()
        {
            this.validationResults = new List<ValidationResult>();
        }

        /// <summary>
        /// Adds a validation error with the message
        /// </summary>
        protected void AddError(string message)
        {
            this.validationResults.Add(new ValidationResult(message));
        }

        /// <summary>
        /// Get the first failed result
        /// </summary>
        /// <returns>The first failed result, or a default success</returns>
        public ValidationResult Result()
        {
            // Returns the earliest failure in the order added. If there is none, it returns a new
            // Passed result with an empty message.
            return this.validationResults
                .Where(x => x.Failed).DefaultIfEmpty(new ValidationResult(ValidationState.Passed))
                .First();
        }

        /// <summary>
        /// Throws with only the first failure's message; later failures are not reported.
        /// </summary>
        public void ThrowIfFailed()
        {
            var failedResult = this.Result();
            if (failedResult.Failed)
            {
                throw new ValidatorException(failedResult.ErrorMessage);
            }
        }

        /// <summary>
        /// Resets the list of results
        /// </summary>
        public void Reset()
        {
            this.validationResults.Clear();
        }
    }
}
