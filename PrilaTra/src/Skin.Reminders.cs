using PrilaTra.Core;

namespace PrilaTra;

/// <summary>
/// A coming programme of the playing channel, the name of the Task Scheduler task that reminds of
/// it, its row label, the text the reminder shows, and whether that task is booked.
/// </summary>
internal sealed record ProgrammeBooking(EpgProgramme Programme, string Name, string Label, string Text, bool Booked);

internal sealed partial class Skin
{
    // The Task Scheduler connection, its root folder and the user the tasks run as, made on first
    // use and kept for the session.
    object? reminderService, reminderFolder;
    string reminderUser = "";
    // The reminders sheet lists these for reminderItem, the channel they were read for.
    List<ProgrammeBooking> reminders = [];
    object? reminderItem;

    /// <summary>
    /// The player's reminders: the guide is loaded as for the guide action, then the playing
    /// channel's coming programmes open in the options sheet, each marked when its task is booked.
    /// </summary>
    async void OpenReminders()
    {
        string account = Selected;
        object? item = PlayingItem;
        if (item == null || !Access(account)) return;
        if (!await Host.PrepareGuideAsync() || account != Selected || item != PlayingItem || Field(window, "_epgGuide") is not { } guide)
        {
            Message(L("No programme guide is available for this playlist.", "راهنمای برنامه برای این پلی‌لیست در دسترس نیست."));
            return;
        }
        // The guide is read in the library's mapping and offset, as the guide window reads it.
        var library = Prop(State, "SelectedLibrary");
        var mapped = Prop(library, "GuideMappings") is IDictionary<string, string> mappings ? mappings.GetValueOrDefaultCompat(Txt(item, "Id")) : null;
        var now = DateTimeOffset.Now;
        var coming = ProgrammeReminder.Coming(Items(Call(guide, "GetProgrammes", item, now, now.AddDays(1), mapped, Convert.ToInt32(Prop(library, "GuideOffsetMinutes")))).OfType<EpgProgramme>(), now);
        try
        {
            reminderService ??= ProgrammeReminder.Connect();
            reminderFolder ??= (object)((dynamic)reminderService).GetFolder("\\");
            if (reminderUser == "") reminderUser = System.Security.Principal.WindowsIdentity.GetCurrent().User!.Value;
            reminders = coming.Select(p =>
            {
                string name = ProgrammeReminder.Name(reminderUser, account, Txt(item, "Id"), p.Start);
                return new ProgrammeBooking(p, name, p.Start.ToLocalTime().ToString("ddd HH:mm") + "   " + p.Title,
                    Txt(item, "Name") + " · " + p.Start.ToLocalTime().ToString("HH:mm") + " · " + p.Title, ProgrammeReminder.Exists(reminderFolder, name));
            }).ToList();
        }
        catch (Exception ex)
        {
            // Without the Task Scheduler (another system, a stopped service, a refused
            // connection) there is nothing to book on.
            Hook.Log("REMINDERS " + ex.GetBaseException().GetType().Name);
            Message(L("Programme reminders need the Windows Task Scheduler, which is not available.", "یادآوری برنامه‌ها به زمان‌بند ویندوز نیاز دارد که در دسترس نیست."));
            return;
        }
        reminderItem = item;
        OpenTools("reminders");
    }

    /// <summary>
    /// Books the programme's reminder, or cancels the booked one. A refusal, such as a programme
    /// that started meanwhile, is shown in the sheet and leaves the row as it was.
    /// </summary>
    void ToggleReminder(ProgrammeBooking booking)
    {
        int index = reminders.IndexOf(booking);
        if (index < 0 || reminderService == null || reminderFolder == null) return;
        try
        {
            if (booking.Booked) ((dynamic)reminderFolder).DeleteTask(booking.Name, 0);
            else ProgrammeReminder.Set(reminderService, reminderFolder, booking.Name, reminderUser, booking.Text, booking.Programme.Start);
            reminders[index] = booking with { Booked = !booking.Booked };
            playerMessage = booking.Booked ? L("Reminder cancelled.", "یادآوری لغو شد.") : L("You will be reminded a minute before it starts.", "یک دقیقه پیش از شروع یادآوری می‌شود.");
        }
        catch (Exception ex)
        {
            playerMessage = L("The reminder could not be changed: ", "یادآوری تغییر نکرد: ") + ex.GetBaseException().GetType().Name;
        }
    }
}
