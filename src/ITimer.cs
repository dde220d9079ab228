using System.Collections.Generic;

interface ITimer
{
    // key and when
    bool Press(string key, double t);

    List<Item> Upcoming(double now, int count, double keepPast);
    void Reset();
    bool Active();
    /// <summary>
    /// This is null when the clock has not started.
    /// </summary>
    double? StartedAt();       // when the clock started

    /// <summary>
    /// What Dump returns is meant to be passed back to Restore.
    /// </summary>
    Dictionary<string, object> Dump();   // persistence: resume after a restart
    void Restore(Dictionary<string, object> s);
}
