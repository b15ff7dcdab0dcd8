using Rennetor.Server.Data;
using Rennetor.Shared.Models;

namespace Rennetor.Server.Services;

public class BookingReminderService
{
    private readonly DatabaseService _db;
    private System.Threading.Timer? _timer;

    /// <summary>Fires a notification reminder (within the short lead window).</summary>
    public event Action<Booking>? BookingReminder;
    /// <summary>Fires a screen warning for the client on the booked computer.
    /// The bool is true when the booking has already started (stronger warning).</summary>
    public event Action<int, Booking, bool>? BookingWarningForPc;

    public BookingReminderService(DatabaseService db)
    {
        _db = db;
    }

    /// <summary>
    /// A warningMinutes of zero or less disables both per-PC screen warnings but not the 30-minute
    /// reminder.
    /// </summary>
    public void Start(int warningMinutes = 60)
    {
        // First check runs 30 seconds after start, then every minute, so each event fires again on
        // every tick for as long as a booking qualifies.
        _timer = new System.Threading.Timer(_ => Check(warningMinutes), null,
            TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(1));
    }

    public void Stop() => _timer?.Dispose();

    private void Check(int warningMinutes)
    {
        try
        {
            // 30-minute notification reminder
            var upcoming = _db.GetUpcomingBookingsForPc(30);
            foreach (var booking in upcoming)
                BookingReminder?.Invoke(booking);

            // Screen warning to the booked PC client
            if (warningMinutes > 0)
            {
                // Bookings with no assigned computer (number zero or less) have no client to warn.
                var soonForPc = _db.GetUpcomingBookingsForPc(warningMinutes)
                    .Where(b => b.ComputerNumber > 0);
                foreach (var booking in soonForPc)
                    BookingWarningForPc?.Invoke(booking.ComputerNumber, booking, false);
            }

            // Strong warning for bookings that have already started on their PC
            // (catches reservations created after the warning window).
            if (warningMinutes > 0)
            {
                // Active bookings get the started flag every minute, including ones created too
                // late to fall inside the warning window.
                var active = _db.GetActiveBookings()
                    .Where(b => b.ComputerNumber > 0);
                foreach (var booking in active)
                    BookingWarningForPc?.Invoke(booking.ComputerNumber, booking, true);
            }
        }
        catch { }
    }
}
