/*
 * Adds validation state, a PrimaryButtonRequested event and a RequestPrimaryButton method to a
 * dialog step; since it is IDisposable, its owner must dispose it.
 */
using System;

namespace Lorrinia.Entities.Interfaces
{
    public interface IValidatableDialogStepContext : IDialogStepContext, IDisposable
    {
        public event EventHandler? PrimaryButtonRequested;

        public bool HasValidationError { get; }

        public string? ValidationErrorMessage { get; }

        public bool IsCodeValid { get; }

        public void RequestPrimaryButton();
    }
}
