// Stand-in for the analytics SDK: it queues the events and prints them when submitted; it sends nothing.
using System;
using System.Collections.Generic;

public static class GA
{
    public static class SettingsGA
    {
        public static string Build;
        public static string CustomArea;
    }

    public static class API
    {
        public static class Design
        {
            public static void NewEvent(string eventName)
            {
                GA_Queue.Add(eventName);
            }

            /// <summary>
            /// The value is folded into the event's name string here, whereas the real SDK sends it
            /// as a separate value.
            /// </summary>
            public static void NewEvent(string eventName, float value)
            {
                GA_Queue.Add(eventName + "=" + value);
            }
        }
    }
}

public static class GA_Queue
{
    static readonly List<string> _events = new List<string>();

    internal static void Add(string designEvent)
    {
        lock (_events) _events.Add(designEvent);
    }

    public static void ForceSubmit()
    {
        lock (_events)
        {
            Console.WriteLine("Analytics (build " + GA.SettingsGA.Build + ", area " + GA.SettingsGA.CustomArea + "): " + string.Join(", ", _events));
            _events.Clear();
        }
    }
}
