/*
 * Names the two kinds of change a booking can undergo.
 */
namespace Rennetor.Server.Services
{
    public enum BookingMutationAction
    {
        Edit,
        Cancel
    }
}
