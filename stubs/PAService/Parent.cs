// Stand-in for the helper's parent, the monitoring service's process on Windows: it creates the named
// memory map and events, starts the helper, waits for GO <pid>, then sends each line of its input as a
// command and asks for that command's result. Named maps and events exist only on Windows.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Threading;

namespace PAService
{
    public static class Parent
    {
        private const int MapSize = 65536;

        public static void Run(Service service, string helperPath)
        {
            string name = $"PAService-{Environment.ProcessId}";
            using MemoryMappedFile map = MemoryMappedFile.CreateNew(name + "-map", MapSize);
            using MemoryMappedViewAccessor view = map.CreateViewAccessor();
            EventWaitHandle okToSend = new EventWaitHandle(false, EventResetMode.AutoReset, name + "-send");
            EventWaitHandle okToRecv = new EventWaitHandle(false, EventResetMode.AutoReset, name + "-recv");
            EventWaitHandle shuttingDown = new EventWaitHandle(false, EventResetMode.AutoReset, name + "-down");

            // the helper's 16 arguments, in Program.Main's order
            ProcessStartInfo start = new ProcessStartInfo(helperPath);
            foreach (string arg in new[] { "http://127.0.0.1", service.Port.ToString(), MapSize.ToString(), name + "-map", name + "-send",
                name + "-recv", name + "-down", Environment.ProcessId.ToString(), "D", Path.GetFullPath("PAHelper.log"), "0", "0", "0", "", "0", "0" })
                start.ArgumentList.Add(arg);
            Process helper = Process.Start(start);

            string go = $"GO {helper.Id}";
            while (!Read(view).StartsWith(go))
            {
                if (helper.HasExited)
                    return;
                Thread.Sleep(100);
            }
            Console.WriteLine(go);

            string command;
            while ((command = Console.ReadLine()) != null)
            {
                uint key = Send(view, okToSend, okToRecv, command);
                uint result;
                // 0xFFFFFFFF: still running; RETCODE is spaced as the helper splits it
                while ((result = Send(view, okToSend, okToRecv, $"RETCODE {helper.Id} |{key}")) == 0xFFFFFFFF)
                    Thread.Sleep(500);
                Console.WriteLine($"{command}: key {key}, result 0x{result:X8}");
            }
        }

        private static string Read(MemoryMappedViewAccessor view)
        {
            byte[] buffer = new byte[MapSize];
            view.ReadArray(0, buffer, 0, MapSize);
            return Encoding.Unicode.GetString(buffer).TrimEnd('\0');
        }

        // clears the map, writes the command, lets the helper take it and returns its 4-byte answer
        private static uint Send(MemoryMappedViewAccessor view, EventWaitHandle okToSend, EventWaitHandle okToRecv, string command)
        {
            view.WriteArray(0, new byte[MapSize], 0, MapSize);
            byte[] bytes = Encoding.Unicode.GetBytes(command + "\0");
            view.WriteArray(0, bytes, 0, bytes.Length);
            okToSend.Set();
            okToRecv.WaitOne();
            return view.ReadUInt32(0);
        }
    }
}
