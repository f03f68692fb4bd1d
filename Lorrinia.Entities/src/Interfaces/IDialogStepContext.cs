/*
 * One dialog step's read-only title and message, either of which may be null.
 */
namespace Lorrinia.Entities.Interfaces
{
    public interface IDialogStepContext
    {
        public string? Title { get; }
        public string? Message { get; }
    }
}
