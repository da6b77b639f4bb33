using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TalmeRix;

/// <summary>
/// One row of the server list. The status fields raise PropertyChanged because the UDP query
/// fills them after the row is on screen.
/// </summary>
public sealed class ServerViewModel(ServerEntry entry, string origin) : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public ServerEntry Entry { get; } = entry;
    public string Origin { get; } = origin;
    public string Status { get; set { field = value; Changed(); } } = "";
    public string Players { get; set { field = value; Changed(); } } = "";
    public string Map { get; set { field = value; Changed(); } } = "";
    public string Ping { get; set { field = value; Changed(); } } = "";

    private void Changed([CallerMemberName] string name = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
