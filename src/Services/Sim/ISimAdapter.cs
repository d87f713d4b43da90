namespace DradeTo.App.Services.Sim;

/// <summary>
/// A link to a simulator. Its events come from the adapter's own thread: OnSample about once a
/// second, OnStatus when the simulator answers, OnError when it can't be reached.
/// </summary>
public interface ISimAdapter
{
    event Action<SimSnapshot> OnSample;
    event Action<string> OnStatus;
    event Action<string> OnError;
    void Connect();
    void Disconnect();
}
