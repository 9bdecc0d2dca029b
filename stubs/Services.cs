// Stand-ins for the analytics and ad services, which are not rebuilt: each prints what it is given.
using System;

public class EventTracker
{
    public static EventTracker Instance { get; } = new EventTracker();
    public void pSetEventStr(string name) => Console.WriteLine($"event: {name}");
}

/// <summary>The same tracker under the name LevelController uses.</summary>
public class hD7379He94326479YEBkYtMVuScc : EventTracker { }

/// <summary>Ad placements: shows no ad.</summary>
public class MZOLLJfoT4532IU9603pSV9353Wd
{
    public static MZOLLJfoT4532IU9603pSV9353Wd Instance { get; } = new MZOLLJfoT4532IU9603pSV9353Wd();
    public void Show(string placement) => Console.WriteLine($"ad: {placement}");
}
