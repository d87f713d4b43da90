namespace DradeTo.App.Services.Sim;

public class MsfsSimConnectAdapter : ISimAdapter
{
    public event Action<SimSnapshot>? OnSample;
    public event Action<string>? OnStatus;
    public event Action<string>? OnError;
    public void Connect() => throw new NotImplementedException();
    public void Disconnect() { }
}
