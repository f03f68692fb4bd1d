/*
 * Carries the page navigated to, of any page type T, read-only after construction.
 */
namespace Lorrinia.Entities.EventArgs
{
    public class PageChangedEventArgs<T> : System.EventArgs
    {
        public PageChangedEventArgs(T newPage)
        {
            NewPage = newPage;
        }

        public T NewPage { get; }
    }
}
