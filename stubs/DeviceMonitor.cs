// Stand-in for the hardware control device (foot pedal / remote) that sends commands to the live page.
// It raises DeviceCommand commands from the lines a run types on standard input: ScrollUp, ScrollDown or Refresh.
public sealed class StubDeviceMonitor : IDeviceMonitor
{
    private event Action<DeviceCommand>? Command;
    private int _reading;

    public void SubscribeDeviceChanged(Action<DeviceCommand> handler)
    {
        Command += handler;
        if (Interlocked.Exchange(ref _reading, 1) == 0)
            _ = Task.Run(ReadCommandsAsync);
    }

    public void UnsubscribeDeviceChanged(Action<DeviceCommand> handler) => Command -= handler;

    public void Raise(DeviceCommand command) => Command?.Invoke(command);

    private async Task ReadCommandsAsync()
    {
        while (await Console.In.ReadLineAsync() is { } line)
        {
            if (Enum.TryParse<DeviceCommand>(line.Trim(), true, out var command))
                Raise(command);
        }
    }
}
