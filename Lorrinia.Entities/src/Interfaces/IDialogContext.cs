/*
 * Describes a dialog's two buttons, with their text, commands and visibility, and a
 * DialogStepsContext for step content. Button texts and commands are nullable, so either button
 * may be left unset.
 */
using System.Windows.Input;
using Lorrinia.Entities.DTOs;

namespace Lorrinia.Entities.Interfaces
{
    public interface IDialogContext
    {
        public string? PrimaryButtonText { get; set; }
        public string? SecondaryButtonText { get; set; }

        public ICommand? PrimaryButtonCommand { get; set; }
        public ICommand? SecondaryButtonCommand { get; set; }

        public DialogStepsContext? StepsContext { get; set; }

        public bool IsPrimaryBtnVisible { get; set; }
        public bool IsSecondaryBtnVisible { get; set; }

        public bool Step { get; set; }
    }
}
