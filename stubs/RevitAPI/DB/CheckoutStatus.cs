// Stand-in for Revit's API (host not available here): who holds an element of a workshared model.
namespace Autodesk.Revit.DB
{
    public enum CheckoutStatus
    {
        OwnedByCurrentUser = 0,
        OwnedByOtherUser = 1,
        NotOwned = 2
    }
}
