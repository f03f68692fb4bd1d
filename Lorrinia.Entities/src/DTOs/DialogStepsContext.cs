using Lorrinia.Entities.Interfaces;

namespace Lorrinia.Entities.DTOs
{
    /// <summary>
    /// A dialog's first step, and the optional second step that validates a code.
    /// </summary>
    public class DialogStepsContext
    {
        public IDialogStepContext? FirstStep { get; set; }
        public IValidatableDialogStepContext? SecondStep { get; set; }
    }
}
