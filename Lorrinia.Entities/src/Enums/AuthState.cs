/*
 * Three authentication states; None is zero and so the default.
 */
namespace Lorrinia.Entities.Enums
{
    public enum AuthState
    {
        None,
        Pending,
        Ok
    }
}
