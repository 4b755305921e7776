// Stand-in for the phone (a console program that runs the app):
//   dotnet run --project stubs/Device [--data DIR] [--server URL]
// prints the screen, then runs one command a line from stdin (tap, type, enter, longpress, swipe,
// answer, pick, open, go, notify, back, wait, screen) and prints the screen again, until quit or EOF.
using System;
using Android.App;

namespace BeldaTra.Device
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string data = ".device", server = null;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--data") data = args[++i];
                else if (args[i] == "--server") server = args[++i];
            }
            // stdout is the screen. The app's own Console output and each crash in full go to stderr
            // (the phone's log); the screen shows the crash's message.
            var screen = Console.Out;
            Console.SetOut(Console.Error);
            DeviceHost.UnhandledException += e => Console.Error.WriteLine(e);
            using (var phone = Phone.Start(data, server))
            {
                screen.WriteLine(phone.Screen());
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0) continue;
                    if (line == "quit") break;
                    screen.WriteLine(phone.Run(line));
                }
            }
            return 0;
        }
    }
}
