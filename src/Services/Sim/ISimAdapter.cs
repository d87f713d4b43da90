namespace DradeTo.App.Services.Sim;

public interface ISimAdapter
{
    event Action<SimSnapshot> OnSample;
    event Action<string> OnStatus;
    event Action<string> OnError;
    void Connect();
    void Disconnect();
}
