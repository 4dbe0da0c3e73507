/*
 * Carries one validation outcome and its message. The message-only constructor always marks a
 * failure, and Passed and Failed each compare State, so any other state makes both false.
 */
namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public class ValidationResult
    {
        public bool Passed => this.State == ValidationState.Passed;

        public bool Failed => this.State == ValidationState.Failed;

        public ValidationState State { get; }

        public string ErrorMessage { get; }

        public ValidationResult(string errorMessage)
        {
            this.ErrorMessage = errorMessage;
            this.State = ValidationState.Failed;
        }

        public ValidationResult(ValidationState result, string errorMessage = "")
        {
            this.State = result;
            this.ErrorMessage = errorMessage;
        }
    }
}
