using System.ComponentModel;

namespace ObriNix.Windows.Models;

/// <summary>
/// One entry of the server box. Detail changes in place while the box shows it (latency), so it
/// notifies.
/// </summary>
public sealed class ServerChoice : INotifyPropertyChanged
{
    private string _detail;

    public ServerChoice(string mode, string id, string name, string detail)
    {
        Mode = mode;
        Id = id;
        Name = name;
        _detail = detail;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Mode { get; }
    public string Id { get; }
    public string Name { get; }

    public string Detail
    {
        get => _detail;
        set
        {
            if (_detail == value) return;
            _detail = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Detail)));
        }
    }
}
