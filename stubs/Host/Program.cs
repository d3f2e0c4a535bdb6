// The start on the Android stand-in (stubs/Android), standing in for the device's launcher and touch
// screen: opens the app's activity marked MainLauncher = true and reads typed commands (see README).
using System.Reflection;
using System.Text;
using Android.App;
using Android.Content;
using Android.StandIn;
using Android.Views;
using Android.Widget;

// Loads the app assembly, launches it, then reads console lines until input ends or quit,
// splitting each on spaces and dispatching on the first word, mostly through Device.Run. An
// exception from any command, such as a missing argument or a number that does not parse, is
// printed as an error line and the loop goes on. Screen and Dump print the dialog or activity on
// top, then each view that has an id, depth first, with list rows by index.
var app = Assembly.Load("ES4HV");
Device.Launch(app);
Console.WriteLine("ES4HV started. Commands: screen, tap ID, pick LISTID N, type ID TEXT, back, start ACTIVITY, gps LAT LON SPEED_M_S, broadcast ACTION, audio, wait MS, quit");

string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    try
    {
        switch (words[0])
        {
            case "screen":
                Device.Run(() => Console.Write(Screen()));
                break;
            case "tap" when words[1] == "notification":
                Device.Run(() => Device.Notification.ContentIntent.Send());
                break;
            case "tap":
                Device.Run(() => Device.FindView(words[1]).PerformClick());
                break;
            case "pick":
                Device.Run(() => Device.Pick(words[1], int.Parse(words[2])));
                break;
            case "type":
                Device.Run(() => ((TextView)Device.FindView(words[1])).Text = string.Join(" ", words.Skip(2)));
                break;
            case "back":
                Device.Back();
                Device.Run(() => { });
                break;
            case "start":
                Device.Run(() => Application.Context.StartActivity(new Intent(Application.Context, app.GetTypes().First(t => t.Name == words[1]))));
                break;
            case "gps":
                Device.Gps(double.Parse(words[1]), double.Parse(words[2]), float.Parse(words[3]));
                Device.Run(() => { });
                break;
            case "broadcast":
                Application.Context.SendBroadcast(new Intent(words[1]));
                Device.Run(() => { });
                break;
            case "audio":
                lock (Device.Tracks)
                    for (int i = 0; i < Device.Tracks.Count; i++)
                        Console.WriteLine($"track {i}: {Device.Tracks[i].PlayState.ToString().ToLower()} rate {Device.Tracks[i].PlaybackRate} volume {Device.Tracks[i].Volume:F2}");
                break;
            case "wait":
                Thread.Sleep(int.Parse(words[1]));
                break;
            case "quit":
                return;
            default:
                Console.WriteLine("?");
                break;
        }
    }
    catch (Exception e)
    {
        Console.WriteLine("error: " + e.Message);
    }
}

static string Screen()
{
    var text = new StringBuilder();
    var dialog = Device.Dialogs.LastOrDefault();
    text.AppendLine(dialog != null ? "dialog " + dialog.GetType().Name : "activity " + Device.Top?.GetType().Name + (Device.Top?.Title != null ? " \"" + Device.Top.Title + "\"" : ""));
    Dump(Device.TopWindow, text);
    if (Device.Notification != null)
        text.AppendLine($"notification \"{Device.Notification.ContentTitle}\" \"{Device.Notification.ContentText}\"");
    return text.ToString();
}

static void Dump(View view, StringBuilder text)
{
    if (view == null) return;
    if (view.Id != View.NoId)
    {
        text.Append($"  {Device.ResourceName("Id", view.Id)} {view.GetType().Name}");
        if (view is TextView textView) text.Append($" \"{textView.Text?.Replace("\n", " | ")}\"");
        if (view.Visibility != ViewStates.Visible) text.Append(" " + view.Visibility.ToString().ToLower());
        text.AppendLine();
        if (view is ListView list && list.Adapter != null)
            for (int i = 0; i < list.Adapter.Count; i++)
                text.AppendLine($"    {i}: {(list.Adapter.GetView(i, null, list) as TextView)?.Text.Replace("\n", " ")}");
    }
    if (view is ViewGroup group)
        for (int i = 0; i < group.ChildCount; i++)
            Dump(group.GetChildAt(i), text);
}
